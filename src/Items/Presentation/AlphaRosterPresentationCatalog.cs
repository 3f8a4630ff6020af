/*
 * Turns a serialized list of roster entries into a read-only lookup keyed by identity, and checks
 * that each entry's prefab is plain static or skinned geometry with at least one visible renderer.
 * It also provides a disposable preview that borrows a camera and a parent transform. The
 * constructor saves the camera's settings, and Dispose puts them back. Show or ShowSample places a
 * single clone at world height 10000, renders it into a RenderTexture sized to a UI rect, and aims
 * the camera at it. While a sample is loaded, Fit hands off to FitSample. Any exception in Show or
 * ShowSample disposes the whole preview.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using IxlaLix.Tactics.SceneNavigation;
using UnityEngine;

namespace IxlaLix.Tactics.Items.Presentation
{
    using UI = IxlaLix.Tactics.UI.Presentation;

    /// <summary>Finite production roster used by QA/Codex preview contexts.</summary>
    public sealed class AlphaRosterPresentationCatalog : ScriptableObject
    {
        /// <summary>
        /// Serialized record in which all six fields are required: CreateIndex rejects the entry if
        /// any string is blank or any asset reference is null.
        /// </summary>
        [Serializable]
        public sealed class Entry
        {
            [SerializeField] private string definitionId;
            [SerializeField] private string archetype;
            [SerializeField] private string role;
            [SerializeField] private GameObject prefab;
            [SerializeField] private Sprite portrait;
            [SerializeField] private Sprite elementIcon;

            public string DefinitionId => definitionId;
            public string Archetype => archetype;
            public string Role => role;
            public GameObject Prefab => prefab;
            public Sprite Portrait => portrait;
            public Sprite ElementIcon => elementIcon;
        }

        /// <summary>
        /// Defaults to an empty array, so a new asset yields an empty index; only an explicit null
        /// array throws.
        /// </summary>
        [SerializeField] private Entry[] entries = Array.Empty<Entry>();

        /// <summary>
        /// Checks entries in order and throws on the first problem, so callers get either a
        /// complete index or none. Each call builds a new dictionary and wraps it read-only.
        /// </summary>
        public IReadOnlyDictionary<string, Entry> CreateIndex()
        {
            if (entries == null)
            {
                throw new InvalidOperationException("Alpha roster visuals are missing.");
            }
            // Ordinal keys are case-sensitive, so "Knight" and "knight" would be two distinct
            // identities.
            var index = new Dictionary<string, Entry>(StringComparer.Ordinal);
            foreach (var entry in entries)
            {
                if (entry == null || string.IsNullOrWhiteSpace(entry.DefinitionId) || string.IsNullOrWhiteSpace(entry.Archetype) ||
                    string.IsNullOrWhiteSpace(entry.Role) || entry.Prefab == null || entry.Portrait == null || entry.ElementIcon == null)
                {
                    throw new InvalidOperationException("Alpha roster presentation entry is incomplete.");
                }
                // Only the identity is checked for embedded whitespace; archetype and role may
                // contain spaces, but an id such as "alpha knight" is rejected.
                if (entry.DefinitionId.Any(char.IsWhiteSpace))
                {
                    throw new InvalidOperationException("Alpha presentation identity cannot contain whitespace.");
                }
                // Geometry is checked before the duplicate test, so a repeated id with a bad
                // prefab reports the geometry error instead.
                ValidateGeometry(entry.Prefab);
                if (!index.TryAdd(entry.DefinitionId, entry))
                {
                    throw new InvalidOperationException("Duplicate Alpha presentation identity: " + entry.DefinitionId);
                }
            }
            return new ReadOnlyDictionary<string, Entry>(index);
        }

        /// <summary>
        /// Checks every component in the prefab, including inactive children, and throws on the
        /// first rule broken. It succeeds only if at least one renderer is enabled and sits on an
        /// active branch. Show and the factory inspection catalog also use it.
        /// </summary>
        internal static void ValidateGeometry(GameObject prefab)
        {
            if (prefab == null)
            {
                throw new ArgumentNullException(nameof(prefab));
            }
            var visible = false;
            foreach (var component in prefab.GetComponentsInChildren<Component>(true))
            {
                // Only Transform, MeshFilter, MeshRenderer, SkinnedMeshRenderer and LODGroup are
                // allowed, so lights, animators, colliders or scripts anywhere in the hierarchy
                // make the prefab fail. A null component entry also fails.
                if (component == null || (!(component is Transform) && !(component is MeshFilter) && !(component is MeshRenderer) && !(component is SkinnedMeshRenderer) && !(component is LODGroup)))
                {
                    throw new InvalidOperationException("Roster preview must contain only static geometry: " + prefab.name);
                }
                if (component is MeshFilter filter && filter.sharedMesh == null)
                {
                    throw new InvalidOperationException("Roster preview mesh is missing: " + prefab.name);
                }
                // Covers both MeshRenderer and SkinnedMeshRenderer; LODGroup and MeshFilter are
                // not renderers and skip this block.
                if (component is Renderer renderer)
                {
                    if (renderer is SkinnedMeshRenderer skin)
                    {
                        if (skin.sharedMesh == null)
                        {
                            throw new InvalidOperationException("Roster skin is missing.");
                        }
                        // IsChildOf is also true for the transform itself, so the prefab root may
                        // serve as root bone; a null root bone is allowed.
                        if (skin.rootBone != null && !skin.rootBone.IsChildOf(prefab.transform))
                        {
                            throw new InvalidOperationException("Roster skin has an external root bone.");
                        }
                        // Every listed bone must exist and lie inside the prefab; an empty bones
                        // array passes.
                        foreach (var bone in skin.bones)
                        {
                            if (bone == null || !bone.IsChildOf(prefab.transform))
                            {
                                throw new InvalidOperationException("Roster skin has an external bone.");
                            }
                        }
                    }
                    // A MeshRenderer needs a MeshFilter on its own GameObject; a filter on a
                    // parent does not count.
                    if (renderer is MeshRenderer && renderer.GetComponent<MeshFilter>() == null)
                    {
                        throw new InvalidOperationException("Roster preview renderer has no mesh filter.");
                    }
                    if (renderer.sharedMaterials.Length == 0)
                    {
                        throw new InvalidOperationException("Roster material is missing.");
                    }
                    foreach (var material in renderer.sharedMaterials)
                    {
                        // Every material slot needs a shader that the current hardware supports
                        // and whose name starts with "Universal Render Pipeline/", matched
                        // case-sensitively.
                        if (material == null || material.shader == null || !material.shader.isSupported || !material.shader.name.StartsWith("Universal Render Pipeline/", StringComparison.Ordinal))
                        {
                            throw new InvalidOperationException("Roster preview requires a URP material.");
                        }
                    }
                    // Walks up from the renderer to the prefab root. The activeSelf test runs
                    // before the root test, so an inactive root also hides the renderer. Example:
                    // root active, child inactive, renderer on a grandchild gives activeBranch
                    // false.
                    var activeBranch = true;
                    for (var branch = renderer.transform; branch != null; branch = branch.parent)
                    {
                        if (!branch.gameObject.activeSelf)
                        {
                            activeBranch = false;
                            break;
                        }
                        if (branch == prefab.transform)
                        {
                            break;
                        }
                    }
                    // Disabled or hidden renderers still have to pass every check above, but they
                    // do not count toward visibility.
                    if (renderer.enabled && activeBranch)
                    {
                        visible = true;
                    }
                }
            }
            if (!visible)
            {
                throw new InvalidOperationException("Roster preview has no visible geometry.");
            }
        }
    }

    /// <summary>Owns a transient RenderTexture for one roster/equipment preview.</summary>
    internal sealed class AlphaRosterPreview : IDisposable
    {
        /// <summary>
        /// Borrowed camera, never destroyed; Fit and FitSample overwrite its settings, and Dispose
        /// restores them from the snapshot fields below.
        /// </summary>
        private readonly Camera camera;
        private readonly Transform owner;
        /// <summary>
        /// Values saved once in the constructor and written back in Dispose.
        /// </summary>
        private readonly Vector3 position;
        private readonly Quaternion rotation;
        private readonly float size;
        private readonly Rect viewport;
        private readonly RenderTexture previousTarget;
        private readonly Color background;
        private readonly CameraClearFlags flags;
        /// <summary>
        /// The instantiated clone, the render target and the sample light belong to this instance
        /// and are destroyed by ClearObject or ReleaseTarget.
        /// </summary>
        private GameObject owned;
        private RenderTexture target;
        private bool disposed;
        /// <summary>
        /// Playback and sample are set only between a successful ShowSample and the next
        /// ClearObject; a non-null sample sends Fit to FitSample.
        /// </summary>
        private UI.UnitVisualPlayback playback;
        private UI.GoldenSamplePreviewDefinition sample;
        private GameObject sampleLight;

        /// <summary>
        /// Null until the first successful fit. A new texture replaces it whenever the viewport's
        /// pixel size changes, so callers should read it again after each fit.
        /// </summary>
        public Texture Texture => target;
        public void ShowSample(UI.GoldenSamplePreviewDefinition definition, RectTransform usableViewport)
        {
            // A null definition passes a null prefab, and the overload below then throws
            // ArgumentNullException for the definition.
            ShowSample(definition, definition != null ? definition.Prefab : null, usableViewport);
        }

        /// <summary>
        /// Validates the definition against the prefab, swaps in a new clone, playback and light,
        /// then frames them. Any failure, including validation, disposes the preview, so a new
        /// instance is needed afterwards.
        /// </summary>
        public void ShowSample(UI.GoldenSamplePreviewDefinition definition, GameObject presentationPrefab, RectTransform usableViewport)
        {
            if (disposed)
            {
                throw new ObjectDisposedException(nameof(AlphaRosterPreview));
            }
            try
            {
                if (definition == null)
                {
                    throw new ArgumentNullException(nameof(definition));
                }
                definition.ValidateForPlayback(presentationPrefab);
                if (owner == null)
                {
                    throw new InvalidOperationException("The QA gallery owner was destroyed.");
                }
                ClearObject();
                // Must be set before FitSample, which reads the sample's root-local envelope.
                sample = definition;
                owned = UnityEngine.Object.Instantiate(presentationPrefab, owner, false);
                owned.name = "Owned P1-02 QA Mage";
                // The clone sits at world height 10000 with identity rotation, and the camera
                // framing below is computed around that position.
                owned.transform.SetPositionAndRotation(new Vector3(0f, 10000f, 0f), Quaternion.identity);
                playback = new UI.UnitVisualPlayback(owned, definition);
                // Parented to the owner so that ClearObject can destroy it with the clone; its
                // position is set at the end of FitSample relative to the camera.
                sampleLight = new GameObject("Owned P1-02 QA Point");
                sampleLight.transform.SetParent(owner, false);
                var light = sampleLight.AddComponent<Light>();
                light.type = LightType.Point;
                light.color = Color.white;
                light.intensity = 6f;
                light.range = 6f;
                light.shadows = LightShadows.None;
                FitSample(usableViewport);
            }
            catch
            {
                // Dispose also restores the camera before the exception continues to the caller.
                Dispose();
                throw;
            }
        }

        public void PlaySample(UI.GoldenSamplePose pose)
        {
            // Also throws after disposal or in static Show mode, because playback is null in both
            // cases.
            if (disposed || playback == null)
            {
                throw new InvalidOperationException("Open the QA sample before playback.");
            }
            playback.Play(pose);
        }
        /// <summary>
        /// Does nothing after disposal, but throws if the owner, camera or clone was destroyed
        /// elsewhere; in static mode playback is null and only the checks run.
        /// </summary>
        public void TickSample(float delta)
        {
            if (disposed)
            {
                return;
            }
            if (owner == null || camera == null || owned == null)
            {
                throw new InvalidOperationException("QA preview owner/camera/clone was lost; close the gallery.");
            }
            playback?.Tick(delta);
        }

        /// <summary>
        /// Uses the same viewport clamping and 1024 cap as Fit, but frames the sample's declared
        /// root-local envelope instead of live renderer bounds. If allocating a new target fails,
        /// the previous target is kept.
        /// </summary>
        private void FitSample(RectTransform usableViewport)
        {
            if (owner == null || camera == null || owned == null)
            {
                throw new InvalidOperationException("QA gallery lease lost its owner/camera/clone.");
            }
            if (usableViewport == null)
            {
                throw new ArgumentNullException(nameof(usableViewport));
            }
            var corners = new Vector3[4];
            // GetWorldCorners returns bottom-left first and top-right third; a null camera
            // converts them as screen-space overlay points, then the rect is clamped to the
            // screen. Example: x from -100 to 500 gives width 500.
            usableViewport.GetWorldCorners(corners);
            var min = RectTransformUtility.WorldToScreenPoint(null, corners[0]);
            var max = RectTransformUtility.WorldToScreenPoint(null, corners[2]);
            var width = Mathf.Min(Screen.width, max.x) - Mathf.Max(0f, min.x);
            var height = Mathf.Min(Screen.height, max.y) - Mathf.Max(0f, min.y);
            // A collapsed rect throws on the first fit only; later fits keep the existing target
            // and framing unchanged.
            if (width < 1f || height < 1f)
            {
                if (target == null)
                {
                    throw new InvalidOperationException("The QA gallery has no initial usable viewport.");
                }
                return;
            }
            // Caps the longer side at 1024 pixels. Example: 2048x1024 gives scale 0.5 and a
            // 1024x512 target, while 800x600 stays 800x600.
            var scale = Mathf.Min(1f, 1024f / Mathf.Max(width, height));
            var pixelWidth = Mathf.Max(1, Mathf.CeilToInt(width * scale));
            var pixelHeight = Mathf.Max(1, Mathf.CeilToInt(height * scale));
            if (target == null || target.width != pixelWidth || target.height != pixelHeight)
            {
                var replacement = new RenderTexture(pixelWidth, pixelHeight, 24)
                {
                    name = "Owned P1-02 QA Texture"
                };
                var created = false;
                try
                {
                    // If Create fails, the finally block destroys the replacement and leaves
                    // target and camera as they were.
                    if (!replacement.Create())
                    {
                        throw new InvalidOperationException("QA gallery render target allocation failed; the previous valid target is retained.");
                    }
                    // The old target is released only after the replacement exists.
                    ReleaseTarget();
                    target = replacement;
                    created = true;
                }
                finally
                {
                    if (!created)
                    {
                        DestroyOwned(replacement);
                    }
                }
            }
            var bounds = sample.RootLocalEnvelope;
            var rotation = Quaternion.Euler(12f, 160f, 0f);
            var right = rotation * Vector3.right;
            var up = rotation * Vector3.up;
            var center = owned.transform.TransformPoint(bounds.center);
            var width3D = 0f;
            var height3D = 0f;
            // Runs through the eight corners of the envelope, using TransformVector for the
            // clone's rotation and scale without translation. It projects each corner onto the
            // camera's right and up axes and keeps the largest absolute values as half-width and
            // half-height.
            for (var x = -1; x <= 1; x += 2)
            for (var y = -1; y <= 1; y += 2)
            for (var z = -1; z <= 1; z += 2)
            {
                var corner = owned.transform.TransformVector(Vector3.Scale(bounds.extents, new Vector3(x, y, z)));
                width3D = Mathf.Max(width3D, Mathf.Abs(Vector3.Dot(right, corner)));
                height3D = Mathf.Max(height3D, Mathf.Abs(Vector3.Dot(up, corner)));
            }
            camera.targetTexture = target;
            camera.rect = new Rect(0f, 0f, 1f, 1f);
            // Places the camera 5 units behind the envelope centre along its own view direction.
            camera.transform.SetPositionAndRotation(center - rotation * Vector3.forward * 5f, rotation);
            // orthographicSize is half the view height, and dividing the half-width by the aspect
            // turns it into the half-height it needs. Example: half-height 1, half-width 1.2 and
            // an 800x400 target give max(1, 0.6) * 1.15 = 1.15.
            camera.orthographicSize = Mathf.Max(height3D, width3D / ((float)pixelWidth / pixelHeight)) * 1.15f;
            camera.backgroundColor = new Color(0.12f, 0.18f, 0.25f);
            camera.clearFlags = CameraClearFlags.SolidColor;
            // Puts the light 1.75 units from the centre toward the camera, slightly up and to the
            // right in camera space.
            sampleLight.transform.position = center - camera.transform.forward * 1.75f + camera.transform.up * 0.40f + camera.transform.right * 0.20f;
        }

        /// <summary>
        /// Destroy in play mode and DestroyImmediate in edit mode, because Destroy is not allowed
        /// outside play mode; null is ignored.
        /// </summary>
        private static void DestroyOwned(UnityEngine.Object value)
        {
            if (value == null)
            {
                return;
            }
            if (Application.isPlaying)
            {
                UnityEngine.Object.Destroy(value);
            }
            else
            {
                UnityEngine.Object.DestroyImmediate(value);
            }
        }
        /// <summary>
        /// Both arguments are required. The camera's transform, orthographic size, rect, target
        /// texture, background and clear flags are saved here, before the preview changes anything.
        /// </summary>
        public AlphaRosterPreview(Camera homeCamera, Transform previewOwner)
        {
            if (homeCamera == null)
            {
                throw new ArgumentNullException(nameof(homeCamera));
            }
            camera = homeCamera;
            if (previewOwner == null)
            {
                throw new ArgumentNullException(nameof(previewOwner));
            }
            owner = previewOwner;
            position = camera.transform.position;
            rotation = camera.transform.rotation;
            size = camera.orthographicSize;
            viewport = camera.rect;
            previousTarget = camera.targetTexture;
            background = camera.backgroundColor;
            flags = camera.clearFlags;
        }

        /// <summary>
        /// Static-geometry path: the prefab must pass ValidateGeometry, and any failure disposes
        /// the preview, just as in ShowSample.
        /// </summary>
        public void Show(GameObject prefab, RectTransform usableViewport)
        {
            if (disposed)
            {
                throw new ObjectDisposedException(nameof(AlphaRosterPreview));
            }
            try
            {
                AlphaRosterPresentationCatalog.ValidateGeometry(prefab);
                if (owner == null)
                {
                    throw new InvalidOperationException("The preview owner has been destroyed.");
                }
                ClearObject();
                owned = UnityEngine.Object.Instantiate(prefab, owner, false);
                owned.name = "Alpha Codex Owned Model";
                owned.transform.SetPositionAndRotation(new Vector3(0f, 10000f, 0f), Quaternion.identity);
                Fit(usableViewport);
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// While a sample is loaded, this defers to FitSample. Otherwise it quietly returns when
        /// there is no clone, the camera was destroyed, or the preview is disposed.
        /// </summary>
        public void Fit(RectTransform usableViewport)
        {
            if (!disposed && sample != null)
            {
                FitSample(usableViewport);
                return;
            }
            if (owned == null || camera == null || disposed)
            {
                return;
            }
            if (usableViewport == null)
            {
                throw new ArgumentNullException(nameof(usableViewport));
            }
            var corners = new Vector3[4];
            usableViewport.GetWorldCorners(corners);
            var min = RectTransformUtility.WorldToScreenPoint(null, corners[0]);
            var max = RectTransformUtility.WorldToScreenPoint(null, corners[2]);
            var rect = Rect.MinMaxRect(Mathf.Max(0f, min.x), Mathf.Max(0f, min.y), Mathf.Min(Screen.width, max.x), Mathf.Min(Screen.height, max.y));
            if (rect.width < 1f || rect.height < 1f)
            {
                if (target == null)
                {
                    throw new InvalidOperationException("The Codex preview has no initial usable viewport.");
                }
                return;
            }
            // Only enabled renderers on active objects count, because GetComponentsInChildren
            // without includeInactive skips inactive children; their world bounds are merged.
            var renderers = owned.GetComponentsInChildren<Renderer>().Where(r => r.enabled).ToArray();
            if (renderers.Length == 0)
            {
                throw new InvalidOperationException("Preview has no renderer.");
            }
            var bounds = renderers[0].bounds;
            foreach (var other in renderers.Skip(1))
            {
                bounds.Encapsulate(other.bounds);
            }
            var scale = Mathf.Min(1f, 1024f / Mathf.Max(rect.width, rect.height));
            var width = Mathf.Max(1, Mathf.CeilToInt(rect.width * scale));
            var height = Mathf.Max(1, Mathf.CeilToInt(rect.height * scale));
            if (target == null || target.width != width || target.height != height)
            {
                ReleaseTarget();
                target = new RenderTexture(width, height, 24)
                {
                    name = "Alpha Codex Owned Preview Texture"
                };
                if (!target.Create())
                {
                    throw new InvalidOperationException("The Codex preview render target could not be created.");
                }
            }
            camera.targetTexture = target;
            camera.rect = new Rect(0f, 0f, 1f, 1f);
            // This path applies the same fixed view angle, but frames world-space renderer bounds.
            camera.transform.rotation = Quaternion.Euler(12f, 160f, 0f);
            camera.transform.position = bounds.center - camera.transform.forward * 5f;
            // Uses full bound sizes instead of half extents, with the larger of x and z as the
            // width. Example: size (1, 2, 0.5) on a square target gives max(2, 1) * 0.70 = 1.4, a
            // view 2.8 units tall.
            camera.orthographicSize = Mathf.Max(bounds.size.y, Mathf.Max(bounds.size.x, bounds.size.z) / ((float)width / height)) * 0.70f;
            camera.backgroundColor = new Color(0.12f, 0.18f, 0.25f);
            camera.clearFlags = CameraClearFlags.SolidColor;
        }
        /// <summary>
        /// Detaches the target from the camera if it is still assigned, releases its GPU memory,
        /// destroys it and clears the field.
        /// </summary>
        private void ReleaseTarget()
        {
            if (target == null)
            {
                return;
            }
            if (camera != null && camera.targetTexture == target)
            {
                camera.targetTexture = null;
            }
            target.Release();
            if (Application.isPlaying)
            {
                UnityEngine.Object.Destroy(target);
            }
            else
            {
                UnityEngine.Object.DestroyImmediate(target);
            }
            target = null;
        }
        /// <summary>
        /// Disposes playback and clears the sample, so Fit goes back to the static path, then
        /// destroys the light and the clone.
        /// </summary>
        private void ClearObject()
        {
            playback?.Dispose();
            playback = null;
            sample = null;
            if (sampleLight != null)
            {
                sampleLight.SetActive(false);
                DestroyOwned(sampleLight);
                sampleLight = null;
            }
            if (owned == null)
            {
                return;
            }
            // Deactivated first because Destroy in play mode is deferred, and the clone must not
            // keep rendering until then.
            owned.SetActive(false);
            if (Application.isPlaying)
            {
                UnityEngine.Object.Destroy(owned);
            }
            else
            {
                UnityEngine.Object.DestroyImmediate(owned);
            }
            owned = null;
        }

        /// <summary>
        /// Safe to call more than once; after the first call, the camera has its constructor-time
        /// settings and target texture back.
        /// </summary>
        public void Dispose()
        {
            if (disposed)
            {
                return;
            }
            ClearObject();
            ReleaseTarget();
            if (camera != null)
            {
                camera.transform.SetPositionAndRotation(position, rotation);
                camera.orthographicSize = size;
                camera.targetTexture = previousTarget;
                camera.rect = viewport;
                camera.backgroundColor = background;
                camera.clearFlags = flags;
            }
            disposed = true;
        }
    }
}
