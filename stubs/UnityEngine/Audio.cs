// Stand-in of the Unity engine: audio clips, audio sources playing into a silent speaker, the listener and the microphone.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Models clips, audio sources and a microphone over the real clock with no sound output.
    /// Sources advance at the end of each frame, while the microphone writes into its clip only
    /// when it is queried.
    /// </summary>
    public sealed class AudioClip : Object
    {
        public delegate void PCMReaderCallback(float[] data);

        internal float[] buffer;
        internal PCMReaderCallback reader;
        internal MicrophoneRecording recording;

        AudioClip() { }

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => samples / (float)frequency;
        internal bool Streamed => buffer == null;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            Create(name, lengthSamples, channels, frequency, stream, null);

        // A streamed clip keeps no samples: its reader is asked for them while it plays. Otherwise
        // the clip holds lengthSamples frames, filled once by the reader when there is one.
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback)
        {
            if (lengthSamples <= 0) throw new ArgumentException("Length of created clip must be larger than 0");
            if (channels <= 0) throw new ArgumentException("Number of channels in created clip must be greater than 0");
            if (frequency <= 0) throw new ArgumentException("Frequency in created clip must be greater than 0");
            var clip = new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, reader = pcmreadercallback };
            if (!stream)
            {
                clip.buffer = new float[lengthSamples * channels];
                pcmreadercallback?.Invoke(clip.buffer);
            }
            return clip;
        }

        // Both wrap around the end of the clip, as Unity's do.
        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            if (Streamed || offsetSamples < 0) return false;
            // Unlike Unity, where the device writes continuously, a microphone clip's samples are
            // written only here and by the Microphone queries, catching up by the real clock.
            recording?.Advance();
            int start = offsetSamples % samples * channels;
            for (int i = 0; i < data.Length; i++) data[i] = buffer[(start + i) % buffer.Length];
            return true;
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            if (Streamed || offsetSamples < 0) return false;
            int start = offsetSamples % samples * channels;
            for (int i = 0; i < data.Length; i++) buffer[(start + i) % buffer.Length] = data[i];
            return true;
        }
    }

    /// <summary>
    /// Empty in this stub, unlike Unity's AudioListener, which has a static volume, a pause flag
    /// and methods to read output and spectrum data.
    /// </summary>
    public class AudioListener : Behaviour { }

    public class AudioSource : Behaviour
    {
        sealed class Voice
        {
            internal AudioClip clip;
            internal long position;
            internal double last, carry;
        }

        const int ChunkFrames = 4096;
        static readonly List<AudioSource> sounding = new List<AudioSource>();
        static bool connected;

        AudioClip clipValue;
        Voice main;
        readonly List<Voice> shots = new List<Voice>();
        float volumeValue = 1f, blend;

        public AudioClip clip { get => clipValue; set { if (ReferenceEquals(clipValue, value)) return; clipValue = value; main = null; } }
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool bypassListenerEffects { get; set; }
        public float volume { get => volumeValue; set => volumeValue = Mathf.Clamp01(value); }
        public float spatialBlend { get => blend; set => blend = Mathf.Clamp01(value); }
        public bool isPlaying => main != null || shots.Count > 0;

        public void Play()
        {
            if (!clipValue || !isActiveAndEnabled) return;
            main = Sound(clipValue);
        }

        public void PlayOneShot(AudioClip clip)
        {
            if (!clip || !isActiveAndEnabled) return;
            shots.Add(Sound(clip));
        }

        public void Stop() { main = null; shots.Clear(); }

        internal override void StandInEnable() { if (playOnAwake) Play(); }
        internal override void StandInDisable() => Stop();

        Voice Sound(AudioClip clip)
        {
            if (!sounding.Contains(this)) sounding.Add(this);
            if (!connected) { connected = true; PlayerLoop.FrameEnd += Speaker; }
            return new Voice { clip = clip, last = PlayerLoop.RealTime };
        }

        // The silent speaker: at the end of each frame every playing clip advances by the real
        // time elapsed, and a streamed clip's reader is asked for those samples.
        static void Speaker()
        {
            double now = PlayerLoop.RealTime;
            foreach (var source in sounding.ToArray())
            {
                try
                {
                    if (!source) source.Stop();
                    if (source.main != null && !Advance(source.main, source.loop, now)) source.main = null;
                    source.shots.RemoveAll(v => !Advance(v, false, now));
                }
                catch (Exception e)
                {
                    Debug.LogException(e, source);
                }
                if (!source.isPlaying) sounding.Remove(source);
            }
        }

        static bool Advance(Voice voice, bool looping, double now)
        {
            var clip = voice.clip;
            if (!clip) return false;
            double frames = (now - voice.last) * clip.frequency + voice.carry;
            long count = (long)frames;
            voice.last = now;
            voice.carry = frames - count;
            if (!looping) count = Math.Min(count, clip.samples - voice.position);
            if (clip.Streamed && clip.reader != null)
                for (long left = count; left > 0; left -= ChunkFrames)
                    clip.reader(new float[(int)Math.Min(left, ChunkFrames) * clip.channels]);
            voice.position += count;
            if (looping) voice.position %= clip.samples;
            return looping || voice.position < clip.samples;
        }
    }

    internal sealed class MicrophoneRecording
    {
        const float Tone = 440f, Level = 0.05f;
        internal AudioClip clip;
        internal bool loop, recording = true;
        internal double start;
        internal long written;

        // Writes the samples the device has produced since the last look: a quiet sine tone by the real clock.
        internal void Advance()
        {
            if (!recording) return;
            if (!clip) { recording = false; return; }
            long target = (long)((PlayerLoop.RealTime - start) * clip.frequency);
            if (!loop) target = Math.Min(target, clip.samples);
            for (long n = Math.Max(written, target - clip.samples); n < target; n++)
            {
                float sample = Level * Mathf.Sin(2f * Mathf.PI * Tone * (n % clip.frequency) / clip.frequency);
                for (int c = 0; c < clip.channels; c++) clip.buffer[n % clip.samples * clip.channels + c] = sample;
            }
            written = target;
            if (!loop && written >= clip.samples) recording = false;
        }
    }

    public sealed class Microphone
    {
        const string Device = "Stand-in microphone";
        static MicrophoneRecording current;

        Microphone() { }

        /// <summary>
        /// Always one fixed name here, whereas Unity lists the recording devices the system
        /// actually has.
        /// </summary>
        public static string[] devices => new[] { Device };

        static bool Known(string deviceName) => string.IsNullOrEmpty(deviceName) || deviceName == Device;

        public static AudioClip Start(string deviceName, bool loop, int lengthSec, int frequency)
        {
            if (!Known(deviceName) || lengthSec <= 0 || frequency <= 0) return null;
            End(deviceName);
            var clip = AudioClip.Create("Microphone", lengthSec * frequency, 1, frequency, false);
            current = new MicrophoneRecording { clip = clip, loop = loop, start = PlayerLoop.RealTime };
            clip.recording = current;
            return clip;
        }

        public static void End(string deviceName)
        {
            if (!Known(deviceName) || current == null) return;
            current.Advance();
            current.recording = false;
            current = null;
        }

        public static bool IsRecording(string deviceName)
        {
            if (!Known(deviceName) || current == null) return false;
            current.Advance();
            return current.recording;
        }

        public static int GetPosition(string deviceName)
        {
            if (!Known(deviceName) || current == null) return 0;
            current.Advance();
            return current.recording ? (int)(current.written % current.clip.samples) : 0;
        }
    }
}
