/*
 * Checks that a unit prefab is a static 3D body built from triangle meshes with URP materials,
 * then renders one instance of it into an owned RenderTexture through a shared camera.
 * UnitShowcaseSource runs its checks when it is built and again when a host shows it.
 * UnitShowcaseCameraOwner gives out one lease on its camera at a time. It snapshots the camera's
 * settings when nobody holds the camera and restores them when a lease ends or is replaced.
 * UnitShowcaseHost takes a lease with its own Dispose as the revocation callback, then
 * instantiates and frames the model. Show must run before Fit, Orbit or zoom take effect.
 */
using System;
using System.Linq;
using UnityEngine;

namespace IxlaLix.Tactics.UI.Presentation
{
    /// <summary>Verified render bundle for a single unit showcase.</summary>
    public sealed class UnitShowcaseSource
    {
        /// <summary>
        /// Validate runs inside the constructor, so an inconsistent bundle throws and no instance
        /// is ever returned.
        /// </summary>
        public UnitShowcaseSource(string definitionId, GameObject prefab, Renderer body, Mesh bodyMesh,
                                  float verifiedBodyVolume)
        {
            DefinitionId = definitionId; Prefab = prefab; Body = body; BodyMesh = bodyMesh;
            VerifiedBodyVolume = verifiedBodyVolume; Validate();
        }
        public string DefinitionId { get; }
        public GameObject Prefab { get; }
        public Renderer Body { get; }
        public Mesh BodyMesh { get; }
        public float VerifiedBodyVolume { get; }

        public void Validate()
        {
            // An identity containing any whitespace, such as "knight 2", is rejected. IsChildOf is
            // also true for the prefab root itself, so a body on the root passes. The volume is
            // only required to be finite and positive.
            if (string.IsNullOrWhiteSpace(DefinitionId) || DefinitionId.Any(char.IsWhiteSpace) ||
                Prefab == null || Body == null || BodyMesh == null ||
                !Body.transform.IsChildOf(Prefab.transform) || !Finite(VerifiedBodyVolume) || VerifiedBodyVolume <= 0f)
                throw new InvalidOperationException("Showcase requires an exact identity and an Editor-proven primary 3D body.");
            // Takes the mesh the body actually draws: a skinned renderer's sharedMesh, otherwise
            // the MeshFilter on the same object. Any other renderer gives null, which fails the
            // next comparison.
            Mesh rendered = Body is SkinnedMeshRenderer skinned ? skinned.sharedMesh :
                Body.GetComponent<MeshFilter>()?.sharedMesh;
            // This is a reference comparison with BodyMesh. Requiring at least four vertices
            // rejects a lone triangle.
            if (rendered != BodyMesh || rendered.vertexCount < 4 || rendered.subMeshCount == 0)
                throw new InvalidOperationException("Showcase body mesh disagrees with its authored binding: " + DefinitionId);
            // Index counts are added in a long inside checked arithmetic, so an overflow throws
            // instead of wrapping around.
            long indices = 0; foreach (int submesh in Enumerable.Range(0, rendered.subMeshCount))
            {
                if (rendered.GetTopology(submesh) != MeshTopology.Triangles)
                    throw new InvalidOperationException("Showcase primary body is not triangular: " + DefinitionId);
                indices = checked(indices + rendered.GetIndexCount(submesh));
            }
            // Twelve indices is four triangles, the fewest that can enclose a solid.
            if (indices < 12)
                throw new InvalidOperationException("Showcase primary body has insufficient surface geometry: " + DefinitionId);
            // These are mesh-local bounds. A flat plane has zero size on one axis and is rejected
            // here.
            Vector3 bounds = rendered.bounds.size;
            if (!Finite(bounds.x) || !Finite(bounds.y) || !Finite(bounds.z) || bounds.x <= 0 || bounds.y <= 0 || bounds.z <= 0)
                throw new InvalidOperationException("Showcase body has no three-dimensional bounds: " + DefinitionId);
            bool visibleBody = Body.enabled && Body.gameObject.activeSelf;
            // Walks from the body up to and including the prefab root, checking only activeSelf on
            // each node. Ancestors above the prefab root are never examined.
            for (Transform node = Body.transform; node != null; node = node.parent)
            {
                visibleBody &= node.gameObject.activeSelf; if (node == Prefab.transform) break;
            }
            if (!visibleBody) throw new InvalidOperationException("Showcase primary body is not visible: " + DefinitionId);
            // Inactive children are included. Any component other than these five types rejects
            // the prefab, and so does a null entry, which is a component that failed to load.
            foreach (Component component in Prefab.GetComponentsInChildren<Component>(true))
            {
                if (component == null || !(component is Transform || component is MeshFilter ||
                    component is MeshRenderer || component is SkinnedMeshRenderer || component is LODGroup))
                    throw new InvalidOperationException("Static showcase contains an unsupported component: " + DefinitionId);
                if (component is MeshFilter filter && filter.sharedMesh == null)
                    throw new InvalidOperationException("Static showcase has a missing mesh: " + DefinitionId);
                if (!(component is Renderer renderer)) continue;
                if (renderer is MeshRenderer && renderer.GetComponent<MeshFilter>() == null)
                    throw new InvalidOperationException("Static showcase renderer has no mesh: " + DefinitionId);
                // Every bone, and the root bone when one is set, must lie inside the prefab's own
                // hierarchy.
                if (renderer is SkinnedMeshRenderer skin &&
                    (skin.sharedMesh == null || (skin.rootBone != null && !skin.rootBone.IsChildOf(Prefab.transform)) ||
                     skin.bones.Any(b => b == null || !b.IsChildOf(Prefab.transform))))
                    throw new InvalidOperationException("Static showcase has an invalid skin: " + DefinitionId);
                // Each renderer needs at least one material, and every material needs a supported
                // shader whose name starts with the URP prefix. The prefix is compared ordinally.
                if (renderer.sharedMaterials.Length == 0 || renderer.sharedMaterials.Any(m =>
                    m == null || m.shader == null || !m.shader.isSupported ||
                    !m.shader.name.StartsWith("Universal Render Pipeline/", StringComparison.Ordinal)))
                    throw new InvalidOperationException("Static showcase requires supported URP materials: " + DefinitionId);
            }
        }

        private static bool Finite(float n) => !float.IsNaN(n) && !float.IsInfinity(n);
    }

    /// <summary>Single exclusive owner of a reusable preview camera.</summary>
    public sealed class UnitShowcaseCameraOwner : IDisposable
    {
        /// <summary>
        /// The original snapshot is retaken only when no lease is outstanding, so replacing one
        /// lease with another keeps the state captured before the first.
        /// </summary>
        private readonly Camera camera; private CameraState original;
        private readonly bool restoreAutomaticAspect;
        private Lease current; private bool disposed;

        public UnitShowcaseCameraOwner(Camera camera, bool restoreAutomaticAspect = false)
        {
            if (camera == null) throw new ArgumentNullException(nameof(camera));
            this.camera = camera; this.restoreAutomaticAspect = restoreAutomaticAspect;
        }
        public Camera Camera => camera;
        public bool IsLeased => current != null && current.IsCurrent;

        public Lease Acquire(Action revoked)
        {
            if (disposed || camera == null) throw new ObjectDisposedException(nameof(UnitShowcaseCameraOwner));
            // Capturing only when the camera is free stops a predecessor's framing from becoming
            // the state that is restored later.
            if (current == null) original = new CameraState(camera);
            // The new lease becomes current before the old one is revoked. A callback that
            // re-enters the owner therefore sees the newcomer, and the revoked lease has already
            // detached its owner, so its own Dispose does nothing.
            Lease predecessor = current; var lease = new Lease(this, revoked); current = lease;
            try { predecessor?.Revoke(); }
            catch
            {
                // If the predecessor's callback throws while the new lease is still current, the
                // new lease is revoked as well, the camera is restored, and the exception
                // propagates.
                if (ReferenceEquals(current, lease)) { try { lease.Revoke(); } finally { if (ReferenceEquals(current, lease)) { current = null; if (camera != null) original.Restore(camera, restoreAutomaticAspect); } } }
                throw;
            }
            // After a clean handover the camera returns to the snapshot, so each holder starts
            // from the same state. This is skipped when a callback re-entered and replaced the
            // lease.
            if (ReferenceEquals(current, lease) && camera != null) original.Restore(camera, restoreAutomaticAspect);
            return lease;
        }

        private void Release(Lease lease)
        {
            // A stale or replaced lease cannot release or restore the camera.
            if (!ReferenceEquals(current, lease)) return;
            current = null; if (camera != null) original.Restore(camera, restoreAutomaticAspect);
        }

        public void Dispose()
        {
            // The current lease is cleared before it is revoked, so callbacks observe an owner
            // with no lease. The restore in finally runs even if a callback throws.
            if (disposed) return; disposed = true; var lease = current; current = null;
            try { if (lease == null) return; lease.Revoke(); }
            finally { if (lease != null && camera != null) original.Restore(camera, restoreAutomaticAspect); }
        }

        /// <summary>
        /// Revoke runs the callback at most once and detaches the lease. Dispose detaches without
        /// the callback and releases the camera only if this lease is still current. Both are
        /// idempotent.
        /// </summary>
        public sealed class Lease : IDisposable
        {
            private UnitShowcaseCameraOwner owner; private Action revoked;
            internal Lease(UnitShowcaseCameraOwner owner, Action revoked) { this.owner = owner; this.revoked = revoked; }
            public bool IsCurrent => owner != null && !owner.disposed && owner.camera != null && ReferenceEquals(owner.current, this);
            internal void Revoke() { var callback = revoked; revoked = null; owner = null; callback?.Invoke(); }
            public void Dispose() { var current = owner; owner = null; revoked = null; current?.Release(this); }
        }

        private readonly struct CameraState
        {
            private readonly Vector3 position; private readonly Quaternion rotation; private readonly float size, aspect, near, far;
            private readonly bool orthographic; private readonly Rect rect; private readonly RenderTexture target;
            private readonly Color background; private readonly CameraClearFlags flags; private readonly int mask;
            public CameraState(Camera c)
            {
                position = c.transform.position; rotation = c.transform.rotation; size = c.orthographicSize; aspect = c.aspect;
                near = c.nearClipPlane; far = c.farClipPlane; orthographic = c.orthographic; rect = c.rect; target = c.targetTexture;
                background = c.backgroundColor; flags = c.clearFlags; mask = c.cullingMask;
            }
            public void Restore(Camera c, bool restoreAutomaticAspect)
            {
                // Target and viewport are restored first, so the aspect set or reset afterwards
                // applies to them. With restoreAutomaticAspect, the aspect returns to automatic
                // instead of being pinned to the captured number.
                c.targetTexture = target; c.rect = rect;
                if (restoreAutomaticAspect) c.ResetAspect();
                else c.aspect = aspect;
                c.orthographic = orthographic;
                c.orthographicSize = size; c.nearClipPlane = near; c.farClipPlane = far; c.backgroundColor = background;
                c.clearFlags = flags; c.cullingMask = mask; c.transform.SetPositionAndRotation(position, rotation);
            }
        }
    }

    /// <summary>Disposable one-identity render scene, always booked in its owner's care.</summary>
    public sealed class UnitShowcaseHost : IDisposable
    {
        private readonly UnitShowcaseCameraOwner cameraOwner; private readonly Transform parent;
        private UnitShowcaseCameraOwner.Lease lease;
        private GameObject pivot, model, lightObject; private RenderTexture target;
        private Bounds envelope; private bool disposed;
        /// <summary>
        /// These defaults match the values ResetView assigns.
        /// </summary>
        private float yaw, pitch = 12f, zoom = 1f; private int width, height;

        public UnitShowcaseHost(UnitShowcaseCameraOwner cameraOwner, Transform parent)
        {
            this.cameraOwner = cameraOwner ?? throw new ArgumentNullException(nameof(cameraOwner));
            if (parent == null) throw new ArgumentNullException(nameof(parent));
            this.parent = parent;
        }
        public event Action TextureChanged, Released;
        public Texture Texture => target;
        public GameObject Model => model;
        /// <summary>
        /// The host stops being current once it is disposed, once its lease is revoked or replaced,
        /// or once its parent is destroyed or inactive in the hierarchy.
        /// </summary>
        public bool IsCurrent => !disposed && lease != null && lease.IsCurrent && parent != null &&
            parent.gameObject.activeInHierarchy && model != null;
        public float OrbitYaw => yaw; public float OrbitPitch => pitch; public float Zoom => zoom;

        public void Show(UnitShowcaseSource source, int pixelWidth, int pixelHeight)
        {
            if (disposed) throw new ObjectDisposedException(nameof(UnitShowcaseHost));
            if (source == null) throw new ArgumentNullException(nameof(source));
            // The source is validated again because its scene objects may have changed since it
            // was constructed.
            source.Validate(); if (parent == null) throw new InvalidOperationException("Showcase owner was lost.");
            if (model != null) throw new InvalidOperationException("Dispose the previous showcase before changing identity.");
            // Passing Dispose as the revocation callback means another Acquire on the same owner
            // tears this host down.
            lease = cameraOwner.Acquire(Dispose); if (!lease.IsCurrent) { Dispose(); throw new InvalidOperationException("Showcase camera was acquired by another owner."); }
            try
            {
                pivot = new GameObject("Owned Units Showcase Pivot"); pivot.transform.SetParent(parent, false);
                // The world position is set after parenting, so it holds regardless of the
                // parent's transform.
                pivot.transform.position = new Vector3(0f, 10000f, 0f);
                model = UnityEngine.Object.Instantiate(source.Prefab, pivot.transform, false); model.name = "Owned Units Showcase Model " + source.DefinitionId;
                // Every instantiated object, inactive ones included, goes on layer 31.
                // int.MinValue is a mask with only bit 31 set, so the camera and the light see
                // only this model.
                foreach (Transform item in model.GetComponentsInChildren<Transform>(true)) item.gameObject.layer = 31;
                // Only enabled renderers on active objects count. If there are none, indexing the
                // empty array throws, and the catch below disposes the host.
                Renderer[] renderers = model.GetComponentsInChildren<Renderer>().Where(r => r.enabled).ToArray();
                envelope = renderers[0].bounds; foreach (Renderer r in renderers.Skip(1)) envelope.Encapsulate(r.bounds);
                if (!PositiveFinite(envelope.size.x) || !PositiveFinite(envelope.size.y) || !PositiveFinite(envelope.size.z))
                    throw new InvalidOperationException("Showcase has an invalid render envelope.");
                lightObject = new GameObject("Owned Units Showcase Key Light"); lightObject.transform.SetParent(pivot.transform, false);
                var light = lightObject.AddComponent<Light>(); light.type = LightType.Directional; light.intensity = 6f;
                light.range = Mathf.Max(8f, envelope.size.magnitude * 4f); light.shadows = LightShadows.None; light.cullingMask = int.MinValue;
                if (!Fit(pixelWidth, pixelHeight)) throw new InvalidOperationException("Showcase has no initial usable viewport.");
            }
            catch { Dispose(); throw; }
        }

        public bool Fit(int pixelWidth, int pixelHeight)
        {
            if (!IsCurrent) { if (!disposed) Dispose(); return false; }
            if (pixelWidth < 1 || pixelHeight < 1) return false;
            // Caps the longest side at 1024 while keeping the ratio. For example, 2048×1000 gives
            // a scale of 0.5 and a 1024×500 texture, while 300×200 keeps a scale of 1.
            float scale = Mathf.Min(1f, 1024f / Mathf.Max(pixelWidth, pixelHeight));
            int nextWidth = Mathf.Max(1, Mathf.CeilToInt(pixelWidth * scale));
            int nextHeight = Mathf.Max(1, Mathf.CeilToInt(pixelHeight * scale));
            if (target == null || nextWidth != width || nextHeight != height)
            {
                var replacement = new RenderTexture(nextWidth, nextHeight, 24) { name = "Owned Units Showcase Texture", antiAliasing = 1 };
                // If the texture cannot be created, the previous texture stays bound and Fit
                // reports failure.
                if (!replacement.Create()) { DestroyOwned(replacement); return false; }
                // The texture is swapped before TextureChanged fires, so listeners read the new
                // one. The old texture is released in finally even if a listener throws.
                RenderTexture predecessor = target; target = replacement; width = nextWidth; height = nextHeight;
                cameraOwner.Camera.targetTexture = target;
                try { TextureChanged?.Invoke(); }
                finally { if (predecessor != null) { predecessor.Release(); DestroyOwned(predecessor); } }
            }
            ApplyFrame(); return true;
        }

        public void Orbit(float horizontal, float vertical)
        {
            if (!IsCurrent || !Finite(horizontal) || !Finite(vertical)) return;
            // Yaw is clamped rather than wrapped, so orbiting stops at ±180 degrees.
            yaw = Mathf.Clamp(yaw + horizontal, -180f, 180f); pitch = Mathf.Clamp(pitch + vertical, -10f, 35f); ApplyFrame();
        }
        public void ChangeZoom(float delta)
        { if (IsCurrent && Finite(delta)) { zoom = Mathf.Clamp(zoom + delta, 0.7f, 1.8f); ApplyFrame(); } }
        public void ResetView()
        { if (IsCurrent) { yaw = 0f; pitch = 12f; zoom = 1f; ApplyFrame(); } }

        private void ApplyFrame()
        {
            if (!IsCurrent || target == null) return;
            Camera camera = cameraOwner.Camera; var rotation = Quaternion.Euler(pitch, 160f + yaw, 0f);
            var right = rotation * Vector3.right; var up = rotation * Vector3.up; float halfWidth = 0f, halfHeight = 0f;
            // Projects all eight corners of the envelope onto the camera's right and up axes to
            // find the box's half-extents on screen.
            for (int x = -1; x <= 1; x += 2) for (int y = -1; y <= 1; y += 2) for (int z = -1; z <= 1; z += 2)
            {
                var corner = Vector3.Scale(envelope.extents, new Vector3(x, y, z));
                halfWidth = Mathf.Max(halfWidth, Mathf.Abs(Vector3.Dot(right, corner))); halfHeight = Mathf.Max(halfHeight, Mathf.Abs(Vector3.Dot(up, corner)));
            }
            float distance = Mathf.Max(5f, envelope.size.magnitude * 2f);
            camera.targetTexture = target; camera.rect = new Rect(0, 0, 1, 1); camera.aspect = (float)width / height;
            // orthographicSize is half the view height. Dividing halfWidth by the aspect converts
            // the width requirement into height, then a 15% margin is added. For example,
            // halfHeight 1, halfWidth 2 and aspect 16/9 give max(1, 1.125) × 1.15 ≈ 1.29.
            camera.orthographic = true; camera.orthographicSize = Mathf.Max(halfHeight, halfWidth / camera.aspect) * 1.15f * zoom;
            camera.nearClipPlane = 0.01f; camera.farClipPlane = distance * 3f; camera.cullingMask = int.MinValue;
            camera.backgroundColor = new Color(0.07f, 0.10f, 0.16f); camera.clearFlags = CameraClearFlags.SolidColor;
            // The camera is placed distance units back from the envelope centre along its viewing
            // direction, looking at that centre.
            camera.transform.SetPositionAndRotation(envelope.center - rotation * Vector3.forward * distance, rotation);
            // The light sits behind the camera and is shifted up and right by the envelope's
            // extents, then aimed at the centre.
            lightObject.transform.position = envelope.center - camera.transform.forward * Mathf.Max(1.75f, envelope.extents.magnitude) +
                camera.transform.up * envelope.extents.y + camera.transform.right * envelope.extents.x;
            lightObject.transform.rotation = Quaternion.LookRotation(envelope.center - lightObject.transform.position, camera.transform.up);
        }

        public void Dispose()
        {
            if (disposed) return; disposed = true;
            // Released is raised first. The finally block clears listeners and frees resources
            // even if a handler throws.
            try { Released?.Invoke(); }
            finally
            {
                TextureChanged = null; Released = null;
                // The pivot is deactivated first because Destroy in play mode takes effect only at
                // the end of the frame.
                if (pivot != null) { pivot.SetActive(false); DestroyOwned(pivot); }
                model = null; pivot = null; lightObject = null;
                // When Dispose runs as the revocation callback, the lease is already detached, so
                // this call does nothing and the owner restores the camera itself.
                try { lease?.Dispose(); }
                finally { lease = null; if (target != null) { if (cameraOwner.Camera != null && cameraOwner.Camera.targetTexture == target) cameraOwner.Camera.targetTexture = null; target.Release(); DestroyOwned(target); target = null; } }
            }
        }

        private static bool Finite(float n) => !float.IsNaN(n) && !float.IsInfinity(n);
        private static bool PositiveFinite(float n) => Finite(n) && n > 0f;
        private static void DestroyOwned(UnityEngine.Object value)
        { if (value != null) { if (Application.isPlaying) UnityEngine.Object.Destroy(value); else UnityEngine.Object.DestroyImmediate(value); } }
    }
}
