// Stand-in for the Unity engine: Transform (hierarchy, sibling order, Find, local/world TRS math),
// RectTransform (anchors, pivot, offsets, rect, world corners; root overlay canvases span the screen)
// and RectTransformUtility. Written for this project from Unity's documented behaviour; not Unity's code.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// World position, rotation and scale are recomputed up the parent chain on every read rather
    /// than cached, and a RectTransform's local position and scale are derived on each read from
    /// its anchors and parent rect, or from the screen for a root overlay canvas.
    /// </summary>
    public enum Space { World = 0, Self = 1 }

    public class Transform : Component, IEnumerable
    {
        internal Transform m_Parent;
        internal readonly List<Transform> m_Children = new List<Transform>();
        internal Vector3 m_LocalPosition = Vector3.zero;
        internal Quaternion m_LocalRotation = Quaternion.identity;
        internal Vector3 m_LocalScale = Vector3.one;

        internal Transform() { }

        internal void CopyLocalTo(Transform other)
        {
            other.m_LocalPosition = m_LocalPosition;
            other.m_LocalRotation = m_LocalRotation;
            other.m_LocalScale = m_LocalScale;
            if (this is RectTransform a && other is RectTransform b) a.CopyRectTo(b);
        }

        // Local position and scale are virtual because a RectTransform derives them from its anchors.
        internal virtual Vector3 GetLocalPosition() => m_LocalPosition;
        internal virtual void SetLocalPosition(Vector3 value) => m_LocalPosition = value;
        internal virtual Vector3 GetLocalScale() => m_LocalScale;

        // ---- hierarchy ------------------------------------------------------------------------------------

        public Transform parent
        {
            get => m_Parent;
            set => SetParent(value, true);
        }

        public Transform root
        {
            get
            {
                Transform t = this;
                while (t.m_Parent != null) t = t.m_Parent;
                return t;
            }
        }

        public int childCount => m_Children.Count;

        public Transform GetChild(int index)
        {
            if (index < 0 || index >= m_Children.Count) throw new UnityException("Transform child out of bounds");
            return m_Children[index];
        }

        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (m_Destroyed || ReferenceEquals(parent, m_Parent)) return;
            if (parent != null && (parent.m_Destroyed || parent.IsChildOf(this)))
            {
                Debug.LogError("Cannot set the parent of '" + name + "' to itself or to one of its children.", this);
                return;
            }
            SetParentInternal(parent, worldPositionStays, true);
        }

        internal void SetParentInternal(Transform newParent, bool worldPositionStays, bool refresh)
        {
            Vector3 worldPosition = Vector3.zero, worldScale = Vector3.one;
            Quaternion worldRotation = Quaternion.identity;
            if (worldPositionStays)
            {
                worldPosition = position;
                worldRotation = rotation;
                worldScale = lossyScale;
            }
            GameObject go = m_GameObject;
            if (m_Parent != null) m_Parent.m_Children.Remove(this);
            else SceneManager.RemoveRoot(go);
            if (newParent == null && m_Parent != null) go.m_Scene = m_Parent.root.m_GameObject.m_Scene;
            m_Parent = newParent;
            if (newParent != null) newParent.m_Children.Add(this);
            else SceneManager.AddRoot(go);
            if (worldPositionStays)
            {
                rotation = worldRotation;
                Vector3 parentScale = newParent != null ? newParent.lossyScale : Vector3.one;
                m_LocalScale = new Vector3(SafeDivide(worldScale.x, parentScale.x), SafeDivide(worldScale.y, parentScale.y), SafeDivide(worldScale.z, parentScale.z));
                position = worldPosition;
            }
            if (refresh) Lifecycle.RefreshHierarchy(go);
        }

        private static float SafeDivide(float a, float b) => b == 0f ? 0f : a / b;

        public bool IsChildOf(Transform parent)
        {
            if (IsNativeNull(parent)) return false;
            for (Transform t = this; t != null; t = t.m_Parent)
                if (ReferenceEquals(t, parent)) return true;
            return false;
        }

        /// <summary>Finds a descendant by name or by a "child/grandchild" path (inactive ones included).</summary>
        public Transform Find(string n)
        {
            if (n == null) throw new ArgumentNullException(nameof(n));
            Transform current = this;
            foreach (string part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                Transform next = null;
                foreach (Transform child in current.m_Children)
                {
                    if (child.name == part) { next = child; break; }
                }
                if (next == null) return null;
                current = next;
            }
            return current;
        }

        private List<Transform> Siblings => m_Parent != null ? m_Parent.m_Children : null;

        public int GetSiblingIndex()
        {
            if (m_Parent != null) return m_Parent.m_Children.IndexOf(this);
            return SceneManager.RootIndex(m_GameObject);
        }

        public void SetSiblingIndex(int index)
        {
            List<Transform> siblings = Siblings;
            if (siblings == null) { SceneManager.MoveRoot(m_GameObject, index); return; }
            siblings.Remove(this);
            siblings.Insert(Math.Max(0, Math.Min(index, siblings.Count)), this);
        }

        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        public void SetAsFirstSibling() => SetSiblingIndex(0);

        public IEnumerator GetEnumerator() => m_Children.ToArray().GetEnumerator();

        // ---- local and world TRS --------------------------------------------------------------------------

        public Vector3 localPosition
        {
            get => GetLocalPosition();
            set => SetLocalPosition(value);
        }

        public Quaternion localRotation
        {
            get => m_LocalRotation;
            set => m_LocalRotation = value.Normalized();
        }

        public Vector3 localScale
        {
            get => GetLocalScale();
            set => m_LocalScale = value;
        }

        public Vector3 position
        {
            get => m_Parent == null ? localPosition : m_Parent.TransformPoint(localPosition);
            set => localPosition = m_Parent == null ? value : m_Parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => m_Parent == null ? m_LocalRotation : (m_Parent.rotation * m_LocalRotation).Normalized();
            set => localRotation = m_Parent == null ? value : Quaternion.Inverse(m_Parent.rotation) * value;
        }

        /// <summary>
        /// This is internal in the stub, whereas Unity exposes lossyScale as a public read-only
        /// property, so code outside this assembly cannot read it here.
        /// </summary>
        internal Vector3 lossyScale
        {
            get
            {
                Vector3 s = localScale;
                return m_Parent == null ? s : Vector3.Scale(m_Parent.lossyScale, s);
            }
        }

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.rotation = rotation;
            this.position = position;
        }

        public void Rotate(Vector3 axis, float angle, Space relativeTo = Space.Self)
        {
            if (relativeTo == Space.Self) localRotation = m_LocalRotation * Quaternion.AngleAxis(angle, axis);
            else rotation = Quaternion.AngleAxis(angle, axis) * rotation;
        }

        public Vector3 TransformPoint(Vector3 position)
        {
            Vector3 p = localPosition + m_LocalRotation * Vector3.Scale(localScale, position);
            return m_Parent == null ? p : m_Parent.TransformPoint(p);
        }

        public Vector3 InverseTransformPoint(Vector3 position)
        {
            Vector3 p = m_Parent == null ? position : m_Parent.InverseTransformPoint(position);
            Vector3 s = localScale;
            Vector3 q = Quaternion.Inverse(m_LocalRotation) * (p - localPosition);
            return new Vector3(SafeDivide(q.x, s.x), SafeDivide(q.y, s.y), SafeDivide(q.z, s.z));
        }

        public Vector3 TransformVector(Vector3 vector)
        {
            Vector3 v = m_LocalRotation * Vector3.Scale(localScale, vector);
            return m_Parent == null ? v : m_Parent.TransformVector(v);
        }

        public Vector3 InverseTransformVector(Vector3 vector)
        {
            Vector3 v = m_Parent == null ? vector : m_Parent.InverseTransformVector(vector);
            Vector3 s = localScale;
            Vector3 q = Quaternion.Inverse(m_LocalRotation) * v;
            return new Vector3(SafeDivide(q.x, s.x), SafeDivide(q.y, s.y), SafeDivide(q.z, s.z));
        }

        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;

        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;
    }

    public sealed class RectTransform : Transform
    {
        internal RectTransform() { }

        private Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f);
        private Vector2 m_AnchorMax = new Vector2(0.5f, 0.5f);
        private Vector2 m_Pivot = new Vector2(0.5f, 0.5f);
        private Vector2 m_AnchoredPosition = Vector2.zero;
        private Vector2 m_SizeDelta = new Vector2(100f, 100f);

        internal void CopyRectTo(RectTransform other)
        {
            other.m_AnchorMin = m_AnchorMin;
            other.m_AnchorMax = m_AnchorMax;
            other.m_Pivot = m_Pivot;
            other.m_AnchoredPosition = m_AnchoredPosition;
            other.m_SizeDelta = m_SizeDelta;
        }

        public Vector2 anchorMin { get => m_AnchorMin; set => m_AnchorMin = value; }
        public Vector2 anchorMax { get => m_AnchorMax; set => m_AnchorMax = value; }
        public Vector2 pivot { get => m_Pivot; set => m_Pivot = value; }
        public Vector2 anchoredPosition { get => m_AnchoredPosition; set => m_AnchoredPosition = value; }
        public Vector2 sizeDelta { get => m_SizeDelta; set => m_SizeDelta = value; }

        public Vector2 offsetMin
        {
            get => m_AnchoredPosition - Vector2.Scale(m_SizeDelta, m_Pivot);
            set
            {
                Vector2 offset = value - offsetMin;
                m_SizeDelta -= offset;
                m_AnchoredPosition += Vector2.Scale(offset, Vector2.one - m_Pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => m_AnchoredPosition + Vector2.Scale(m_SizeDelta, Vector2.one - m_Pivot);
            set
            {
                Vector2 offset = value - offsetMax;
                m_SizeDelta += offset;
                m_AnchoredPosition += Vector2.Scale(offset, m_Pivot);
            }
        }

        /// <summary>The rectangle in local space, from the parent's rect, the anchors and sizeDelta.</summary>
        public Rect rect
        {
            get
            {
                Vector2 size = Size();
                return new Rect(-m_Pivot.x * size.x, -m_Pivot.y * size.y, size.x, size.y);
            }
        }

        private bool IsScreenRootCanvas(out float scale)
        {
            scale = 1f;
            Canvas canvas = m_GameObject != null ? m_GameObject.GetComponent<Canvas>() : null;
            if (canvas == null || !canvas.isRootCanvas || canvas.renderMode == RenderMode.WorldSpace) return false;
            scale = canvas.scaleFactor > 0f ? canvas.scaleFactor : 1f;
            return true;
        }

        private Vector2 Size()
        {
            if (IsScreenRootCanvas(out float scale)) return new Vector2(Screen.width / scale, Screen.height / scale);
            Vector2 parentSize = m_Parent is RectTransform p ? p.rect.size : Vector2.zero;
            return Vector2.Scale(parentSize, m_AnchorMax - m_AnchorMin) + m_SizeDelta;
        }

        private Vector2 AnchorReference()
        {
            if (!(m_Parent is RectTransform p)) return Vector2.zero;
            Rect parentRect = p.rect;
            Vector2 anchor = new Vector2(Mathf.LerpUnclamped(m_AnchorMin.x, m_AnchorMax.x, m_Pivot.x), Mathf.LerpUnclamped(m_AnchorMin.y, m_AnchorMax.y, m_Pivot.y));
            return parentRect.min + Vector2.Scale(parentRect.size, anchor);
        }

        internal override Vector3 GetLocalPosition()
        {
            if (IsScreenRootCanvas(out _)) return new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f);
            Vector2 p = AnchorReference() + m_AnchoredPosition;
            return new Vector3(p.x, p.y, m_LocalPosition.z);
        }

        internal override void SetLocalPosition(Vector3 value)
        {
            if (IsScreenRootCanvas(out _)) return;
            m_AnchoredPosition = new Vector2(value.x, value.y) - AnchorReference();
            m_LocalPosition.z = value.z;
        }

        internal override Vector3 GetLocalScale()
        {
            if (IsScreenRootCanvas(out float scale)) return new Vector3(scale, scale, scale);
            return m_LocalScale;
        }

        /// <summary>
        /// This is private in the stub, whereas Unity's RectTransform offers GetLocalCorners
        /// publicly.
        /// </summary>
        private void GetLocalCorners(Vector3[] fourCornersArray)
        {
            Rect r = rect;
            fourCornersArray[0] = new Vector3(r.xMin, r.yMin, 0f);
            fourCornersArray[1] = new Vector3(r.xMin, r.yMax, 0f);
            fourCornersArray[2] = new Vector3(r.xMax, r.yMax, 0f);
            fourCornersArray[3] = new Vector3(r.xMax, r.yMin, 0f);
        }

        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            if (fourCornersArray == null || fourCornersArray.Length < 4)
            {
                Debug.LogError("Calling GetWorldCorners with an array that is null or has less than 4 elements.");
                return;
            }
            GetLocalCorners(fourCornersArray);
            for (int i = 0; i < 4; i++) fourCornersArray[i] = TransformPoint(fourCornersArray[i]);
        }

    }

    public static class RectTransformUtility
    {
        /// <summary>World to screen; with no camera the world point already is the overlay screen point.</summary>
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
        {
            if (cam == null) return new Vector2(worldPoint.x, worldPoint.y);
            Vector3 screen = cam.WorldToScreenPoint(worldPoint);
            return new Vector2(screen.x, screen.y);
        }

        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (rect == null) return false;
            Ray ray = cam == null
                ? new Ray(new Vector3(screenPoint.x, screenPoint.y, -100f), Vector3.forward)
                : cam.ScreenPointToRay(screenPoint);
            Vector3 normal = rect.rotation * Vector3.back;
            float denominator = Vector3.Dot(ray.direction, normal);
            if (Mathf.Abs(denominator) < 1e-6f) return false;
            // A rectangle whose plane lies behind the ray's origin gives a negative distance and
            // still yields a point and true here, whereas Unity intersects through Plane.Raycast
            // and returns false in that case.
            float distance = Vector3.Dot(rect.position - ray.origin, normal) / denominator;
            Vector3 local = rect.InverseTransformPoint(ray.GetPoint(distance));
            localPoint = new Vector2(local.x, local.y);
            return true;
        }

    }
}
