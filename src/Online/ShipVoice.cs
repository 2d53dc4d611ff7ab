/*
 * Push-to-talk voice: while F is held, ShipVoice reads the microphone, resamples it to 320-sample
 * mono frames at 16 kHz, adds the room/match header through VoiceWire and sends them through
 * ShipSession. Incoming frames must match the same header and are routed to one VoicePlayback per
 * sender. Each VoicePlayback keeps a ring buffer that feeds a streaming AudioClip. SetChannel must
 * run before anything else, because a null header blocks both sending and receiving. ShipWireJson
 * decodes session JSON and also collects answer strings with dynamic keys, which JsonUtility does
 * not map into dictionaries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.InputSystem;

namespace CyneDex.Online
{
    internal sealed class ShipVoice : IDisposable
    {
        private readonly Transform host;
        /// <summary>
        /// One playback per sender, capped at 12 in Receive. Muted senders are removed from it and
        /// skipped.
        /// </summary>
        private readonly Dictionary<string, VoicePlayback> speakers = new();
        private readonly HashSet<string> muted = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// pcm is reused for each outgoing frame and incoming for each decoded frame, so neither
        /// holds data between calls.
        /// </summary>
        private readonly float[] pcm = new float[VoiceWire.Samples];
        private readonly float[] incoming = new float[VoiceWire.Samples];
        private byte[] header;
        private string device;
        private AudioClip microphone;
        private float[] capture;
        /// <summary>
        /// Fractional read offset in microphone-clip samples, so that non-integer resampling ratios
        /// do not drift.
        /// </summary>
        private double readPosition;
        private float startedAt;
        /// <summary>
        /// Holds the key state from the previous Tick, so capture starts only on the press edge.
        /// </summary>
        private bool heldLast;
        private bool requested;

        internal bool Recording => microphone != null;
        internal string Error { get; private set; }

        internal ShipVoice(Transform host) => this.host = host;

        /// <summary>
        /// Stops capture, drops every speaker and unmutes all senders. If TryHeader fails, header
        /// stays null and voice stays disabled until the next valid channel.
        /// </summary>
        internal void SetChannel(string roomId, string matchId)
        {
            ClearAudio();
            VoiceWire.TryHeader(roomId, matchId, out header);
            muted.Clear();
            Error = null;
        }

        internal void Receive(byte[] frame)
        {
            // The frame is dropped on a wrong size, a header mismatch (another room or match) or a
            // muted sender.
            if (!VoiceWire.TryDecode(header, frame, out string sender, incoming) || muted.Contains(sender)) return;
            if (!speakers.TryGetValue(sender, out VoicePlayback playback))
            {
                // Once 12 speakers exist, frames from new senders are ignored until ClearAudio
                // runs.
                if (speakers.Count >= 12) return;
                speakers.Add(sender, playback = new VoicePlayback(host));
            }
            playback.Push(incoming, Time.unscaledTime);
        }

        internal bool IsMuted(string sender) => muted.Contains(sender);
        /// <summary>
        /// At 20 ms per frame, 0.28 s without a packet ends the speaking state.
        /// </summary>
        internal bool IsSpeaking(string sender) => speakers.TryGetValue(sender, out VoicePlayback playback)
            && Time.unscaledTime - playback.LastPacket < 0.28f;

        internal void ToggleMute(string sender)
        {
            // Unmuting only removes the flag. Muting also disposes the sender's playback, so later
            // frames create a fresh one.
            if (muted.Remove(sender)) return;
            muted.Add(sender);
            if (!speakers.TryGetValue(sender, out VoicePlayback playback)) return;
            speakers.Remove(sender);
            playback.Dispose();
        }

        internal void Tick(ShipSession session, bool typing)
        {
            bool held = Keyboard.current?.fKey.isPressed ?? false;
            // Capture stops as soon as the key is released or any condition fails. If conditions
            // become true while F is already held, nothing restarts until F is pressed again,
            // because heldLast is already true.
            bool allowed = session.Ready && session.VoiceReady && header != null && Application.isFocused && !typing;
            if (!held || !allowed) StopCapture();
            else if (!heldLast)
            {
                requested = true;
                StartCapture();
            }
            heldLast = held;
            // requested is cleared in StopCapture, so frames are pumped only for a capture started
            // by this press.
            if (requested && microphone != null) Pump(session);
        }

        private void StartCapture()
        {
            Error = null;
            string[] devices = Microphone.devices;
            if (devices.Length == 0) { Error = "Microfon indisponibil."; return; }
            device = devices[0];
            // Starts a looping one-second clip. The device may deliver a frequency other than the
            // one requested, so later code reads microphone.frequency.
            try { microphone = Microphone.Start(device, true, 1, VoiceWire.Rate); }
            catch (UnityException) { Error = "Microfonul nu a putut porni."; }
            if (microphone == null) { Error = "Microfonul nu a putut porni."; return; }
            startedAt = Time.unscaledTime;
            readPosition = 0;
            // These are the source frames for one output frame plus room for interpolation. For
            // example, at 48 kHz: 320 × 3 = 960, plus 2, gives 962 frames times the channel count.
            int size = Mathf.CeilToInt(VoiceWire.Samples * microphone.frequency / (float)VoiceWire.Rate) + 2;
            capture = new float[size * microphone.channels];
        }

        private void Pump(ShipSession session)
        {
            int position = Microphone.GetPosition(device);
            // If the position has not advanced after a second and the device is not recording,
            // capture is treated as failed.
            if (position <= 0 && Time.unscaledTime - startedAt > 1f && !Microphone.IsRecording(device)) { StopCapture(); Error = "Microfonul nu a putut porni."; return; }
            if (position < 0) return;
            double ratio = microphone.frequency / (double)VoiceWire.Rate;
            double step = VoiceWire.Samples * ratio;
            // Unread samples, wrapping around the looping clip. With a 48000-sample clip, position
            // 100 and readPosition 47900 give 200.
            double available = (position - readPosition + microphone.samples) % microphone.samples;
            // A backlog of more than eight frames (over 7680 samples at 48 kHz) is dropped, and
            // reading resumes one frame behind the write position.
            if (available > step * 8) { readPosition = (position - step + microphone.samples) % microphone.samples; available = step; }
            int channels = microphone.channels;
            // One output frame is sent only when a whole capture window of source frames is ready.
            while (available >= capture.Length / channels)
            {
                int start = (int)readPosition;
                if (!microphone.GetData(capture, start)) break;
                for (int i = 0; i < pcm.Length; i++)
                {
                    // The source offset is fractional. With ratio 3, pcm[i] comes from frame 3i
                    // plus the leftover fraction, and the last index stays below the two spare
                    // frames.
                    double source = readPosition - start + i * ratio;
                    int index = (int)source;
                    float sample = 0;
                    // Interpolates each channel between neighbouring frames, then averages the
                    // channels into mono.
                    for (int c = 0; c < channels; c++) sample += Mathf.Lerp(capture[index * channels + c], capture[(index + 1) * channels + c], (float)(source - index));
                    pcm[i] = sample / channels;
                }
                session.SendVoice(VoiceWire.Encode(header, pcm));
                // Advances by the exact step, so at 44.1 kHz, for example, the 882-sample step
                // keeps its fraction across frames.
                readPosition = (readPosition + step) % microphone.samples;
                available -= step;
            }
        }

        internal void StopCapture()
        {
            // Can be called repeatedly. Later calls only clear the flag.
            requested = false;
            if (microphone == null) return;
            Microphone.End(device);
            UnityEngine.Object.Destroy(microphone);
            microphone = null;
            capture = null;
        }

        internal void ClearAudio()
        {
            StopCapture();
            foreach (VoicePlayback playback in speakers.Values) playback.Dispose();
            speakers.Clear();
        }

        public void Dispose() => ClearAudio();
    }

    /// <summary>
    /// Decodes session JSON, then rescans the raw text to gather translation answers by key.
    /// </summary>
    internal static class ShipWireJson
    {
        [Serializable]
        private sealed class StringValue { public string value; }

        internal static WireMessage Decode(string json)
        {
            WireMessage wire = JsonUtility.FromJson<WireMessage>(json);
            // An empty ownVotes array is turned into null.
            if (wire?.payload?.match?.ownVotes is { Length: 0 }) wire.payload.match.ownVotes = null;
            TranslatedText text = wire?.payload?.translation?.text;
            if (text == null) return wire;
            // The rescan runs only when a translation text object is present, and it replaces that
            // object's answers.
            Dictionary<string, string> answers = new(StringComparer.Ordinal);
            int position = 0;
            ReadValue(json, ref position, "", answers);
            text.answers = answers;
            return wire;
        }

        private static void SkipSpace(string json, ref int position)
        {
            while (position < json.Length && char.IsWhiteSpace(json[position])) position++;
        }

        private static string ReadString(string json, ref int position)
        {
            // position starts on the opening quote and ends just after the closing quote.
            int start = position++;
            while (position < json.Length)
            {
                char c = json[position++];
                // Skips the escaped character, so an escaped quote does not end the string.
                if (c == '\\') position++;
                else if (c == '"') return JsonUtility.FromJson<StringValue>("{\"value\":" + json[start..position] + "}").value;
            }
            throw new ArgumentException("Incomplete JSON string");
        }

        private static void ReadValue(string json, ref int position, string path, Dictionary<string, string> answers)
        {
            SkipSpace(json, ref position);
            if (position >= json.Length) throw new ArgumentException("Incomplete JSON value");
            char c = json[position];
            if (c is '{' or '[')
            {
                position++;
                SkipSpace(json, ref position);
                char close = c == '{' ? '}' : ']';
                while (position < json.Length && json[position] != close)
                {
                    // Array elements inherit their parent's path. Object members append "/name".
                    string child = path;
                    if (c == '{')
                    {
                        string name = ReadString(json, ref position);
                        SkipSpace(json, ref position);
                        if (json[position++] != ':') throw new ArgumentException("Invalid JSON property");
                        child = path + "/" + name;
                    }
                    ReadValue(json, ref position, child, answers);
                    SkipSpace(json, ref position);
                    if (position >= json.Length || json[position] != ',') break;
                    position++;
                    SkipSpace(json, ref position);
                }
                if (position >= json.Length || json[position++] != close) throw new ArgumentException("Incomplete JSON container");
                return;
            }
            // Strings under "answer.<key>" in payload/translation/text are stored by the text
            // after the prefix, so "answer.3" becomes key "3" and a repeated key keeps the last
            // value. Numbers, booleans and null are skipped up to the next delimiter.
            if (c == '"')
            {
                string value = ReadString(json, ref position);
                if (path.StartsWith("/payload/translation/text/answer.", StringComparison.Ordinal))
                    answers[path["/payload/translation/text/answer.".Length..]] = value;
                return;
            }
            while (position < json.Length && json[position] is not (',' or '}' or ']')) position++;
        }
    }

    internal sealed class VoicePlayback : IDisposable
    {
        private readonly AudioSource source;
        private readonly AudioClip clip;
        /// <summary>
        /// Ring buffer of 12 frames: 3840 samples, or 240 ms at 16 kHz.
        /// </summary>
        private readonly float[] buffer = new float[VoiceWire.Samples * 12];
        private readonly object sync = new();
        private int read, count;
        private bool primed;
        internal float LastPacket { get; private set; }

        internal VoicePlayback(Transform host)
        {
            // A non-spatial source on the host object, looping over a streaming clip.
            source = host.gameObject.AddComponent<AudioSource>();
            source.spatialBlend = 0;
            source.bypassListenerEffects = true;
            source.playOnAwake = false;
            source.loop = true;
            // A one-second mono streaming clip whose samples come from Read. Read is a callback,
            // so buffer state is guarded by sync.
            clip = AudioClip.Create("Crew voice", VoiceWire.Rate, 1, VoiceWire.Rate, true, Read);
            source.clip = clip;
            source.Play();
        }

        internal void Push(float[] samples, float now)
        {
            LastPacket = now;
            lock (sync)
            {
                // On overflow, it drops as many of the oldest samples as the new frame holds. For
                // example, count 3700 plus 320 moves read by 320, and count ends at 3700 after the
                // write.
                if (count + samples.Length > buffer.Length) { read = (read + samples.Length) % buffer.Length; count -= samples.Length; }
                foreach (float sample in samples) { buffer[(read + count) % buffer.Length] = sample; count++; }
            }
        }

        private void Read(float[] output)
        {
            Array.Clear(output, 0, output.Length);
            lock (sync)
            {
                // Before playing, it waits for a backlog of at least 960 samples or two callback
                // lengths, capped at the buffer size. For example, a 1024-sample request waits for
                // 2048.
                int target = Math.Min(buffer.Length, Math.Max(960, output.Length * 2));
                if (!primed && count < target) return;
                primed = true;
                int amount = Math.Min(count, output.Length);
                for (int i = 0; i < amount; i++) output[i] = buffer[(read + i) % buffer.Length];
                read = (read + amount) % buffer.Length;
                count -= amount;
                // An underrun re-arms priming, so playback pauses to rebuffer instead of sending
                // small fragments.
                if (amount < output.Length) primed = false;
            }
        }

        public void Dispose()
        {
            if (source != null)
            {
                source.Stop();
                UnityEngine.Object.Destroy(source);
            }
            if (clip != null) UnityEngine.Object.Destroy(clip);
            // Resets the buffer so a late callback outputs silence.
            lock (sync) { count = 0; primed = false; }
        }
    }

    internal static class VoiceWire
    {
        /// <summary>
        /// A frame is 320 samples, which is 20 ms at 16 kHz. Incoming frames carry 16 sender bytes
        /// between the header and the samples, so they are 679 bytes, while Encode produces 663.
        /// </summary>
        internal const int Rate = 16_000, Samples = 320, IncomingSize = HeaderSize + SenderBytes + Samples * 2;
        private const int HeaderSize = 7 + 16;
        private const int SenderBytes = 16;

        internal static bool TryHeader(string room, string match, out byte[] header)
        {
            header = null;
            if (room is not { Length: 6 }) return false;
            byte[] value = new byte[HeaderSize];
            // The header is a version byte of 1, then six ASCII room digits, then 16 match bytes,
            // which stay zero when there is no match.
            value[0] = 1;
            for (int i = 0; i < 6; i++)
            {
                if (room[i] is < '0' or > '9') return false;
                value[i + 1] = (byte)room[i];
            }
            if (!string.IsNullOrEmpty(match))
            {
                if (!Guid.TryParse(match, out Guid parsed) || parsed == Guid.Empty) return false;
                // Bytes follow the GUID's "N" text order, not Guid.ToByteArray order.
                string hex = parsed.ToString("N");
                for (int i = 0; i < SenderBytes; i++) value[7 + i] = byte.Parse(hex.Substring(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            }
            header = value;
            return true;
        }

        internal static byte[] Encode(byte[] header, float[] pcm)
        {
            byte[] data = new byte[HeaderSize + Samples * 2];
            Buffer.BlockCopy(header, 0, data, 0, HeaderSize);
            for (int i = 0; i < Samples; i++)
            {
                // Clamps to [-1, 1] and scales negatives by 32768 and positives by 32767, so -1
                // becomes -32768 (bytes 00 80) and 1 becomes 32767 (FF 7F), stored little-endian.
                int sample = (int)Math.Round(Math.Max(-1f, Math.Min(1f, pcm[i])) * (pcm[i] < 0 ? 32768 : 32767));
                data[HeaderSize + i * 2] = (byte)sample;
                data[HeaderSize + i * 2 + 1] = (byte)(sample >> 8);
            }
            return data;
        }

        internal static bool TryDecode(byte[] header, byte[] data, out string sender, float[] pcm)
        {
            sender = null;
            // The frame is rejected when there is no channel header or the length differs from
            // IncomingSize.
            if (header == null || data is not { Length: IncomingSize }) return false;
            for (int i = 0; i < HeaderSize; i++) if (data[i] != header[i]) return false;
            // Sender bytes are read as hex in text order and formatted as a hyphenated lowercase
            // GUID.
            sender = Guid.ParseExact(BitConverter.ToString(data, HeaderSize, SenderBytes).Replace("-", ""), "N").ToString();
            for (int i = 0; i < Samples; i++)
            {
                int offset = HeaderSize + SenderBytes + i * 2;
                // Division by 32768 maps -32768 to exactly -1 and 32767 to slightly below 1.
                pcm[i] = (short)(data[offset] | data[offset + 1] << 8) / 32768f;
            }
            return true;
        }
    }
}
