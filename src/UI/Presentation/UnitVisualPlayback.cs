/*
 * Plays preview clips on the single Animator of an instantiated clone through a manually updated
 * PlayableGraph. The constructor validates the clone, records the Animator's settings and the
 * local transform of every object in the hierarchy, builds the graph and starts Idle. Play swaps
 * in one clip per pose. Tick advances an elapsed time that it manages itself, and each evaluation
 * resets the snapshot before sampling that time. Transforms outside the "hips" subtree are checked
 * after each sample and must not move, or an exception is thrown. Dispose destroys the graph and
 * restores both the transforms and the Animator settings; after that, Play and Tick throw.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;

namespace IxlaLix.Tactics.UI.Presentation
{
    public enum GoldenSamplePose
    {
        Idle,
        Move,
        Cast,
        Hit,
        Defeat,
    }

    /// <summary>QA gallery playback; graph lifetime and Animator state are strictly clone-owned.</summary>
    public sealed class UnitVisualPlayback : IDisposable
    {
        private readonly GameObject root; private readonly Animator animator;
        /// <summary>
        /// rest holds the local position, rotation and scale captured for every transform at
        /// construction, and each sample starts from it.
        /// </summary>
        private readonly GoldenSamplePreviewDefinition definition; private readonly Pose[] rest;
        /// <summary>
        /// These are the Animator settings overridden during playback and put back by Dispose.
        /// </summary>
        private readonly bool previousEnabled, previousEvents, previousRootMotion;
        private readonly AnimatorCullingMode previousCulling;
        private PlayableGraph graph; private AnimationPlayableOutput output; private AnimationClipPlayable playable;
        private AnimationClip clip; private GoldenSamplePose pose; private double elapsed; private bool disposed;

        public UnitVisualPlayback(GameObject ownedClone, GoldenSamplePreviewDefinition sample)
        {
            root = ownedClone != null ? ownedClone : throw new ArgumentNullException(nameof(ownedClone));
            definition = sample != null ? sample : throw new ArgumentNullException(nameof(sample));
            definition.ValidateData(); GoldenSamplePreviewDefinition.ValidateModel(root, false);
            // An object that belongs to no valid scene, such as a prefab asset, is rejected.
            if (!root.scene.IsValid()) throw new ArgumentException("Playback requires an owned instantiated clone, never the source prefab.", nameof(ownedClone));
            // Single throws unless the hierarchy contains exactly one Animator, inactive ones
            // included.
            animator = root.GetComponentsInChildren<Animator>(true).Single();
            // An Animator that already has playables bound is refused, so two graphs never drive
            // it.
            if (animator.hasBoundPlayables) throw new InvalidOperationException("The sample Animator already has a playback owner.");
            previousEnabled = animator.enabled; previousEvents = animator.fireEvents;
            previousRootMotion = animator.applyRootMotion; previousCulling = animator.cullingMode;
            // Exactly one transform named "hips" must exist under the Animator; otherwise Single
            // throws.
            Transform hips = animator.GetComponentsInChildren<Transform>(true).Single(item => item.name == "hips");
            rest = root.GetComponentsInChildren<Transform>(true).Select(item => new Pose {
                Target = item, Position = item.localPosition, Rotation = item.localRotation,
                Scale = item.localScale, Frozen = !item.IsChildOf(hips) }).ToArray();
            // If any setup step throws, Dispose tears down what was built and restores the
            // Animator before the exception propagates.
            try { animator.enabled = true; animator.fireEvents = false; animator.applyRootMotion = false; animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                graph = PlayableGraph.Create("Owned P1-02 QA sample graph");
                // In manual mode the graph advances only when Evaluate is called, which keeps time
                // fully under Tick's control.
                graph.SetTimeUpdateMode(DirectorUpdateMode.Manual);
                output = AnimationPlayableOutput.Create(graph, "Owned sample pose", animator);
                graph.Play(); Play(GoldenSamplePose.Idle); } catch { Dispose(); throw; }
        }

        public void Play(GoldenSamplePose next)
        {
            // The clip is fetched before the current one is torn down, so a failing lookup leaves
            // the previous pose playing.
            RequireReady(); AnimationClip candidate = definition.GetClip(next); CheckFrozen();
            // The output is detached before the old playable is destroyed, and the rest pose is
            // restored before the new clip binds.
            output.SetSourcePlayable(Playable.Null);
            if (playable.IsValid()) graph.DestroyPlayable(playable);
            foreach (Pose item in rest) item.Restore();
            playable = AnimationClipPlayable.Create(graph, candidate);
            // Speed 0 keeps the playable from advancing on its own; only SetTime in Evaluate moves
            // it.
            playable.SetApplyFootIK(false); playable.SetApplyPlayableIK(false); playable.SetSpeed(0d);
            output.SetSourcePlayable(playable); clip = candidate; pose = next; elapsed = 0d; Evaluate();
        }

        public void Tick(float unscaledDelta)
        {
            RequireReady();
            if (float.IsNaN(unscaledDelta) || float.IsInfinity(unscaledDelta) || unscaledDelta < 0f)
                throw new ArgumentOutOfRangeException(nameof(unscaledDelta), "QA animation delta must be finite and nonnegative.");
            // Each tick advances at most 0.1 seconds.
            CheckFrozen(); double delta = Math.Min(unscaledDelta, 0.1f);
            // Idle and Move loop; the other poses hold their last frame. For example, with a
            // 1.0-second Idle, elapsed 0.95 plus 0.1 wraps to 0.05. With a 0.5-second Hit, 0.45
            // plus 0.1 clamps to 0.5.
            elapsed = pose is GoldenSamplePose.Idle or GoldenSamplePose.Move ? (elapsed + delta) % clip.length : Math.Min((double)clip.length, elapsed + delta);
            Evaluate();
        }

        private void Evaluate()
        { foreach (Pose item in rest) item.Restore(); playable.SetTime(elapsed); graph.Evaluate(0f); CheckFrozen(); }
        private void RequireReady()
        { if (disposed) throw new ObjectDisposedException(nameof(UnitVisualPlayback));
          if (root == null || animator == null || !graph.IsValid())
              throw new InvalidOperationException("QA sample rig/graph was destroyed; close and reopen its gallery."); }
        private void CheckFrozen()
        { foreach (Pose item in rest) { if (item.Target == null) throw new InvalidOperationException("QA sample hierarchy was destroyed during playback.");
              // The tolerances allow about 1e-6 units of drift in position or scale. The absolute
              // dot product accepts q and -q, which describe the same rotation.
              if (item.Frozen && ((item.Target.localPosition - item.Position).sqrMagnitude > 0.000000000001f
                  || (item.Target.localScale - item.Scale).sqrMagnitude > 0.000000000001f
                  || Math.Abs(Quaternion.Dot(item.Target.localRotation, item.Rotation)) < 0.999999f))
                  throw new InvalidOperationException("QA sample root/Model/rig ancestor moved outside its bone-only clips."); } }
        public void Dispose()
        { if (disposed) return; disposed = true; if (graph.IsValid()) graph.Destroy();
          playable = default; output = default; graph = default; clip = null;
          if (rest != null) foreach (Pose item in rest) item.Restore();
          if (animator != null) { animator.fireEvents = previousEvents; animator.applyRootMotion = previousRootMotion;
          animator.cullingMode = previousCulling; animator.enabled = previousEnabled; } }

        private sealed class Pose { internal Transform Target; internal Vector3 Position, Scale; internal Quaternion Rotation; internal bool Frozen;
            internal void Restore() { if (Target != null) { Target.localPosition = Position; Target.localRotation = Rotation; Target.localScale = Scale; } } }
    }
}
