// Stand-in for the Unity engine: colliders and ray casts. Collider.Raycast is real for boxes (an oriented,
// scaled box) and spheres; capsules and mesh colliders are tested against their local bounds box.
// Written for this project from Unity's documented behaviour; it is not Unity's code.
using System;

namespace UnityEngine
{
    public struct RaycastHit
    {
        public float distance { get; set; }
        public Collider collider { get; internal set; }
        public Transform transform => collider != null ? collider.transform : null;
    }

    public static class Physics
    {
        /// <summary>Transforms are read live by the stand-in's ray casts, so there is nothing to sync.</summary>
        public static void SyncTransforms() { }

        internal static Bounds TransformBounds(Transform transform, Bounds local)
        {
            Vector3 c = local.center, e = local.extents;
            var world = new Bounds(transform.TransformPoint(c - e), Vector3.zero);
            for (int i = 1; i < 8; i++)
                world.Encapsulate(transform.TransformPoint(c + Vector3.Scale(e, new Vector3((i & 1) != 0 ? 1f : -1f, (i & 2) != 0 ? 1f : -1f, (i & 4) != 0 ? 1f : -1f))));
            return world;
        }

        /// <summary>Ray against a box in the transform's local space (origin inside = no hit, as in Unity).</summary>
        internal static bool RaycastLocalBox(Transform transform, Vector3 center, Vector3 size, Ray ray, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            Vector3 origin = transform.InverseTransformPoint(ray.origin);
            Vector3 direction = transform.InverseTransformVector(ray.direction);
            Vector3 min = center - size * 0.5f, max = center + size * 0.5f;
            float tMin = float.NegativeInfinity, tMax = float.PositiveInfinity;
            int axis = -1;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(direction[i]) < 1e-12f)
                {
                    if (origin[i] < min[i] || origin[i] > max[i]) return false;
                    continue;
                }
                float t1 = (min[i] - origin[i]) / direction[i], t2 = (max[i] - origin[i]) / direction[i];
                float near = Math.Min(t1, t2), far = Math.Max(t1, t2);
                if (near > tMin) { tMin = near; axis = i; }
                if (far < tMax) tMax = far;
                if (tMin > tMax) return false;
            }
            if (axis < 0 || tMin < 0f || tMin > maxDistance) return false;
            hit.distance = tMin;
            return true;
        }
    }

    public abstract class Collider : Component
    {
        public bool enabled { get; set; } = true;

        internal abstract Bounds LocalBounds { get; }

        public Bounds bounds => Physics.TransformBounds(transform, LocalBounds);

        /// <summary>Casts the ray against this collider only (enabled, on an active GameObject).</summary>
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (m_Destroyed || !enabled || !gameObject.activeInHierarchy) return false;
            if (!RaycastShape(ray, maxDistance, out hitInfo)) return false;
            hitInfo.collider = this;
            return true;
        }

        internal virtual bool RaycastShape(Ray ray, float maxDistance, out RaycastHit hit)
            => Physics.RaycastLocalBox(transform, LocalBounds.center, LocalBounds.size, ray, maxDistance, out hit);
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds LocalBounds => new Bounds(center, size);
    }

    public sealed class SphereCollider : Collider
    {
        /// <summary>
        /// Center and radius are internal fields here. Unity exposes them as public properties on
        /// SphereCollider, as it does center, radius, height and direction on CapsuleCollider.
        /// </summary>
        internal Vector3 center = Vector3.zero;
        internal float radius = 0.5f;
        internal override Bounds LocalBounds => new Bounds(center, Vector3.one * (radius * 2f));

        internal override bool RaycastShape(Ray ray, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            Vector3 scale = transform.lossyScale;
            float r = radius * Math.Max(Math.Abs(scale.x), Math.Max(Math.Abs(scale.y), Math.Abs(scale.z)));
            Vector3 c = transform.TransformPoint(center);
            Vector3 oc = ray.origin - c;
            float b = Vector3.Dot(oc, ray.direction), q = oc.sqrMagnitude - r * r;
            if (q <= 0f) return false;
            float disc = b * b - q;
            if (disc < 0f) return false;
            float t = -b - (float)Math.Sqrt(disc);
            if (t < 0f || t > maxDistance) return false;
            hit.distance = t;
            return true;
        }
    }

    public sealed class CapsuleCollider : Collider
    {
        internal Vector3 center = Vector3.zero;
        internal float radius = 0.5f;
        internal float height = 2f;
        internal int direction = 1;

        internal override Bounds LocalBounds
        {
            get
            {
                Vector3 size = Vector3.one * (radius * 2f);
                size[direction] = Math.Max(height, radius * 2f);
                return new Bounds(center, size);
            }
        }
    }

    public sealed class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        internal override Bounds LocalBounds => sharedMesh != null ? sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
    }
}
