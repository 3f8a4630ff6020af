// Stand-in for the Unity engine: UnityEngine.Object (identity, Unity's destroyed-equals-null rule, Destroy,
// Instantiate, Find*ObjectsByType), ScriptableObject, TextAsset and the script attributes the game uses.
// Written for this project from Unity's documented behaviour; it is not Unity's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public enum FindObjectsSortMode { None = 0, InstanceID = 1 }

    public enum FindObjectsInactive { Exclude = 0, Include = 1 }

    public class Object
    {
        private static int s_NextInstanceId;

        internal int m_InstanceID;
        internal bool m_Destroyed;
        internal bool m_DestroyPending;
        private string m_Name = string.Empty;

        public Object()
        {
            AssignInstanceId();
        }

        internal void AssignInstanceId()
        {
            m_InstanceID = ++s_NextInstanceId;
        }

        public string name
        {
            get => GetNameInternal();
            set => SetNameInternal(value);
        }

        internal virtual string GetNameInternal() => m_Name;
        internal virtual void SetNameInternal(string value) => m_Name = value ?? string.Empty;

        public HideFlags hideFlags { get; set; }

        internal static bool IsNativeNull(Object o) => (object)o == null || o.m_Destroyed;

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = IsNativeNull(x), yNull = IsNativeNull(y);
            if (xNull || yNull) return xNull && yNull;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public static implicit operator bool(Object exists) => !IsNativeNull(exists);

        public override bool Equals(object other)
        {
            if (other is Object o) return this == o;
            return other == null && m_Destroyed;
        }

        public override int GetHashCode() => m_InstanceID;

        public override string ToString() => m_Destroyed ? "null" : name + " (" + GetType().FullName + ")";

        // ---- destruction -------------------------------------------------------------------------------------

        /// <summary>Destroys the object at the end of the current frame (Unity's deferred Destroy).</summary>
        public static void Destroy(Object obj)
        {
            if (IsNativeNull(obj)) return;
            if (obj is Transform)
            {
                Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.", obj);
                return;
            }
            if (obj.m_DestroyPending) return;
            obj.m_DestroyPending = true;
            Lifecycle.QueueDestroy(obj);
        }

        /// <summary>Destroys the object at once.</summary>
        public static void DestroyImmediate(Object obj)
        {
            if (IsNativeNull(obj)) return;
            if (obj is Transform)
            {
                Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.", obj);
                return;
            }
            obj.DestroyNow();
        }

        internal virtual void DestroyNow()
        {
            MarkDestroyed();
        }

        internal void MarkDestroyed()
        {
            m_Destroyed = true;
            m_DestroyPending = false;
        }

        /// <summary>Keeps a root GameObject (or the root owning a component) alive across Single scene loads.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
            if (IsNativeNull(target)) return;
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            if (go.transform.parent != null)
            {
                Debug.LogWarning("DontDestroyOnLoad only works for root GameObjects or components on root GameObjects.", go);
                return;
            }
            go.m_Scene = SceneManagement.SceneManager.DontDestroyOnLoadHandle;
        }

        // ---- find ------------------------------------------------------------------------------------------

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
            => FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            var found = new List<T>();
            Collect(typeof(T), findObjectsInactive == FindObjectsInactive.Include, found);
            if (sortMode == FindObjectsSortMode.InstanceID) found.Sort((a, b) => a.m_InstanceID.CompareTo(b.m_InstanceID));
            return found.ToArray();
        }

        public static T FindFirstObjectByType<T>() where T : Object
        {
            var found = new List<T>();
            Collect(typeof(T), false, found);
            T best = null;
            foreach (T candidate in found)
                if (best == null || candidate.m_InstanceID < best.m_InstanceID) best = candidate;
            return best;
        }

        private static void Collect<T>(Type type, bool includeInactive, List<T> found) where T : Object
        {
            foreach (GameObject root in SceneManagement.SceneManager.AllLoadedRootObjects())
                CollectIn(root, type, includeInactive, found);
            if (!typeof(GameObject).IsAssignableFrom(type) && !typeof(Component).IsAssignableFrom(type))
            {
                foreach (Object asset in ScriptableObject.LiveInstances())
                    if (type.IsInstanceOfType(asset)) found.Add((T)asset);
            }
        }

        private static void CollectIn<T>(GameObject go, Type type, bool includeInactive, List<T> found) where T : Object
        {
            if (go.m_Destroyed) return;
            if (!includeInactive && !go.activeInHierarchy) return;
            if (type.IsInstanceOfType(go)) found.Add((T)(Object)go);
            else
                foreach (Component c in go.m_Components)
                    if (!c.m_Destroyed && type.IsInstanceOfType(c)) found.Add((T)(Object)c);
            foreach (Transform child in go.transform.m_Children.ToArray())
                CollectIn(child.gameObject, type, includeInactive, found);
        }

        // ---- instantiate -----------------------------------------------------------------------------------

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            if (IsNativeNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject sourceGo = original as GameObject ?? (original as Component)?.gameObject;
            if (sourceGo == null)
            {
                Object copy = original.CloneAsset();
                copy.name = original.name + "(Clone)";
                return (T)copy;
            }
            var map = new Dictionary<Object, Object>();
            GameObject clone = CloneHierarchy(sourceGo, map);
            clone.name = sourceGo.name + "(Clone)";
            foreach (Object made in new List<Object>(map.Values)) RemapReferences(made, map);
            clone.transform.SetParentInternal(parent, worldPositionStays, false);
            if (parent == null) clone.m_Scene = SceneManagement.SceneManager.CurrentTargetSceneHandle;
            Lifecycle.RefreshHierarchy(clone);
            return (T)map[original];
        }

        internal virtual Object CloneAsset()
        {
            Object copy = (Object)MemberwiseClone();
            copy.m_Destroyed = false;
            copy.m_DestroyPending = false;
            copy.AssignInstanceId();
            if (copy is ScriptableObject so) ScriptableObject.Track(so);
            return copy;
        }

        private static GameObject CloneHierarchy(GameObject source, Dictionary<Object, Object> map)
        {
            var go = new GameObject(source.name, detached: true);
            map[source] = go;
            go.m_ActiveSelf = source.m_ActiveSelf;
            go.layer = source.layer;
            go.ReplaceTransform(source.transform is RectTransform ? new RectTransform() : new Transform());
            source.transform.CopyLocalTo(go.transform);
            map[source.transform] = go.transform;
            foreach (Component c in source.m_Components)
            {
                if (c is Transform || c.m_Destroyed) continue;
                Component copy = c.CloneComponent(go);
                map[c] = copy;
            }
            foreach (Transform child in source.transform.m_Children)
            {
                if (child.gameObject.m_Destroyed) continue;
                GameObject childCopy = CloneHierarchy(child.gameObject, map);
                childCopy.transform.SetParentInternal(go.transform, false, false);
            }
            return go;
        }

        /// <summary>
        /// Every instance field that the game's own classes declare is remapped here, private or
        /// not. References into the copied hierarchy are swapped for their copies, and array and
        /// List&lt;&gt; fields are replaced by new collections. Unity's Instantiate remaps only
        /// serialized fields.
        /// </summary>
        private static void RemapReferences(Object target, Dictionary<Object, Object> map)
        {
            if (target is GameObject || target is Transform) return;
            for (Type t = target.GetType(); t != null && t.Assembly != typeof(Object).Assembly; t = t.BaseType)
            {
                foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object value = field.GetValue(target);
                    if (value is Object o)
                    {
                        if (map.TryGetValue(o, out Object mapped)) field.SetValue(target, mapped);
                    }
                    else if (value is Array array && typeof(Object).IsAssignableFrom(field.FieldType.GetElementType()))
                    {
                        var copy = (Array)array.Clone();
                        for (int i = 0; i < copy.Length; i++)
                            if (copy.GetValue(i) is Object e && map.TryGetValue(e, out Object m)) copy.SetValue(m, i);
                        field.SetValue(target, copy);
                    }
                    else if (value is IList list && field.FieldType.IsGenericType && field.FieldType.GetGenericTypeDefinition() == typeof(List<>))
                    {
                        var copy = (IList)Activator.CreateInstance(field.FieldType);
                        foreach (object item in list)
                            copy.Add(item is Object e && map.TryGetValue(e, out Object m) ? m : item);
                        field.SetValue(target, copy);
                    }
                }
            }
        }
    }

    /// <summary>Data asset base class.</summary>
    public class ScriptableObject : Object
    {
        private static readonly List<WeakReference<ScriptableObject>> s_Live = new List<WeakReference<ScriptableObject>>();

        /// <summary>
        /// Creating a ScriptableObject with new only registers it here, with no warning. Unity logs
        /// a warning that ScriptableObjects must be made with CreateInstance rather than new.
        /// </summary>
        public ScriptableObject()
        {
            Track(this);
        }

        internal static void Track(ScriptableObject so) => s_Live.Add(new WeakReference<ScriptableObject>(so));

        internal static IEnumerable<ScriptableObject> LiveInstances()
        {
            s_Live.RemoveAll(w => !w.TryGetTarget(out ScriptableObject so) || so.m_Destroyed);
            foreach (WeakReference<ScriptableObject> weak in s_Live.ToArray())
                if (weak.TryGetTarget(out ScriptableObject so)) yield return so;
        }

        /// <summary>Creates an instance of a ScriptableObject type (as an asset loader or the player builds assets).</summary>
        public static ScriptableObject CreateInstance(Type type)
        {
            if (type == null || !typeof(ScriptableObject).IsAssignableFrom(type) || type.IsAbstract) return null;
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            so.name = string.Empty;
            Lifecycle.InvokeMessage(so, "Awake");
            Lifecycle.InvokeMessage(so, "OnEnable");
            return so;
        }

        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        internal override void DestroyNow()
        {
            if (m_Destroyed) return;
            Lifecycle.InvokeMessage(this, "OnDisable");
            Lifecycle.InvokeMessage(this, "OnDestroy");
            MarkDestroyed();
        }
    }

    /// <summary>A text or binary asset (what a Resources loader returns for .json/.txt/.bytes files).</summary>
    public class TextAsset : Object
    {
        private readonly byte[] m_Bytes;

        public TextAsset() : this(string.Empty) { }

        public TextAsset(string text)
        {
            this.text = text ?? string.Empty;
            m_Bytes = System.Text.Encoding.UTF8.GetBytes(this.text);
        }

        public string text { get; }
        public byte[] bytes => (byte[])m_Bytes.Clone();
        public override string ToString() => text;
    }

    // ---- script attributes --------------------------------------------------------------------------------

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class RequireComponent : Attribute
    {
        internal readonly Type[] m_Types;
        /// <summary>
        /// Only the one-type constructor exists here. Unity's RequireComponent also has
        /// constructors that take two or three types.
        /// </summary>
        public RequireComponent(Type requiredComponent) { m_Types = new[] { requiredComponent }; }
    }

    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class DisallowMultipleComponent : Attribute { }

    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class ExecuteAlways : Attribute { }

    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class CreateAssetMenuAttribute : Attribute
    {
        /// <summary>
        /// Only menuName is offered here. Unity's CreateAssetMenu also has fileName and order.
        /// </summary>
        public string menuName { get; set; }
    }

    public abstract class PropertyAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Field, Inherited = true)]
    public sealed class MinAttribute : PropertyAttribute
    {
        public readonly float min;
        public MinAttribute(float min) { this.min = min; }
    }

    [AttributeUsage(AttributeTargets.Field, Inherited = true)]
    public sealed class TextAreaAttribute : PropertyAttribute
    {
        /// <summary>
        /// Only the parameterless form exists here. Unity's TextArea also accepts minimum and
        /// maximum line counts and exposes them as minLines and maxLines.
        /// </summary>
        public TextAreaAttribute() { }
    }

    public enum RuntimeInitializeLoadType { AfterSceneLoad = 0, BeforeSceneLoad = 1, AfterAssembliesLoaded = 2, BeforeSplashScreen = 3, SubsystemRegistration = 4 }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeOnLoadMethodAttribute() { loadType = RuntimeInitializeLoadType.AfterSceneLoad; }
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { this.loadType = loadType; }
        public RuntimeInitializeLoadType loadType { get; }
    }
}
