// Stand-in for the Unity engine: Animator, AnimationClip and the Playables graph the QA sample playback
// builds. Graphs, outputs and clip playables keep their state and validity; nothing is animated.
// Written for this project from Unity's documented behaviour; it is not Unity's code.
using System;
using UnityEngine.Playables;

namespace UnityEngine
{
    /// <summary>
    /// Every node keeps a copy of its graph struct, and the copies share one Data object, so
    /// destroying the graph makes every handle from that graph invalid at once. An output made for
    /// an Animator adds one to that Animator's bound-output count, which hasBoundPlayables reads
    /// and Destroy takes back through Unbind.
    /// </summary>
    public enum AnimatorCullingMode { AlwaysAnimate = 0, CullUpdateTransforms = 1, CullCompletely = 2 }

    public sealed class AnimationEvent { }

    public sealed class AnimationClip : Object
    {
        /// <summary>
        /// Length, humanMotion and the curve flags can be set here so that a clip can be described
        /// by hand; in Unity they are read-only and come from the imported clip.
        /// </summary>
        public float length { get; set; }
        public bool legacy { get; set; }
        public bool humanMotion { get; set; }
        public bool hasRootCurves { get; set; }
        public bool hasGenericRootTransform { get; set; }
        public bool hasMotionCurves { get; set; }
        public bool hasMotionFloatCurves { get; set; }
        public AnimationEvent[] events { get; set; } = Array.Empty<AnimationEvent>();
    }

    public sealed class Avatar : Object
    {
        /// <summary>
        /// Both can be set here; in Unity they are read-only properties of the imported avatar.
        /// </summary>
        public bool isValid { get; set; } = true;
        public bool isHuman { get; set; }
    }

    public class RuntimeAnimatorController : Object { }

    public sealed class Animator : Behaviour
    {
        internal int m_BoundOutputs;

        public AnimatorCullingMode cullingMode { get; set; }
        public bool fireEvents { get; set; } = true;
        public bool applyRootMotion { get; set; }
        public bool hasBoundPlayables => m_BoundOutputs > 0;
        public Avatar avatar { get; set; }
        public bool isHuman => avatar != null && avatar.isHuman;
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
    }
}

namespace UnityEngine.Playables
{
    public enum DirectorUpdateMode { DSPClock = 0, GameTime = 1, UnscaledGameTime = 2, Manual = 3 }

    public interface IPlayable
    {
        PlayableHandle GetHandle();
    }

    /// <summary>Identifies a playable node; invalid once its graph or the node is destroyed.</summary>
    public struct PlayableHandle
    {
        internal PlayableGraph.Node m_Node;
        internal bool IsValid() => m_Node != null && !m_Node.Destroyed && m_Node.Graph.IsValid();
    }

    public struct Playable : IPlayable
    {
        public static Playable Null => default;
        public PlayableHandle GetHandle() => default;
    }

    public struct PlayableGraph
    {
        internal sealed class Data
        {
            public bool Destroyed;
            public bool Playing;
            public DirectorUpdateMode UpdateMode = DirectorUpdateMode.GameTime;
            public readonly System.Collections.Generic.List<Animations.AnimationPlayableOutput.Data> Outputs = new System.Collections.Generic.List<Animations.AnimationPlayableOutput.Data>();
        }

        internal sealed class Node
        {
            public PlayableGraph Graph;
            public bool Destroyed;
            public double Time;
            public double Speed = 1d;
        }

        internal Data m_Data;

        public static PlayableGraph Create(string name) => new PlayableGraph { m_Data = new Data() };

        public bool IsValid() => m_Data != null && !m_Data.Destroyed;

        public void SetTimeUpdateMode(DirectorUpdateMode value) { Require(); m_Data.UpdateMode = value; }

        public void Play() { Require(); m_Data.Playing = true; }

        public void Evaluate(float deltaTime)
        {
            Require();
            foreach (var output in m_Data.Outputs)
                if (output.Source.IsValid()) output.Source.m_Node.Time += deltaTime * output.Source.m_Node.Speed;
        }

        public void DestroyPlayable<U>(U playable) where U : struct, IPlayable
        {
            Require();
            PlayableHandle handle = playable.GetHandle();
            if (!handle.IsValid()) throw new ArgumentException("Playable is invalid.");
            handle.m_Node.Destroyed = true;
        }

        public void Destroy()
        {
            Require();
            foreach (var output in m_Data.Outputs) output.Unbind();
            m_Data.Destroyed = true;
        }

        internal void Require()
        {
            if (!IsValid()) throw new ArgumentException("The PlayableGraph is invalid.");
        }
    }

    public static class PlayableExtensions
    {
        public static bool IsValid<U>(this U playable) where U : struct, IPlayable => playable.GetHandle().IsValid();

        public static void SetSpeed<U>(this U playable, double value) where U : struct, IPlayable => Node(playable).Speed = value;

        public static void SetTime<U>(this U playable, double value) where U : struct, IPlayable => Node(playable).Time = value;

        private static PlayableGraph.Node Node<U>(U playable) where U : struct, IPlayable
        {
            PlayableHandle handle = playable.GetHandle();
            if (!handle.IsValid()) throw new InvalidOperationException("This playable is not valid.");
            return handle.m_Node;
        }
    }
}

namespace UnityEngine.Animations
{
    public struct AnimationClipPlayable : IPlayable
    {
        private PlayableHandle m_Handle;

        public static AnimationClipPlayable Create(PlayableGraph graph, AnimationClip clip)
        {
            graph.Require();
            return new AnimationClipPlayable { m_Handle = new PlayableHandle { m_Node = new PlayableGraph.Node { Graph = graph } } };
        }

        public PlayableHandle GetHandle() => m_Handle;
        /// <summary>
        /// Both IK setters do nothing here; in Unity they choose whether foot IK and IK passes are
        /// applied when the clip is evaluated.
        /// </summary>
        public void SetApplyFootIK(bool value) { }
        public void SetApplyPlayableIK(bool value) { }
    }

    public struct AnimationPlayableOutput
    {
        internal sealed class Data
        {
            public Animator Target;
            public PlayableHandle Source;
            public bool Bound;

            public void Unbind()
            {
                if (!Bound) return;
                Bound = false;
                if (Target != null) Target.m_BoundOutputs--;
            }
        }

        private Data m_Data;

        public static AnimationPlayableOutput Create(PlayableGraph graph, string name, Animator target)
        {
            graph.Require();
            var data = new Data { Target = target, Bound = target != null };
            if (target != null) target.m_BoundOutputs++;
            graph.m_Data.Outputs.Add(data);
            return new AnimationPlayableOutput { m_Data = data };
        }

        public void SetSourcePlayable<V>(V value) where V : struct, IPlayable
        {
            if (m_Data == null) throw new InvalidOperationException("The PlayableOutput is invalid.");
            m_Data.Source = value.GetHandle();
        }
    }
}
