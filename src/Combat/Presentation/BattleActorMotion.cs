/*
 * Drives small procedural animations on battle units' visual child transforms: an idle bob, a
 * hopping walk, an attack, cast or heal motion, a hit flinch and a defeat slump. Each registered
 * unit gets a Track that records the visual's rest local pose. Every animation writes rest pose
 * plus travel offset plus a temporary offset, so Restore can always return the unit to rest. At
 * most one unit moves at a time (BeginMove, SetMovement or SetMovementWorld, then EndMove), and
 * one actor–target pair acts at a time (BeginAction, then SetActor, SetHit or SetDefeat). Busy
 * tracks are skipped by TickIdle so idle bobbing never overwrites them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace IxlaLix.Tactics.Combat.Presentation;

internal sealed class BattleActorMotion : IDisposable
{
    internal enum ActionPose { Physical, Cast, Heal }

    /// <summary>
    /// Position, Rotation and Scale hold the visual's rest local pose captured at registration.
    /// TravelOffset is an anchor-local displacement that survives Restore. Facing is a local
    /// rotation used in place of Rotation while a pose faces a direction.
    /// </summary>
    private sealed class Track
    {
        internal Transform Anchor, Visual;
        internal Vector3 Position, Scale, TravelOffset;
        internal Quaternion Rotation, Facing, PoseDelta = Quaternion.identity;
        internal float Idle, Stride, Lean;
        internal bool Busy;
    }

    /// <summary>
    /// Ids are matched ordinally, so they are case-sensitive.
    /// </summary>
    private readonly Dictionary<string, Track> tracks = new(StringComparer.Ordinal);
    private readonly float cellSize;
    /// <summary>
    /// Single slots: a new BeginMove or BeginAction replaces whatever unit was tracked before.
    /// </summary>
    private string? moving;
    private string? actor, target;
    private ActionPose actionPose;
    private float clock;
    private bool disposed;

    internal BattleActorMotion(float cellSize)
    {
        if (float.IsNaN(cellSize) || float.IsInfinity(cellSize) || cellSize <= 0f)
            throw new ArgumentOutOfRangeException(nameof(cellSize));
        this.cellSize = cellSize;
    }

    internal void Register(string id, Transform anchor, Transform? visual, string archetype)
    {
        if (disposed) throw new ObjectDisposedException(nameof(BattleActorMotion));
        if (string.IsNullOrEmpty(id) || anchor == null)
            throw new ArgumentException("A visual track requires an identity and anchor.");
        // A unit with no visual gets no track, and later calls for its id do nothing.
        if (visual == null) return;
        if (visual == anchor || visual.parent != anchor)
            throw new ArgumentException("Only the direct visual child can be animated.");
        if (tracks.ContainsKey(id))
            throw new ArgumentException($"Duplicate visual track: {id}");

        var track = new Track
        {
            Anchor = anchor, Visual = visual,
            Position = visual.localPosition, Rotation = visual.localRotation, Scale = visual.localScale,
            Idle = 0.009f, Stride = 0.022f, Lean = 7f
        };
        // Unknown or null archetypes keep the defaults above. Idle and Stride are fractions of
        // cellSize, and Lean is in degrees.
        switch ((archetype ?? string.Empty).ToLowerInvariant())
        {
            case "etherling": case "éterling": track.Idle = 0.018f; track.Stride = 0.025f; track.Lean = 5; break;
            case "fairy": case "fada": track.Idle = 0.024f; track.Stride = 0.032f; track.Lean = 9; break;
            case "wolf": case "lobo": track.Idle = 0.006f; track.Stride = 0.018f; track.Lean = 11; break;
            case "eagle": case "águia": track.Idle = 0.02f; track.Stride = 0.03f; track.Lean = 12; break;
            case "knight": case "warrior": track.Idle = 0.006f; track.Stride = 0.017f; track.Lean = 8; break;
            case "archer": track.Idle = 0.009f; track.Stride = 0.024f; track.Lean = 7; break;
            case "mage": track.Idle = 0.012f; track.Stride = 0.019f; track.Lean = 6; break;
            case "priest": case "healer": track.Idle = 0.01f; track.Stride = 0.018f; track.Lean = 5; break;
            case "lancer": track.Idle = 0.005f; track.Stride = 0.02f; track.Lean = 10; break;
            case "hunter": track.Idle = 0.008f; track.Stride = 0.026f; track.Lean = 9; break;
            case "warlock": track.Idle = 0.014f; track.Stride = 0.021f; track.Lean = 8; break;
            case "high priest": case "high-priest": track.Idle = 0.011f; track.Stride = 0.017f; track.Lean = 6; break;
        }
        tracks.Add(id, track);
    }

    internal void TickIdle(float deltaTime)
    {
        if (disposed || float.IsNaN(deltaTime) || float.IsInfinity(deltaTime) || deltaTime < 0f) return;
        // The step is capped at 0.1 s so a long frame cannot jump the phase. The clock wraps at
        // 1024 to keep float precision.
        clock = (clock + Mathf.Min(deltaTime, 0.1f)) % 1024f;
        foreach (var t in tracks.Values)
        {
            // Every idle unit shares one phase, so they all bob in step.
            if (t.Busy || t.Visual == null || t.Anchor == null || !t.Anchor.gameObject.activeInHierarchy) continue;
            float wave = Mathf.Sin(clock * 2.6f);
            Pose(t, Vector3.up * (wave * t.Idle * cellSize), Quaternion.Euler(0, 0, wave * 1.1f), Vector3.one, false);
        }
    }

    internal void BeginMove(string id, Vector3 worldDirection)
    {
        if (disposed) return;
        // Ends any previous move first, so the old mover is restored and no longer busy.
        EndMove();
        moving = id;
        // Restore runs before SetFacing because Restore resets Facing to the rest rotation.
        if (Try(id, out var t)) { Restore(t); t.Busy = true; SetFacing(t, worldDirection); }
    }

    internal void SetMovement(float progress)
    {
        if (disposed || !Try(moving, out var t)) return;
        float q = Progress(progress);
        // The absolute sine gives two hops per full progress. For example, q = 0.25 lifts by
        // Stride × cellSize and q = 0.5 lands.
        float step = Mathf.Abs(Mathf.Sin(q * Mathf.PI * 2f));
        Pose(t, Vector3.up * (step * t.Stride * cellSize),
            Quaternion.Euler(t.Lean * 0.35f * Mathf.Sin(q * Mathf.PI * 2f), 0, 0), Vector3.one, true);
    }

    internal void HoldMovementPosition(string id, Vector3 worldPosition)
    {
        if (disposed || !Try(id, out var t)) return;
        // InverseTransformVector turns the world gap into anchor-local space, allowing for the
        // anchor's rotation and scale. Any registered id works here, not only the mover.
        t.TravelOffset = t.Anchor.InverseTransformVector(worldPosition - t.Anchor.position);
        t.Visual.localPosition = t.Position + t.TravelOffset;
    }

    internal void SetMovementWorld(float progress, Vector3 worldPosition, Vector3 direction)
    {
        if (disposed || !Try(moving, out var t)) return;
        // Travel is stored before SetMovement so the pose it writes already includes the new
        // TravelOffset.
        HoldMovementPosition(moving!, worldPosition);
        SetFacing(t, direction);
        SetMovement(progress);
    }

    internal bool TryGetPresentationPosition(string id, out Vector3 position)
    {
        position = default;
        if (disposed || !Try(id, out var t)) return false;
        // Returns the travelled point in world space. It ignores the rest offset and any pose
        // offset.
        position = t.Anchor.position + t.Anchor.TransformVector(t.TravelOffset);
        return true;
    }

    internal void EndMove()
    {
        if (Try(moving, out var t)) { Restore(t); t.Busy = false; }
        moving = null;
    }

    internal void BeginAction(string actorId, string targetId, ActionPose pose)
    {
        if (disposed) return;
        // Passing false keeps TravelOffset, so units that have walked stay where they are.
        ResetAll(false);
        actor = actorId; target = targetId; actionPose = pose;
        if (Try(actor, out var a))
        {
            a.Busy = true;
            // Faces the actor toward the target, comparing their travelled positions.
            if (Try(target, out var t)) SetFacing(a, t.Anchor.position + t.Anchor.TransformVector(t.TravelOffset) - (a.Anchor.position + a.Anchor.TransformVector(a.TravelOffset)));
        }
        if (Try(target, out var targetTrack)) targetTrack.Busy = true;
    }

    internal void SetActor(float progress)
    {
        if (disposed || !Try(actor, out var t)) return;
        // sin(πq) rises from 0 to 1 at q = 0.5 and back to 0.
        float wave = Mathf.Sin(Progress(progress) * Mathf.PI);
        var localOffset = actionPose == ActionPose.Physical ? t.Anchor.forward * (0.055f * cellSize * wave) : Vector3.up * (0.035f * cellSize * wave);
        if (actionPose == ActionPose.Physical)
            localOffset = t.Anchor.rotation * t.Facing * Quaternion.Inverse(t.Rotation) * Vector3.forward * (0.055f * cellSize * wave);
        var offset = t.Anchor.InverseTransformVector(localOffset);
        // Heal tilts backward, while Physical and Cast tilt forward.
        float direction = actionPose == ActionPose.Heal ? -1f : 1f;
        var rotation = Quaternion.Euler(direction * t.Lean * wave, 0, 0);
        // At the peak the shape squashes to (1.025, 0.975, 1.025).
        var scale = new Vector3(1 + 0.025f * wave, 1 - 0.025f * wave, 1 + 0.025f * wave);
        Pose(t, offset, rotation, scale, true);
    }

    internal void SetHit(float progress)
    {
        // Skipped when a unit targets itself, so the actor's pose is not overwritten.
        if (disposed || string.Equals(actor, target, StringComparison.Ordinal) || !Try(target, out var t)) return;
        float wave = Mathf.Sin(Progress(progress) * Mathf.PI);
        Pose(t, Vector3.up * (-0.025f * cellSize * wave), Quaternion.Euler(0, 0, -t.Lean * wave),
            new Vector3(1 + 0.05f * wave, 1 - 0.06f * wave, 1 + 0.05f * wave), false);
    }

    internal void SetDefeat(float progress)
    {
        if (disposed || !Try(target, out var t)) return;
        float q = Progress(progress);
        // Linear, not waved: at q = 1 the target sinks 0.11 cells, rolls −65° and shrinks to 0.78
        // scale. It stays that way until a reset.
        Pose(t, Vector3.down * (0.11f * cellSize * q), Quaternion.Euler(0, 0, -65 * q), Vector3.one * (1 - 0.22f * q), false);
    }

    internal void ResetAll(bool clearTravel = true)
    {
        // Restore always keeps TravelOffset, so it is zeroed first when a full reset is requested.
        foreach (var t in tracks.Values) { if (clearTravel) t.TravelOffset = Vector3.zero; Restore(t); t.Busy = false; }
        moving = actor = target = null;
    }

    public void Dispose()
    {
        if (disposed) return;
        // Visuals are returned to rest before the tracks are dropped.
        ResetAll();
        tracks.Clear();
        disposed = true;
    }

    internal bool TryGetPoseDelta(string id, out Quaternion poseDelta)
    {
        poseDelta = Quaternion.identity;
        if (disposed || !Try(id, out var t)) return false;
        // This is only the last rotation given to Pose, without rest or facing. It is identity
        // after Restore.
        poseDelta = t.PoseDelta;
        return true;
    }

    private bool Try(string? id, out Track item)
    {
        item = null!;
        // Unity's overloaded == treats destroyed transforms as null, so tracks whose objects were
        // destroyed are ignored.
        return id != null && tracks.TryGetValue(id, out item!) && item.Visual != null && item.Anchor != null;
    }

    private void SetFacing(Track item, Vector3 direction)
    {
        // Only horizontal facing is used. A near-zero direction (squared length at or below 1e-6)
        // falls back to the rest rotation.
        direction.y = 0;
        item.Facing = direction.sqrMagnitude > 0.000001f
            ? Quaternion.Inverse(item.Anchor.rotation) *
              Quaternion.LookRotation(direction.normalized, Vector3.up) * item.Rotation
            : item.Rotation;
    }

    private void Pose(Track item, Vector3 offset, Quaternion rotation, Vector3 scale, bool facing)
    {
        if (item.Visual == null) return;
        item.PoseDelta = rotation;
        item.Visual.localPosition = item.Position + item.TravelOffset + offset;
        item.Visual.localRotation = (facing ? item.Facing : item.Rotation) * rotation;
        // The scale argument multiplies the rest scale component by component.
        item.Visual.localScale = Vector3.Scale(item.Scale, scale);
    }

    private void Restore(Track item)
    {
        if (item.Visual == null) return;
        item.Visual.localPosition = item.Position + item.TravelOffset; item.Visual.localRotation = item.Rotation;
        item.Visual.localScale = item.Scale; item.Facing = item.Rotation; item.PoseDelta = Quaternion.identity;
    }

    /// <summary>
    /// NaN and infinite progress become 0, and any other value is clamped to 0..1.
    /// </summary>
    private float Progress(float progress) => !float.IsNaN(progress) && !float.IsInfinity(progress) ? Mathf.Clamp01(progress) : 0f;
}
