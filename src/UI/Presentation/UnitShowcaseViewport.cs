/*
 * Shows a 3D unit preview inside a UI RawImage and turns pointer, scroll and navigation input into
 * orbit and zoom on it. Configure binds a camera owner, a model parent and a source, and clears
 * any previous preview. LateUpdate waits until the rect maps to a fully visible, nonzero pixel
 * area. It then creates a UnitShowcaseHost, shows the source at that pixel size, refits the host
 * on later frames, and mirrors the host's texture into the RawImage through its events. Any
 * failure releases the host, latches a failed flag and reports a portrait-fallback status message.
 * After that, LateUpdate does nothing more until Configure runs again.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace IxlaLix.Tactics.UI.Presentation
{
    /// <summary>Input-only view tied to the sole menu-owned transparent 3D showcase.</summary>
    [DisallowMultipleComponent]
    public sealed class UnitShowcaseViewport : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler,
        IScrollHandler, IMoveHandler, ISelectHandler, IDeselectHandler, IPointerDownHandler
    { UnitShowcaseCameraOwner owner; Transform modelParent; UnitShowcaseSource source;
      /// <summary>
      /// failed latches after Fail and is cleared only by Configure. invalidFrames counts
      /// consecutive frames whose rect was unusable.
      /// </summary>
      RawImage image; UnitShowcaseHost host; Action<string> status; bool dragging, selected, failed;
      /// <summary>
      /// pointerId remembers which pointer started the drag, so other pointers cannot steer or end
      /// it.
      /// </summary>
      int pointerId, invalidFrames;
      public UnitShowcaseHost Host { get { return host; } }
      public string DefinitionId { get { return source?.DefinitionId ?? string.Empty; } }
      /// <summary>
      /// True only while a host exists and still reports itself as current; every input path checks
      /// this before touching host.
      /// </summary>
      public bool HasModel { get { return host != null && host.IsCurrent; } }
      public void Configure(UnitShowcaseCameraOwner cameraOwner, Transform parent, UnitShowcaseSource binding,
          Action<string> statusChanged)
      { Release();
        owner = cameraOwner ?? throw new ArgumentNullException(nameof(cameraOwner));
        modelParent = parent != null ? parent : throw new ArgumentNullException(nameof(parent));
        source = binding ?? throw new ArgumentNullException(nameof(binding)); source.Validate();
        image = GetComponent<RawImage>(); if (image == null) image = gameObject.AddComponent<RawImage>();
        // The image stays hidden with no texture until a host publishes one through CopyTexture.
        image.texture = null; image.enabled = false; image.raycastTarget = true;
        status = statusChanged; failed = false; invalidFrames = 0; }
      void LateUpdate()
      { if (source == null || owner == null || failed) return;
        if (modelParent == null || owner.Camera == null) { Fail("3D preview owner unavailable; portrait fallback."); return; }
        Rect pixels = UsablePixels((RectTransform)transform);
        if (pixels.width < 1f || pixels.height < 1f) {
            // The status message fires only on the second consecutive unusable frame, and only
            // before a host exists. For example, unusable frames 1, 2, 3 report once, at frame 2,
            // because the counter keeps climbing past 2 until a usable frame resets it.
            if (host == null && ++invalidFrames == 2) status?.Invoke("Waiting for a usable 3D viewport / PORTRAIT FALLBACK");
            return; }
        invalidFrames = 0;
        try {
            if (host == null) {
                host = new UnitShowcaseHost(owner, modelParent);
                // Handlers are attached before Show, so a texture or release raised during Show
                // reaches the image. CopyTexture is also called afterwards to pick up the result
                // directly.
                host.TextureChanged += CopyTexture; host.Released += ClearImage;
                host.Show(source, Mathf.FloorToInt(pixels.width), Mathf.FloorToInt(pixels.height));
                CopyTexture(); status?.Invoke("PROVISIONAL STATIC 3D / STATIC POSE"); }
            else if (host.IsCurrent) host.Fit(Mathf.FloorToInt(pixels.width), Mathf.FloorToInt(pixels.height));
            else Fail("3D preview released; portrait fallback."); }
        catch (Exception exception) when (exception is InvalidOperationException or ArgumentException)
        { Fail("3D preview unavailable: " + exception.Message + " Portrait fallback."); }
      }
      /// <summary>
      /// Returns the viewport's screen-pixel rect, or Rect.zero if it is inactive, the safe area is
      /// empty, or any edge lies more than 1 pixel outside the screen or safe area. For example,
      /// corners (100,50) and (500,350) on a full 1920x1080 safe area give a 400x300 rect. A left
      /// edge at -5 clamps to 0, which is above -5+1, so the result is zero.
      /// </summary>
      public static Rect UsablePixels(RectTransform viewport)
      { if (viewport == null || !viewport.gameObject.activeInHierarchy) return Rect.zero;
        Canvas canvas = viewport.GetComponentInParent<Canvas>();
        // Screen-space overlay canvases need a null camera for WorldToScreenPoint; other modes use
        // the canvas's world camera.
        Camera reference = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
        Vector3[] corners = new Vector3[4]; viewport.GetWorldCorners(corners);
        // Corner 0 is bottom-left and corner 2 is top-right. The Min/Max calls below still order
        // them if the rect is flipped.
        Vector2 a = RectTransformUtility.WorldToScreenPoint(reference, corners[0]);
        Vector2 b = RectTransformUtility.WorldToScreenPoint(reference, corners[2]);
        Rect safe = Screen.safeArea; if (safe.width < 1f || safe.height < 1f) return Rect.zero;
        float left = Mathf.Max(0f, safe.xMin, Mathf.Min(a.x, b.x));
        float bottom = Mathf.Max(0f, safe.yMin, Mathf.Min(a.y, b.y));
        float right = Mathf.Min(Screen.width, safe.xMax, Mathf.Max(a.x, b.x));
        float top = Mathf.Min(Screen.height, safe.yMax, Mathf.Max(a.y, b.y));
        if (left > Mathf.Min(a.x, b.x) + 1f || bottom > Mathf.Min(a.y, b.y) + 1f
            || right < Mathf.Max(a.x, b.x) - 1f || top < Mathf.Max(a.y, b.y) - 1f) return Rect.zero;
        return right > left && top > bottom ? Rect.MinMaxRect(left, bottom, right, top) : Rect.zero; }
      bool Contains(PointerEventData e) { return e != null && UsablePixels((RectTransform)transform).Contains(e.position); }
      /// <summary>
      /// Selecting the viewport on a left press inside the visible rect lets it receive OnMove
      /// navigation events.
      /// </summary>
      public void OnPointerDown(PointerEventData eventData)
      { if (HasModel && eventData.button == PointerEventData.InputButton.Left && Contains(eventData)) EventSystem.current?.SetSelectedGameObject(gameObject); }
      public void OnBeginDrag(PointerEventData eventData)
      { if (!HasModel || eventData.button != PointerEventData.InputButton.Left || !Contains(eventData)) return;
        // The drag is accepted only if it starts on a live model with the left button inside the
        // rect. Later drag events are not re-checked against the rect.
        dragging = true; pointerId = eventData.pointerId; EventSystem.current?.SetSelectedGameObject(gameObject); }
      public void OnDrag(PointerEventData eventData)
      { if (dragging && eventData.pointerId == pointerId && HasModel) host.Orbit(-eventData.delta.x * .35f, eventData.delta.y * .2f); }
      public void OnEndDrag(PointerEventData eventData) { if (eventData.pointerId == pointerId) dragging = false; }
      /// <summary>
      /// One scroll notch up (y = 1) gives ChangeZoom(-0.08), and a notch down gives +0.08.
      /// </summary>
      public void OnScroll(PointerEventData eventData) { if (HasModel && Contains(eventData)) host.ChangeZoom(-eventData.scrollDelta.y * .08f); }
      public void OnMove(AxisEventData eventData)
      { if (!selected || !HasModel) return;
        if (eventData.moveDir == MoveDirection.Left) host.Orbit(-15f, 0f);
        if (eventData.moveDir == MoveDirection.Right) host.Orbit(15f, 0f);
        if (eventData.moveDir == MoveDirection.Up) host.Orbit(0f, 5f);
        if (eventData.moveDir == MoveDirection.Down) host.Orbit(0f, -5f); }
      public void OnSelect(BaseEventData eventData) { selected = true; }
      public void OnDeselect(BaseEventData eventData) { selected = false; dragging = false; }
      /// <summary>
      /// The button methods use the same horizontal step as navigation and zoom in steps of 0.1.
      /// </summary>
      public void OrbitLeft() { if (HasModel) host.Orbit(-15f,0f); }
      public void OrbitRight() { if (HasModel) host.Orbit(15f,0f); }
      public void ZoomIn() { if (HasModel) host.ChangeZoom(-.1f); }
      public void ZoomOut() { if (HasModel) host.ChangeZoom(.1f); }
      public void ResetView() { if (HasModel) host.ResetView(); }
      /// <summary>
      /// The image is enabled only while the host supplies a non-null texture.
      /// </summary>
      void CopyTexture() { if (image != null) { image.texture = host?.Texture; image.enabled = image.texture != null; } }
      /// <summary>
      /// Runs when the host raises Released, as well as during Release, and cancels any drag in
      /// progress.
      /// </summary>
      void ClearImage() { dragging = false; if (image != null) { image.texture = null; image.enabled = false; } }
      void Fail(string message) { Release(); failed = true; status?.Invoke(message); }
      /// <summary>
      /// Clears the image before disposing the host. With host set to null, the next LateUpdate
      /// builds a new one unless failed is set.
      /// </summary>
      void Release() { ClearImage(); host?.Dispose(); host = null; }
      /// <summary>
      /// Disabling drops the preview without latching failure, so re-enabling rebuilds it on the
      /// next LateUpdate.
      /// </summary>
      void OnDisable() { Release(); selected = false; }
      void OnDestroy() { Release(); source = null; owner = null; modelParent = null; status = null; }
    }
}
