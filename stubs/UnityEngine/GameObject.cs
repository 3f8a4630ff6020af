// Stand-in for the Unity engine: GameObject and Component (component lists, AddComponent honouring
// [RequireComponent]/[DisallowMultipleComponent], GetComponent(s) in self/children/parents, SetActive).
// Written for this project from Unity's documented behaviour; it is not Unity's code.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Keeps each GameObject's components in a list with the Transform first, builds and rewires
    /// Transforms through ReplaceTransform, and answers component queries by walking that list and
    /// the Transform parent and child links. Those queries skip destroyed components and, unless
    /// asked otherwise, inactive objects. AddComponent runs the attribute checks and recursively
    /// adds any required components before it creates the new one, then hands it to Lifecycle.
    /// Activation and destruction also go through Lifecycle.
    /// </summary>
    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Plane = 4, Quad = 5 }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        internal Transform m_Transform;
        internal bool m_ActiveSelf = true;
        internal int m_Scene;
        private string m_Name;

        public GameObject(string name) : this(name, true)
        {
            ReplaceTransform(new Transform());
            SceneManager.AddRoot(this);
        }

        public GameObject(string name, params Type[] components) : this(name)
        {
            if (components == null) return;
            foreach (Type type in components) AddComponent(type);
        }

        /// <summary>A GameObject with no Transform and outside every scene yet (Instantiate finishes it).</summary>
        internal GameObject(string name, bool detached)
        {
            m_Name = name ?? string.Empty;
            m_Scene = SceneManager.CurrentTargetSceneHandle;
        }

        internal override string GetNameInternal() => m_Name;
        internal override void SetNameInternal(string value) => m_Name = value ?? string.Empty;

        public Transform transform => m_Transform;

        /// <summary>
        /// Any int is stored here. Unity accepts only layers 0 to 31 and logs an error for any
        /// other value.
        /// </summary>
        public int layer { get; set; }

        public bool activeSelf => m_ActiveSelf;

        public bool activeInHierarchy
        {
            get
            {
                if (m_Destroyed) return false;
                for (Transform t = m_Transform; t != null; t = t.m_Parent)
                    if (!t.m_GameObject.m_ActiveSelf) return false;
                return true;
            }
        }

        public Scene scene
        {
            get
            {
                Transform root = m_Transform;
                while (root.m_Parent != null) root = root.m_Parent;
                return new Scene(root.m_GameObject.m_Scene);
            }
        }

        public void SetActive(bool value)
        {
            // On a destroyed GameObject this returns quietly, just as AddComponent returns null
            // and activeInHierarchy gives false. Unity throws MissingReferenceException when these
            // are used on a destroyed GameObject.
            if (m_Destroyed || m_ActiveSelf == value) return;
            m_ActiveSelf = value;
            Lifecycle.RefreshHierarchy(this);
        }

        internal void ReplaceTransform(Transform replacement)
        {
            Transform old = m_Transform;
            replacement.m_GameObject = this;
            if (old != null)
            {
                replacement.m_Parent = old.m_Parent;
                replacement.m_Children.AddRange(old.m_Children);
                foreach (Transform child in old.m_Children) child.m_Parent = replacement;
                if (old.m_Parent != null) old.m_Parent.m_Children[old.m_Parent.m_Children.IndexOf(old)] = replacement;
                old.CopyLocalTo(replacement);
                m_Components[m_Components.IndexOf(old)] = replacement;
                old.MarkDestroyed();
            }
            else m_Components.Insert(0, replacement);
            m_Transform = replacement;
        }

        // ---- AddComponent ---------------------------------------------------------------------------------

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        internal Component AddComponent(Type componentType)
        {
            if (m_Destroyed) return null;
            if (componentType == null || !typeof(Component).IsAssignableFrom(componentType))
            {
                Debug.LogError("AddComponent asking for invalid type", this);
                return null;
            }
            if (componentType.IsAbstract || componentType.IsInterface)
            {
                Debug.LogError("Cannot add component of type '" + componentType.Name + "': it is abstract.", this);
                return null;
            }
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType == typeof(RectTransform) && !(m_Transform is RectTransform))
                    ReplaceTransform(new RectTransform());
                return m_Transform;
            }
            for (Type t = componentType; t != null && t != typeof(Component); t = t.BaseType)
            {
                if (t.IsDefined(typeof(DisallowMultipleComponent), false) && GetComponent(t) != null)
                {
                    Debug.LogError("Can't add component '" + componentType.Name + "' to " + name + " because such a component is already added to the game object!", this);
                    return null;
                }
            }
            foreach (RequireComponent require in componentType.GetCustomAttributes<RequireComponent>(true))
            {
                foreach (Type required in require.m_Types)
                {
                    if (required == null || required.IsAbstract) continue;
                    if (GetComponent(required) == null) AddComponent(required);
                }
            }
            var component = (Component)Activator.CreateInstance(componentType, true);
            component.m_GameObject = this;
            m_Components.Add(component);
            component.OnAttached();
            Lifecycle.Refresh(component);
            return component;
        }

        // ---- GetComponent(s) ------------------------------------------------------------------------------

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        internal Component GetComponent(Type type)
        {
            foreach (Component c in m_Components)
                if (!c.m_Destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (Component c in m_Components)
                if (!c.m_Destroyed && c is T t) list.Add(t);
            return list.ToArray();
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);

        private Component GetComponentInChildren(Type type, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return null;
            Component own = GetComponent(type);
            if (own != null) return own;
            foreach (Transform child in m_Transform.m_Children)
            {
                Component found = child.m_GameObject.GetComponentInChildren(type, includeInactive);
                if (found != null) return found;
            }
            return null;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            CollectInChildren(this, includeInactive, list);
            return list.ToArray();
        }

        private static void CollectInChildren<T>(GameObject go, bool includeInactive, List<T> results)
        {
            if (go.m_Destroyed || !includeInactive && !go.activeInHierarchy) return;
            foreach (Component c in go.m_Components)
                if (!c.m_Destroyed && c is T t) results.Add(t);
            foreach (Transform child in go.m_Transform.m_Children)
                CollectInChildren(child.m_GameObject, includeInactive, results);
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = m_Transform; t != null; t = t.m_Parent)
            {
                GameObject go = t.m_GameObject;
                if (!includeInactive && !go.activeInHierarchy) continue;
                Component found = go.GetComponent(typeof(T));
                if (found != null) return (T)(object)found;
            }
            return default;
        }

        public T[] GetComponentsInParent<T>(bool includeInactive)
        {
            var list = new List<T>();
            for (Transform t = m_Transform; t != null; t = t.m_Parent)
            {
                GameObject go = t.m_GameObject;
                if (!includeInactive && !go.activeInHierarchy) continue;
                foreach (Component c in go.m_Components)
                    if (!c.m_Destroyed && c is T found) list.Add(found);
            }
            return list.ToArray();
        }

        // ---- primitives -----------------------------------------------------------------------------------

        /// <summary>Creates a primitive with a MeshFilter (unit mesh with bounds), a MeshRenderer and the matching collider.</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            MeshFilter filter = go.AddComponent<MeshFilter>();
            filter.sharedMesh = Mesh.Primitive(type);
            MeshRenderer renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = Material.DefaultMaterial;
            switch (type)
            {
                case PrimitiveType.Cube:
                    go.AddComponent<BoxCollider>();
                    break;
                case PrimitiveType.Sphere:
                    go.AddComponent<SphereCollider>();
                    break;
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder:
                    go.AddComponent<CapsuleCollider>();
                    break;
                default:
                    go.AddComponent<MeshCollider>().sharedMesh = filter.sharedMesh;
                    break;
            }
            return go;
        }

        // ---- destruction ----------------------------------------------------------------------------------

        internal override void DestroyNow()
        {
            if (m_Destroyed) return;
            Lifecycle.DestroyGameObject(this);
        }
    }

    public class Component : Object
    {
        internal GameObject m_GameObject;

        public GameObject gameObject => m_GameObject;

        public Transform transform => m_GameObject?.m_Transform;

        internal override string GetNameInternal() => m_GameObject != null ? m_GameObject.name : string.Empty;
        internal override void SetNameInternal(string value) { if (m_GameObject != null) m_GameObject.name = value; }

        /// <summary>Called by the stand-in right after the component joins its GameObject (before Awake).</summary>
        internal virtual void OnAttached() { }

        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => m_GameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => m_GameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_GameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_GameObject.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => m_GameObject.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive) => m_GameObject.GetComponentsInParent<T>(includeInactive);

        internal override void DestroyNow()
        {
            if (m_Destroyed) return;
            Lifecycle.DestroyComponent(this);
        }

        /// <summary>Copy used by Instantiate: a field-for-field copy of this component attached to the clone.</summary>
        internal virtual Component CloneComponent(GameObject target)
        {
            // MemberwiseClone copies every field, serialized or not, and leaves arrays, lists and
            // other referenced objects shared with the original. Unity's Instantiate copies only
            // serialized data and gives the clone its own copies of serialized arrays, lists and
            // classes.
            var copy = (Component)MemberwiseClone();
            copy.m_Destroyed = false;
            copy.m_DestroyPending = false;
            copy.AssignInstanceId();
            copy.m_GameObject = target;
            copy.ResetForClone();
            target.m_Components.Add(copy);
            return copy;
        }

        internal virtual void ResetForClone() { }
    }
}
