// Stand-in of the Unity engine: animation clips, Animator and the Playables graph (kept as data; no pose is sampled).
using System;
using System.Collections.Generic;
using UnityEngine.Playables;

namespace UnityEngine
{
    /// <summary>
    /// Keeps the playable graph as plain lists of nodes, weights and outputs. Unlike Unity, this
    /// culling enum has only AlwaysAnimate, while Unity's also has modes that cull transforms or
    /// cull the Animator completely.
    /// </summary>
    public enum AnimatorCullingMode { AlwaysAnimate = 0 }

    public class Motion : Object
    {
        internal Motion() { }
    }

    public sealed class AnimationClip : Motion
    {
        public float length { get; internal set; }
        public bool legacy { get; internal set; }
    }

    public class Animator : Behaviour
    {
        public bool applyRootMotion { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
    }

    /// <summary>
    /// Empty in this stub, unlike Unity's Animation component, which has members to play, stop and
    /// blend legacy clips.
    /// </summary>
    public class Animation : Behaviour { }
}

namespace UnityEngine.Playables
{
    /// <summary>
    /// Unity also has DSPClock and UnscaledGameTime, which this stub leaves out.
    /// </summary>
    public enum DirectorUpdateMode { GameTime = 1, Manual = 3 }

    public interface IPlayable
    {
        internal PlayableNode Node { get; }
    }

    public interface IPlayableOutput
    {
        internal OutputNode Output { get; }
    }

    internal sealed class GraphData
    {
        internal string name;
        internal bool destroyed, playing;
        internal DirectorUpdateMode updateMode = DirectorUpdateMode.GameTime;
        internal readonly List<PlayableNode> nodes = new List<PlayableNode>();
        internal readonly List<OutputNode> outputs = new List<OutputNode>();
    }

    internal sealed class PlayableNode
    {
        internal GraphData graph;
        internal AnimationClip clip;
        internal double time;
        internal readonly List<PlayableNode> inputs = new List<PlayableNode>();
        internal readonly List<float> weights = new List<float>();
        internal bool Valid => graph != null && !graph.destroyed;

        internal static PlayableNode Add(PlayableGraph graph, int inputCount)
        {
            graph.Check();
            var node = new PlayableNode { graph = graph.data };
            for (int i = 0; i < inputCount; i++) { node.inputs.Add(null); node.weights.Add(0f); }
            graph.data.nodes.Add(node);
            return node;
        }

        internal static PlayableNode Checked(PlayableNode node)
        {
            if (node == null || !node.Valid) throw new InvalidOperationException("This Playable is invalid. It has either been destroyed or was never created.");
            return node;
        }
    }

    internal sealed class OutputNode
    {
        internal GraphData graph;
        internal string name;
        internal Animator target;
        internal PlayableNode source;
    }

    public struct PlayableGraph
    {
        internal GraphData data;

        public static PlayableGraph Create(string name) => new PlayableGraph { data = new GraphData { name = name } };

        public bool IsValid() => data != null && !data.destroyed;

        internal void Check()
        {
            if (!IsValid()) throw new InvalidOperationException("The PlayableGraph is invalid. It has either been destroyed or was never created.");
        }

        public void Destroy() { Check(); data.destroyed = true; }
        /// <summary>
        /// Only sets a flag that nothing reads. In Unity, a playing graph in GameTime mode updates
        /// every frame; here time moves only through Evaluate.
        /// </summary>
        public void Play() { Check(); data.playing = true; }
        public void SetTimeUpdateMode(DirectorUpdateMode value) { Check(); data.updateMode = value; }

        // Advances every playable by deltaTime; there is no pose to apply.
        public void Evaluate(float deltaTime = 0f)
        {
            Check();
            foreach (var node in data.nodes) node.time += deltaTime;
        }

        public PlayableOutput GetOutput(int index)
        {
            Check();
            return index >= 0 && index < data.outputs.Count ? new PlayableOutput { output = data.outputs[index] } : default;
        }

        public bool Connect<U, V>(U source, int sourceOutputPort, V destination, int destinationInputPort) where U : struct, IPlayable where V : struct, IPlayable
        {
            Check();
            var from = PlayableNode.Checked(source.Node);
            var to = PlayableNode.Checked(destination.Node);
            if (from.graph != data || to.graph != data || sourceOutputPort != 0 || destinationInputPort < 0) return false;
            while (to.inputs.Count <= destinationInputPort) { to.inputs.Add(null); to.weights.Add(0f); }
            if (to.inputs[destinationInputPort] != null) return false;
            to.inputs[destinationInputPort] = from;
            return true;
        }
    }

    public struct PlayableOutput : IPlayableOutput
    {
        internal OutputNode output;
        OutputNode IPlayableOutput.Output => output;
    }

    public static class PlayableExtensions
    {
        public static bool IsValid<U>(this U playable) where U : struct, IPlayable => playable.Node != null && playable.Node.Valid;

        public static void SetTime<U>(this U playable, double value) where U : struct, IPlayable => PlayableNode.Checked(playable.Node).time = value;

        public static void SetInputWeight<U>(this U playable, int inputIndex, float weight) where U : struct, IPlayable
        {
            var node = PlayableNode.Checked(playable.Node);
            if (inputIndex < 0 || inputIndex >= node.weights.Count) throw new ArgumentOutOfRangeException(nameof(inputIndex));
            node.weights[inputIndex] = weight;
        }
    }

    public static class PlayableOutputExtensions
    {
        public static void SetSourcePlayable<U, V>(this U output, V value) where U : struct, IPlayableOutput where V : struct, IPlayable
        {
            var node = output.Output;
            if (node == null || node.graph.destroyed) throw new InvalidOperationException("This PlayableOutput is invalid.");
            node.source = PlayableNode.Checked(value.Node);
        }
    }
}

namespace UnityEngine.Animations
{
    public struct AnimationClipPlayable : IPlayable
    {
        PlayableNode node;
        PlayableNode IPlayable.Node => node;

        public static AnimationClipPlayable Create(PlayableGraph graph, AnimationClip clip)
        {
            var made = PlayableNode.Add(graph, 0);
            made.clip = clip;
            return new AnimationClipPlayable { node = made };
        }

        public AnimationClip GetAnimationClip() => PlayableNode.Checked(node).clip;
    }

    public struct AnimationMixerPlayable : IPlayable
    {
        PlayableNode node;
        PlayableNode IPlayable.Node => node;

        public static AnimationMixerPlayable Create(PlayableGraph graph, int inputCount = 0) =>
            new AnimationMixerPlayable { node = PlayableNode.Add(graph, inputCount) };
    }

    public struct AnimationPlayableOutput : IPlayableOutput
    {
        OutputNode output;
        OutputNode IPlayableOutput.Output => output;

        public static AnimationPlayableOutput Create(PlayableGraph graph, string name, Animator target)
        {
            graph.Check();
            var made = new OutputNode { graph = graph.data, name = name, target = target };
            graph.data.outputs.Add(made);
            return new AnimationPlayableOutput { output = made };
        }

        // Every output the stand-in makes is an animation output.
        public static explicit operator AnimationPlayableOutput(PlayableOutput output) => new AnimationPlayableOutput { output = output.output };
    }
}
