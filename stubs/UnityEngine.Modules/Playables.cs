// Stand-in for the Unity engine's playables (UnityEngine.Playables: PlayableGraph, Playable, PlayableOutput,
// DirectorUpdateMode, the SetSpeed/SetDuration/SetInputWeight extensions) and animation playables
// (UnityEngine.Animations: AnimationClipPlayable, AnimationLayerMixerPlayable, AnimationPlayableOutput).
// Handles are structs pointing at node state; a graph holds its nodes, connections, weights and clock, and
// Evaluate advances the time of its nodes. Nothing is posed.
using System;
using System.Collections.Generic;

namespace UnityEngine.Playables
{
    /// <summary>
    /// Every handle struct wraps a reference to a node class, and every node points at the one
    /// GraphState that PlayableGraph.Create makes. Destroy therefore flips a single flag that makes
    /// the graph and all its playable and output handles invalid at once. Each extension and Create
    /// call goes through Checked and throws on an invalid handle, and Connect only records the
    /// source in the destination's input slot.
    /// </summary>
    public enum DirectorUpdateMode { DSPClock = 0, GameTime = 1, UnscaledGameTime = 2, Manual = 3 }

    public interface IPlayable { PlayableHandle GetHandle(); }
    public interface IPlayableOutput { PlayableOutputHandle GetHandle(); }

    internal sealed class GraphState
    {
        public string name;
        public bool destroyed, playing;
        public DirectorUpdateMode updateMode = DirectorUpdateMode.GameTime;
        public readonly List<PlayableNode> nodes = new();
        public readonly List<OutputNode> outputs = new();
        public int evaluations;
    }

    internal sealed class PlayableNode
    {
        public GraphState graph;
        public double time, speed = 1.0, duration = double.MaxValue;
        public PlayableNode[] inputs;
        public float[] weights;
        public AnimationClip clip;
        public bool applyFootIK = true, applyPlayableIK;
        public bool[] additive;
        public AvatarMask[] masks;
        public bool Valid => graph != null && !graph.destroyed;
        public PlayableNode(GraphState graph, int inputCount)
        {
            this.graph = graph;
            inputs = new PlayableNode[inputCount];
            weights = new float[inputCount];
            additive = new bool[inputCount];
            masks = new AvatarMask[inputCount];
            graph.nodes.Add(this);
        }
    }

    internal sealed class OutputNode
    {
        public GraphState graph;
        public string name;
        public Animator target;
        public PlayableNode source;
    }

    public struct PlayableHandle
    {
        internal PlayableNode node;
        public bool IsValid() => node != null && node.Valid;
        internal PlayableNode Checked() => IsValid() ? node : throw new InvalidOperationException("The Playable is invalid.");
    }

    public struct PlayableOutputHandle
    {
        internal OutputNode node;
        public bool IsValid() => node != null && node.graph != null && !node.graph.destroyed;
    }

    public struct Playable : IPlayable
    {
        internal PlayableHandle handle;
        public PlayableHandle GetHandle() => handle;
        public static Playable Null => default;
    }

    public struct PlayableGraph
    {
        internal GraphState state;

        public static PlayableGraph Create() => Create(null);
        public static PlayableGraph Create(string name) => new() { state = new GraphState { name = name } };

        public bool IsValid() => state != null && !state.destroyed;
        public void Destroy() { Checked().destroyed = true; state.playing = false; }
        public void Play() => Checked().playing = true;
        public void Stop() => Checked().playing = false;
        public void SetTimeUpdateMode(DirectorUpdateMode value) => Checked().updateMode = value;
        /// <summary>Stand-in state: how many times the graph was evaluated.</summary>

        public void Evaluate() => Evaluate(0f);
        /// <summary>
        /// Playables here have no Play or Pause state, unlike Unity, where a paused playable keeps
        /// its time when the graph is evaluated; every node of the graph gains deltaTime times its
        /// speed, so speed 2 and Evaluate(0.5f) add 1.0.
        /// </summary>
        public void Evaluate(float deltaTime)
        {
            GraphState g = Checked();
            g.evaluations++;
            foreach (PlayableNode node in g.nodes) node.time += deltaTime * node.speed;
        }

        public bool Connect<U, V>(U source, int sourceOutputPort, V destination, int destinationInputPort)
            where U : struct, IPlayable where V : struct, IPlayable
        {
            PlayableNode from = source.GetHandle().Checked(), to = destination.GetHandle().Checked();
            if (from.graph != Checked() || to.graph != state) throw new ArgumentException("Both playables must belong to this graph.");
            if (destinationInputPort < 0 || destinationInputPort >= to.inputs.Length || to.inputs[destinationInputPort] != null) return false;
            to.inputs[destinationInputPort] = from;
            return true;
        }

        internal GraphState Checked() => IsValid() ? state : throw new InvalidOperationException("The PlayableGraph is invalid.");
    }

    public static class PlayableExtensions
    {
        public static bool IsValid<U>(this U playable) where U : struct, IPlayable => playable.GetHandle().IsValid();
        public static void SetSpeed<U>(this U playable, double value) where U : struct, IPlayable => playable.GetHandle().Checked().speed = value;
        public static double GetSpeed<U>(this U playable) where U : struct, IPlayable => playable.GetHandle().Checked().speed;
        public static void SetDuration<U>(this U playable, double value) where U : struct, IPlayable => playable.GetHandle().Checked().duration = value;
        public static double GetDuration<U>(this U playable) where U : struct, IPlayable => playable.GetHandle().Checked().duration;
        public static void SetTime<U>(this U playable, double value) where U : struct, IPlayable => playable.GetHandle().Checked().time = value;
        public static double GetTime<U>(this U playable) where U : struct, IPlayable => playable.GetHandle().Checked().time;
        public static int GetInputCount<U>(this U playable) where U : struct, IPlayable => playable.GetHandle().Checked().inputs.Length;
        public static void SetInputWeight<U>(this U playable, int inputIndex, float weight) where U : struct, IPlayable => playable.GetHandle().Checked().weights[inputIndex] = weight;
        public static float GetInputWeight<U>(this U playable, int inputIndex) where U : struct, IPlayable => playable.GetHandle().Checked().weights[inputIndex];
    }

    public static class PlayableOutputExtensions
    {
        public static void SetSourcePlayable<U, V>(this U output, V value) where U : struct, IPlayableOutput where V : struct, IPlayable =>
            output.GetHandle().node.source = value.GetHandle().Checked();
    }
}

namespace UnityEngine.Animations
{
    using UnityEngine.Playables;

    public struct AnimationClipPlayable : IPlayable
    {
        internal PlayableHandle handle;
        public PlayableHandle GetHandle() => handle;
        public static AnimationClipPlayable Create(PlayableGraph graph, AnimationClip clip)
        {
            var node = new PlayableNode(graph.Checked(), 0) { clip = clip, duration = clip ? clip.length : 0.0 };
            return new AnimationClipPlayable { handle = new PlayableHandle { node = node } };
        }
        public void SetApplyFootIK(bool value) => handle.Checked().applyFootIK = value;
        public void SetApplyPlayableIK(bool value) => handle.Checked().applyPlayableIK = value;
        public static implicit operator Playable(AnimationClipPlayable playable) => new() { handle = playable.handle };
    }

    public struct AnimationLayerMixerPlayable : IPlayable
    {
        internal PlayableHandle handle;
        public PlayableHandle GetHandle() => handle;
        public static AnimationLayerMixerPlayable Create(PlayableGraph graph, int inputCount = 0) =>
            new() { handle = new PlayableHandle { node = new PlayableNode(graph.Checked(), inputCount) } };
        public void SetLayerAdditive(uint layerIndex, bool value) => handle.Checked().additive[layerIndex] = value;
        public void SetLayerMaskFromAvatarMask(uint layerIndex, AvatarMask mask) => handle.Checked().masks[layerIndex] = mask ?? throw new ArgumentNullException(nameof(mask));
        /// <summary>Stand-in state: the mask set on a layer.</summary>
        public static implicit operator Playable(AnimationLayerMixerPlayable playable) => new() { handle = playable.handle };
    }

    public struct AnimationPlayableOutput : IPlayableOutput
    {
        internal PlayableOutputHandle handle;
        public PlayableOutputHandle GetHandle() => handle;
        public static AnimationPlayableOutput Create(PlayableGraph graph, string name, Animator target)
        {
            var node = new OutputNode { graph = graph.Checked(), name = name, target = target };
            node.graph.outputs.Add(node);
            return new AnimationPlayableOutput { handle = new PlayableOutputHandle { node = node } };
        }
    }
}
