/*
 * Drives a single orthographic camera over a board's bounds in one of two modes. In the default
 * mode, SetTurnFocus starts a short tween toward a small offset and zoom for the acting unit, and
 * TickTurnFocus advances it. After EnableExploration, orbit, pan and zoom input take manual
 * control, while SetTurnFocus and ResetExploration start tweens of focus, zoom, yaw and pitch that
 * the same tick advances. Input, tick and fit updates end in Refit, which recomputes the
 * projection from the shared bounds, viewport, orientation and focus. Build must run first,
 * UpdateFit should follow each viewport or board change, and Dispose destroys the camera object.
 */
using UnityEngine;

namespace IxlaLix.Tactics.Combat.Presentation;

/// <summary>
/// Owns one orthographic tactical camera framed against the live board. Orbit,
/// follow and exploration only refit the same camera, never the board.
/// </summary>
internal sealed class TacticalCameraRig : System.IDisposable
{
    /// <summary>
    /// Yaw and pitch are in degrees. Exploration pitch stays between 25 and 75, and the default
    /// framing uses yaw 45 with pitch 50.
    /// </summary>
    private const float DefaultYaw = 45f;
    private const float MinimumPitch = 25f;
    private const float MaximumPitch = 75f;
    /// <summary>
    /// Multipliers on the fitted orthographic size in exploration: values below 1 show less of the
    /// board, values above 1 show more.
    /// </summary>
    private const float MinimumZoom = 0.32f;
    private const float MaximumZoom = 1.5f;

    private bool explorationEnabled;
    /// <summary>
    /// Set by any manual orbit, pan or zoom. While it is set, exploration tweens do not advance
    /// until SetTurnFocus or ResetExploration clears it.
    /// </summary>
    private bool explorationManual;
    /// <summary>
    /// Records whether the previous exploration turn focus was a unit, so consecutive unit focuses
    /// keep the player's zoom instead of snapping back to 0.68.
    /// </summary>
    private bool hasExplorationUnitFocus;
    private float orbitYaw = DefaultYaw;
    private float orbitPitch = 50f;
    private float explorationZoom = 1f;

    private GameObject cameraObject;
    private Camera camera;
    private Bounds boardBounds;
    private Vector3 worldFocus;
    private Rect activeViewport;
    /// <summary>
    /// The rotation every Refit applies; UpdateFit compares the camera's rotation against it to
    /// detect a rotation not yet applied.
    /// </summary>
    private Quaternion orientation = Quaternion.Euler(50f, DefaultYaw, 0f);
    private int screenWidth;
    private int screenHeight;
    /// <summary>
    /// hasValidFit becomes true after the first successful Refit and stays true until Dispose.
    /// currentViewportIsValid drops whenever UpdateFit receives an invalid viewport or bounds,
    /// which pauses exploration input, picking, yaw changes and follow ticks until a valid one
    /// arrives.
    /// </summary>
    private bool hasValidFit;
    private bool currentViewportIsValid;

    // Follow is a reversible, bounded cue: 24% of the actor's offset from the
    // board center, capped at 3.5% of the orthographic size, plus an 8% zoom.
    // Manual orbit/pan/zoom cancel it and yield to the next turn focus.
    private const float FollowDuration = 0.4f;
    private const float FollowWeight = 0.24f;
    private const float FollowZoom = 0.08f;
    private const float FollowPanBudget = 0.035f;

    /// <summary>
    /// Length in seconds of exploration tweens, longer than the 0.4 s follow tween.
    /// </summary>
    private const float ExploreDuration = 0.65f;
    private Vector3 followOffset;
    private Vector3 startOffset;
    private Vector3 targetOffset;
    private float followZoom;
    private float startZoom;
    private float targetZoom;
    private float followElapsed;
    private bool followingTransition;
    private Vector3 explorationFocus;
    private Vector3 explorationStartFocus;
    private Vector3 explorationTargetFocus;
    private float explorationStartZoom;
    private float explorationTargetZoom;
    private float explorationStartYaw;
    private float explorationTargetYaw;
    private float explorationStartPitch;
    private float explorationTargetPitch;
    private float explorationElapsed;
    private bool explorationTransition;
    /// <summary>
    /// Board height sampler supplied by EnableExploration; TerrainFocus uses it so exploration
    /// focus points rest on the terrain.
    /// </summary>
    private System.Func<Vector3, float> surfaceHeight;

    internal Camera Camera => camera;
    internal bool HasValidFit => hasValidFit;

    /// <summary>
    /// Every failure here throws: a null parent, a second call, non-finite or empty bounds, or a
    /// viewport outside the screen all stop construction. The first Refit must also succeed for the
    /// rig to be usable.
    /// </summary>
    internal void Build(
        Transform parent, Bounds bounds, Rect viewport,
        int currentScreenWidth, int currentScreenHeight)
    {
        if (parent == null) throw new System.ArgumentNullException(nameof(parent));
        if (camera != null)
            throw new System.InvalidOperationException(
                "Tactical camera rig was built twice.");
        if (!IsValidBounds(bounds))
            throw new System.InvalidOperationException(
                "Tactical camera needs finite, nonempty board bounds.");
        if (!IsValidViewport(viewport, currentScreenWidth, currentScreenHeight))
            throw new System.InvalidOperationException(
                "Tactical camera needs a valid initial HUD viewport inside " +
                "the current screen bounds.");

        cameraObject = new GameObject("Greybox Tactical Camera");
        cameraObject.transform.SetParent(parent, false);
        camera = cameraObject.AddComponent<Camera>();
        camera.orthographic = true;
        camera.clearFlags = CameraClearFlags.SolidColor;
        camera.backgroundColor = new Color(0.035f, 0.055f, 0.085f);
        camera.nearClipPlane = 0.1f;
        boardBounds = bounds;
        // The default framing pivots on the board center; exploration and follow add their own
        // focus on top of it in Refit.
        worldFocus = bounds.center;
        Refit(viewport, currentScreenWidth, currentScreenHeight);
    }

    internal void UpdateFit(
        Bounds bounds, Rect viewport,
        int currentScreenWidth, int currentScreenHeight)
    {
        if (camera == null) return;
        // An invalid viewport or bounds keeps the last applied framing and only marks the viewport
        // invalid, so a transient bad HUD layout does not throw here.
        if (!IsValidViewport(viewport, currentScreenWidth, currentScreenHeight))
        {
            currentViewportIsValid = false;
            return;
        }

        if (!IsValidBounds(bounds))
        {
            currentViewportIsValid = false;
            return;
        }

        bool viewportChanged = activeViewport != viewport;
        bool screenChanged = screenWidth != currentScreenWidth ||
            screenHeight != currentScreenHeight;
        bool boundsChanged = boardBounds != bounds;
        // Any divergence between the applied camera rotation and the stored orientation forces a
        // refit.
        bool orbitChanged = camera.transform.rotation != orientation;
        // Recover after an invalid viewport.
        currentViewportIsValid = true;
        // Skips work when nothing changed; the hasValidFit term still forces a refit if no fit has
        // succeeded yet.
        if (!boundsChanged && !viewportChanged && !screenChanged &&
            !orbitChanged && hasValidFit) return;

        boardBounds = bounds;
        // Only a bounds change re-centers the default pivot on the new board.
        if (boundsChanged)
        {
            worldFocus = bounds.center;
        }

        Refit(viewport, currentScreenWidth, currentScreenHeight);
    }

    internal void EnableExploration(System.Func<Vector3, float> sampleHeight)
    {
        if (camera == null || !hasValidFit)
            throw new System.InvalidOperationException("Build before enabling exploration.");
        // Exploration starts at the board center with zoom 1 but keeps the current yaw and pitch.
        // From here on, Refit ignores the follow offset.
        surfaceHeight = sampleHeight ?? throw new System.ArgumentNullException(nameof(sampleHeight));
        explorationEnabled = true;
        explorationFocus = boardBounds.center;
        explorationZoom = 1f;
    }

    internal void ExploreOrbit(float yawDelta, float pitchDelta)
    {
        if (!ExplorationReady || !IsFinite(yawDelta) || !IsFinite(pitchDelta)) return;
        TakeManualControl();
        // Yaw wraps into 0 to 360, so 350 plus 20 gives 10. Pitch clamps, so 70 plus 10 gives 75.
        orbitYaw = Mathf.Repeat(orbitYaw + yawDelta, 360f);
        orbitPitch = Mathf.Clamp(orbitPitch + pitchDelta, MinimumPitch, MaximumPitch);
        orientation = Quaternion.Euler(orbitPitch, orbitYaw, 0f);
        Refit(activeViewport, screenWidth, screenHeight);
    }

    internal void ExplorePan(Vector2 pixels)
    {
        if (!ExplorationReady || !IsFinite(pixels.x) || !IsFinite(pixels.y)) return;
        TakeManualControl();
        // Right and up are flattened onto the ground plane so panning never changes height
        // directly; TerrainFocus supplies the height.
        Vector3 right = camera.transform.right; right.y = 0f; right.Normalize();
        Vector3 up = camera.transform.up; up.y = 0f; up.Normalize();
        // World units per viewport pixel: the full orthographic height divided by the viewport's
        // pixel height. With size 10 and a 500-pixel viewport, one pixel is 0.04 units.
        float viewportHeight = 2f * camera.orthographicSize / activeViewport.height;
        // A vertical drag covers more ground the flatter the view, so dividing by the sine of
        // pitch compensates, and the 0.3 floor bounds the gain. At pitch 50 the sine is about
        // 0.77, so 100 vertical pixels move the focus about 1.3 times as far as 100 horizontal
        // ones.
        float ground = Mathf.Max(0.3f, Mathf.Sin(orbitPitch * Mathf.Deg2Rad));
        // The focus moves opposite the drag, then is clamped to the board and rested on the
        // terrain.
        explorationFocus = TerrainFocus(explorationFocus - viewportHeight * (right * pixels.x + up * (pixels.y / ground)));
        Refit(activeViewport, screenWidth, screenHeight);
    }

    internal void ExploreZoom(float steps)
    {
        if (!ExplorationReady || !IsFinite(steps)) return;
        TakeManualControl();
        // Each step scales zoom by e to the power -0.12, about 0.887, so one positive step from 1
        // gives about 0.887 and a tighter view. Steps are limited to 12 either way per call before
        // the 0.32 to 1.5 clamp.
        explorationZoom = Mathf.Clamp(
            explorationZoom * Mathf.Exp(-Mathf.Clamp(steps, -12f, 12f) * 0.12f),
            MinimumZoom, MaximumZoom);
        Refit(activeViewport, screenWidth, screenHeight);
    }

    internal void ResetExploration()
    {
        if (!ExplorationReady) return;
        explorationManual = false;
        // Returns to the default framing through a tween, not a jump. The manual flag is cleared
        // first so TickTurnFocus will advance the tween.
        BeginExplorationTransition(boardBounds.center, 1f, DefaultYaw, 50f);
    }

    private bool ExplorationReady =>
        explorationEnabled && camera != null && hasValidFit && currentViewportIsValid;
    /// <summary>
    /// Any direct input cancels both tweens in progress, and the manual flag blocks further
    /// exploration tweening.
    /// </summary>
    private void TakeManualControl()
    {
        explorationManual = true;
        explorationTransition = false;
        followingTransition = false;
    }
    /// <summary>
    /// Keeps a focus point on the board. x and z clamp to the bounds, and y comes from the sampler,
    /// falling back to the bounds center when the sample is NaN or infinite. y then clamps to the
    /// bounds height and lifts by 0.45, so with bounds y from 0 to 2, a sample of 5 gives 2.45.
    /// </summary>
    private Vector3 TerrainFocus(Vector3 position)
    {
        position.x = Mathf.Clamp(position.x, boardBounds.min.x, boardBounds.max.x);
        position.z = Mathf.Clamp(position.z, boardBounds.min.z, boardBounds.max.z);
        float sampled = surfaceHeight.Invoke(position);
        position.y = Mathf.Clamp(IsFinite(sampled) ? sampled : boardBounds.center.y, boardBounds.min.y, boardBounds.max.y) + 0.45f;
        return position;
    }
    /// <summary>
    /// Snapshots the current focus, zoom, yaw and pitch as the start, so a retarget begins from
    /// wherever the view is now.
    /// </summary>
    private void BeginExplorationTransition(Vector3 focus, float zoom, float yaw, float pitch)
    {
        // Retargeting during a bounded transition is continuous, and precisely
        // matching both a fresh target and the already-interpolated canonical
        // state is idempotent. Never restart an equal tween every HUD update.
        if (explorationTransition && explorationTargetFocus == focus &&
            explorationTargetZoom == zoom && explorationTargetYaw == yaw &&
            explorationTargetPitch == pitch)
            return;
        // Also skips when the view already rests at the target, so a request for the current view
        // never starts a no-op tween.
        if (!explorationTransition && explorationFocus == focus &&
            explorationZoom == zoom && orbitYaw == yaw && orbitPitch == pitch) return;
        explorationStartFocus = explorationFocus;
        explorationTargetFocus = focus;
        explorationStartZoom = explorationZoom;
        explorationTargetZoom = zoom;
        explorationStartYaw = orbitYaw;
        explorationTargetYaw = yaw;
        explorationStartPitch = orbitPitch;
        explorationTargetPitch = pitch;
        explorationElapsed = 0f;
        explorationTransition = true;
    }

    internal void OrbitYaw(float degrees)
    {
        if (!IsFinite(degrees)) return;
        // In exploration, a yaw request counts as manual orbit input and takes manual control.
        if (explorationEnabled)
        {
            ExploreOrbit(degrees, 0f);
            return;
        }
        // Outside exploration, yaw wraps the same way, and ApplyOrbitYaw fixes pitch at 50.
        ApplyOrbitYaw(Mathf.Repeat(orbitYaw + degrees, 360f));
    }

    internal void ResetOrbitYaw()
    {
        if (explorationEnabled)
        {
            ResetExploration();
            return;
        }
        ApplyOrbitYaw(DefaultYaw);
    }

    private void ApplyOrbitYaw(float yaw)
    {
        // An unchanged yaw skips the refit entirely.
        if (camera == null || !hasValidFit || !currentViewportIsValid ||
            orbitYaw == yaw) return;
        orbitYaw = yaw;
        orientation = Quaternion.Euler(50f, yaw, 0f);
        Refit(activeViewport, screenWidth, screenHeight);
    }

    internal void SetTurnFocus(Vector3? actorPosition)
    {
        // A null actor means no unit focus; a non-finite position is ignored rather than thrown.
        if (camera == null || !hasValidFit ||
            (actorPosition != null && !IsFinite(actorPosition.Value))) return;
        if (explorationEnabled)
        {
            // Turn focus overrides manual exploration. The view tweens to the actor's terrain
            // point, or to the board center at zoom 1 when there is no actor. The first unit focus
            // zooms to 0.68, later ones keep the current zoom, and yaw and pitch stay as they are.
            explorationManual = false;
            Vector3 target = actorPosition.HasValue
                ? TerrainFocus(actorPosition.Value) : boardBounds.center;
            float targetZoom = actorPosition.HasValue
                ? (hasExplorationUnitFocus ? explorationZoom : 0.68f) : 1f;
            hasExplorationUnitFocus = actorPosition.HasValue;
            BeginExplorationTransition(target, targetZoom, orbitYaw, orbitPitch);
            return;
        }
        // The follow offset comes from the actor's position clamped into the bounds, so an actor
        // at the center plus (10, 0, 0) inside the board gives an offset of (2.4, 0, 0). Refit
        // caps it further.
        Vector3 offset = actorPosition.HasValue
            ? (boardBounds.ClosestPoint(actorPosition.Value) - boardBounds.center) * FollowWeight
            : Vector3.zero;
        float zoom = actorPosition.HasValue ? FollowZoom : 0f;
        // Repeated calls with the same target do not restart the tween.
        if (targetOffset == offset && targetZoom == zoom) return;
        // Continue from the currently rendered offset if a transition is reversed.
        startOffset = followOffset;
        startZoom = followZoom;
        targetOffset = offset;
        targetZoom = zoom;
        followElapsed = 0f;
        followingTransition = true;
    }

    /// <summary>Advances the smooth focus transition by unscaled frame time.</summary>
    internal void TickTurnFocus(float unscaledDelta)
    {
        // Exploration tweens run for 0.65 s and follow tweens for 0.4 s. Both ease with SmoothStep
        // and clamp elapsed time, so the last tick lands exactly on the target and clears the
        // transition flag. Zero, negative or non-finite deltas are ignored.
        if (explorationEnabled)
        {
            if (!ExplorationReady || explorationManual || !explorationTransition ||
                !IsFinite(unscaledDelta) || unscaledDelta <= 0f) return;
            explorationElapsed = Mathf.Min(ExploreDuration, explorationElapsed + unscaledDelta);
            float phase = Mathf.SmoothStep(0f, 1f, explorationElapsed / ExploreDuration);
            explorationFocus = Vector3.Lerp(explorationStartFocus, explorationTargetFocus, phase);
            explorationZoom = Mathf.Lerp(explorationStartZoom, explorationTargetZoom, phase);
            // LerpAngle takes the shorter way round, so 350 to 10 passes through 0 over 20
            // degrees; Repeat then maps the result back into 0 to 360.
            orbitYaw = Mathf.Repeat(Mathf.LerpAngle(explorationStartYaw, explorationTargetYaw, phase), 360f);
            orbitPitch = Mathf.Lerp(explorationStartPitch, explorationTargetPitch, phase);
            orientation = Quaternion.Euler(orbitPitch, orbitYaw, 0f);
            explorationTransition = explorationElapsed < ExploreDuration;
            Refit(activeViewport, screenWidth, screenHeight); return;
        }
        if (camera == null || !currentViewportIsValid || !followingTransition ||
            !IsFinite(unscaledDelta) || unscaledDelta <= 0f) return;
        followElapsed = Mathf.Min(FollowDuration, followElapsed + unscaledDelta);
        float followPhase = Mathf.SmoothStep(0f, 1f, followElapsed / FollowDuration);
        followOffset = Vector3.Lerp(startOffset, targetOffset, followPhase);
        followZoom = Mathf.Lerp(startZoom, targetZoom, followPhase);
        followingTransition = followElapsed < FollowDuration;
        Refit(activeViewport, screenWidth, screenHeight);
    }

    /// <summary>
    /// Only positions inside the active viewport produce a ray, matching the camera's pixelRect set
    /// in Refit. A non-finite ray is reported as failure.
    /// </summary>
    internal bool TryCreatePickingRay(Vector2 screenPosition, out Ray ray)
    {
        ray = default;
        if (camera == null || !hasValidFit || !currentViewportIsValid ||
            !IsFinite(screenPosition.x) || !IsFinite(screenPosition.y) ||
            !activeViewport.Contains(screenPosition)) return false;

        ray = camera.ScreenPointToRay(screenPosition);
        return IsFinite(ray.origin) && IsFinite(ray.direction);
    }

    private void Refit(
        Rect viewport, int currentScreenWidth, int currentScreenHeight)
    {
        // The camera sits a board diagonal plus 10 units back from the focus, and the far plane
        // adds another diagonal plus 10. For a board of size (8, 2, 6), the diagonal is about
        // 10.2, giving a distance of 20.2 and a far plane of about 40.4.
        float aboveCenter = boardBounds.size.magnitude + 10f;
        float radius = boardBounds.size.magnitude;
        float farDistance = aboveCenter + radius + 10f;
        float aspect = viewport.width / viewport.height;
        // The base size comes from GreyboxViewLayout for the default pivot, orientation and
        // aspect; exploration and follow then scale it.
        float fit = GreyboxViewLayout.OrthographicSize(
            boardBounds, worldFocus, orientation, aspect);
        Vector3 focus = worldFocus;

        // Explicit free exploration supersedes follow automatically. The framing
        // remains centered on the chosen terrain point and zoom.
        if (explorationEnabled)
        {
            focus = explorationFocus;
            fit *= explorationZoom;
        }
        else if (followZoom > 0f)
        {
            // Follow applies only while followZoom is positive, so a fully returned follow adds
            // nothing.
            Vector3 local = Quaternion.Inverse(orientation) * followOffset;
            // Headroom may move the optical pivot along the horizontal camera
            // x/y basis only. The camera-forward axis is never folded into
            // that offset.
            local.z = 0f;
            // The cap compares the vertical offset directly and the horizontal offset divided by
            // aspect, so wider viewports allow more sideways pan. With fit 10 the budget is 0.35,
            // and a local offset of (1.2, 0.2) at aspect 1.78 has radius 0.675, so it is scaled by
            // about 0.52 to (0.62, 0.10).
            float radiusLocal = Mathf.Max(
                Mathf.Abs(local.y), Mathf.Abs(local.x) / Mathf.Max(0.01f, aspect));
            float pan = fit * FollowPanBudget;
            if (radiusLocal > pan) local *= pan / radiusLocal;
            focus += orientation * local;
            // At full follow zoom, the size shrinks to 92 percent.
            fit *= 1f - followZoom;
        }
        // Validation runs before any viewport field or camera property is written, so a throw
        // leaves the previous framing in place.
        if (!IsFinite(aboveCenter) || aboveCenter <= 0f ||
            !IsFinite(farDistance) || farDistance <= camera.nearClipPlane ||
            !IsFinite(fit) || fit <= 0f)
            throw new System.InvalidOperationException(
                "Tactical camera framing produced an invalid projection. " +
                "Check board bounds and HUD viewport.");

        activeViewport = viewport;
        screenWidth = currentScreenWidth;
        screenHeight = currentScreenHeight;
        // A successful refit also restores viewport validity.
        currentViewportIsValid = true;
        Transform transform = camera.transform;
        transform.rotation = orientation;
        // The camera backs off along its own forward axis, which keeps the focus on the center of
        // the view.
        transform.position = focus - transform.forward * aboveCenter;
        camera.pixelRect = viewport;
        camera.farClipPlane = farDistance;
        camera.orthographicSize = fit;
        hasValidFit = true;
    }

    private static bool IsValidBounds(Bounds bounds)
    {
        // Flat boards with one zero extent pass, but an all-zero size, or a size whose magnitude
        // overflows to infinity, fails.
        return IsFinite(bounds.center) && IsFinite(bounds.extents) &&
            bounds.extents.x >= 0f && bounds.extents.y >= 0f &&
            bounds.extents.z >= 0f && bounds.size.sqrMagnitude > 0f &&
            IsFinite(bounds.size.magnitude);
    }

    private static bool IsValidViewport(Rect viewport, int width, int height)
    {
        // The viewport is in screen pixels and must have positive size and lie entirely within the
        // current screen.
        return width > 0 && height > 0 &&
            IsFinite(viewport.xMin) && IsFinite(viewport.yMin) &&
            IsFinite(viewport.xMax) && IsFinite(viewport.yMax) &&
            viewport.width > 0f && viewport.height > 0f &&
            viewport.xMin >= 0f && viewport.yMin >= 0f &&
            viewport.xMax <= width && viewport.yMax <= height;
    }

    private static bool IsFinite(Vector3 value) =>
        IsFinite(value.x) && IsFinite(value.y) && IsFinite(value.z);

    private static bool IsFinite(float value) =>
        !float.IsNaN(value) && !float.IsInfinity(value);

    public void Dispose()
    {
        // Flags are cleared before destruction so the guarded entry points stop acting, and a
        // second Dispose finds no owner and returns.
        GameObject owner = cameraObject;
        cameraObject = null;
        camera = null;
        hasValidFit = false;
        currentViewportIsValid = false;
        followingTransition = false;
        explorationTransition = false;
        surfaceHeight = null;
        explorationEnabled = false;
        if (owner == null) return;

        // Deactivation is immediate; play mode still gets the engine's
        // deferred destruction path.
        owner.SetActive(false);
        if (Application.isPlaying) Object.Destroy(owner);
        else Object.DestroyImmediate(owner);
    }

}
