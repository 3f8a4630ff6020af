// Stand-in for the Unity engine: Behaviour, MonoBehaviour and the script lifecycle (Awake/OnEnable at once on
// an active object or deferred until activation, Start before the first Update, Update, LateUpdate,
// OnDisable, OnDestroy, end-of-frame Destroy). Messages are found by name through reflection, as Unity does,
// and an exception in a message is logged, never thrown to the caller. Not Unity's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Behaviour : Component
    {
        internal bool m_Enabled = true;
        internal bool m_Awoken;
        internal bool m_Live;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (!m_Destroyed) Lifecycle.Refresh(this);
            }
        }

        public bool isActiveAndEnabled => !m_Destroyed && m_Enabled && m_Live;

        // Engine-side lifecycle of the stand-in's own behaviours (EventSystem, UI...). Scripts use messages.
        internal virtual void EngineAwake() { }
        internal virtual void EngineOnEnable() { }
        internal virtual void EngineOnDisable() { }
        internal virtual void EngineOnDestroy() { }

        internal override void ResetForClone()
        {
            m_Awoken = false;
            m_Live = false;
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_Started;
        internal bool m_StartQueued;
        internal List<Coroutine> m_Coroutines;

        internal override void OnAttached() => Lifecycle.Register(this);

        internal override void ResetForClone()
        {
            base.ResetForClone();
            m_Started = false;
            m_StartQueued = false;
            m_Coroutines = null;
            Lifecycle.Register(this);
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (m_Destroyed || !gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!", this);
                return null;
            }
            return Coroutine.Start(this, routine);
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine == null) return;
            if (routine.m_Owner == this) routine.Stop();
        }

        internal void StopAllCoroutinesInternal()
        {
            if (m_Coroutines == null) return;
            foreach (Coroutine c in m_Coroutines.ToArray()) c.Stop();
            m_Coroutines.Clear();
        }
    }

    /// <summary>The stand-in's lifecycle bookkeeping (not a Unity API).</summary>
    internal static class Lifecycle
    {
        private static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
        private static readonly List<MonoBehaviour> s_StartQueue = new List<MonoBehaviour>();
        private static readonly List<Object> s_DestroyQueue = new List<Object>();
        private static readonly Dictionary<(Type, string), MethodInfo> s_Messages = new Dictionary<(Type, string), MethodInfo>();
        private static readonly Assembly s_EngineAssembly = typeof(Lifecycle).Assembly;

        /// <summary>While above zero (a scene being built), Awake/OnEnable are held back.</summary>
        internal static int s_SuspendActivation;

        internal static void Register(MonoBehaviour behaviour) => s_Behaviours.Add(behaviour);

        // ---- messages -------------------------------------------------------------------------------------

        internal static MethodInfo FindMessage(Type type, string name)
        {
            if (s_Messages.TryGetValue((type, name), out MethodInfo cached)) return cached;
            MethodInfo found = null;
            for (Type t = type; t != null && t.Assembly != s_EngineAssembly && found == null; t = t.BaseType)
            {
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (m.Name != name || m.IsGenericMethodDefinition) continue;
                    ParameterInfo[] parameters = m.GetParameters();
                    // Only parameterless methods are matched here, plus a single bool parameter
                    // when the name starts with OnApplication, and a parameterless overload wins
                    // over the bool one. Unity also delivers messages that take other arguments,
                    // such as OnTriggerEnter(Collider), so a script method with such a signature
                    // is never found by this lookup.
                    if (parameters.Length == 0 || parameters.Length == 1 && parameters[0].ParameterType == typeof(bool) && name.StartsWith("OnApplication", StringComparison.Ordinal))
                    {
                        found = m;
                        if (parameters.Length == 0) break;
                    }
                }
            }
            s_Messages[(type, name)] = found;
            return found;
        }

        internal static bool HasMessage(Object target, string name) => FindMessage(target.GetType(), name) != null;

        /// <summary>Calls a message by name; exceptions are logged with the object as context.</summary>
        internal static void InvokeMessage(Object target, string name, bool argument = false)
        {
            MethodInfo method = FindMessage(target.GetType(), name);
            if (method == null) return;
            try
            {
                object result = method.Invoke(target, method.GetParameters().Length == 1 ? new object[] { argument } : null);
                // Any message that returns an IEnumerator is started here as a coroutine, Awake
                // and Update included, as long as the behaviour is alive and its GameObject is
                // active. Unity lets only some messages, such as Start, act as coroutines, and
                // does not run Awake or Update as one.
                if (result is IEnumerator routine && target is MonoBehaviour mb && !mb.m_Destroyed && mb.gameObject.activeInHierarchy)
                    Coroutine.Start(mb, routine);
            }
            catch (TargetInvocationException exception)
            {
                Debug.LogException(exception.InnerException ?? exception, target);
            }
            catch (Exception exception)
            {
                Debug.LogException(exception, target);
            }
        }

        internal static void Guard(Action action, Object context)
        {
            try { action(); }
            catch (Exception exception) { Debug.LogException(exception, context); }
        }

        // ---- activation state machine ---------------------------------------------------------------------

        /// <summary>Brings one component in line with its GameObject's state (Awake, OnEnable, OnDisable).</summary>
        internal static void Refresh(Component component)
        {
            if (s_SuspendActivation > 0 || !(component is Behaviour behaviour) || behaviour.m_Destroyed) return;
            GameObject go = behaviour.m_GameObject;
            bool goActive = go.activeInHierarchy;
            if (goActive && !behaviour.m_Awoken)
            {
                behaviour.m_Awoken = true;
                Guard(behaviour.EngineAwake, behaviour);
                InvokeMessage(behaviour, "Awake");
                if (behaviour.m_Destroyed) return;
                goActive = go.activeInHierarchy;
            }
            bool want = goActive && behaviour.m_Enabled && behaviour.m_Awoken && !behaviour.m_Destroyed;
            if (want && !behaviour.m_Live)
            {
                behaviour.m_Live = true;
                Guard(behaviour.EngineOnEnable, behaviour);
                InvokeMessage(behaviour, "OnEnable");
                if (behaviour is MonoBehaviour mb && behaviour.m_Live && !mb.m_Started && !mb.m_StartQueued)
                {
                    mb.m_StartQueued = true;
                    s_StartQueue.Add(mb);
                }
            }
            else if (!want && behaviour.m_Live)
            {
                behaviour.m_Live = false;
                Guard(behaviour.EngineOnDisable, behaviour);
                InvokeMessage(behaviour, "OnDisable");
            }
            if (!goActive && behaviour is MonoBehaviour stopped) stopped.StopAllCoroutinesInternal();
        }

        /// <summary>Refreshes a GameObject and its children, parents first (what SetActive and SetParent do).</summary>
        internal static void RefreshHierarchy(GameObject go)
        {
            if (s_SuspendActivation > 0 || go.m_Destroyed) return;
            foreach (Component component in go.m_Components.ToArray()) Refresh(component);
            foreach (Transform child in go.m_Transform.m_Children.ToArray())
                if (!child.m_Destroyed) RefreshHierarchy(child.m_GameObject);
        }

        // ---- destruction ----------------------------------------------------------------------------------

        internal static void QueueDestroy(Object target) => s_DestroyQueue.Add(target);

        internal static void DestroyComponent(Component component)
        {
            GameObject go = component.m_GameObject;
            if (component is Behaviour behaviour)
            {
                if (behaviour.m_Live)
                {
                    behaviour.m_Live = false;
                    Guard(behaviour.EngineOnDisable, behaviour);
                    InvokeMessage(behaviour, "OnDisable");
                }
                if (behaviour is MonoBehaviour mb) mb.StopAllCoroutinesInternal();
                if (behaviour.m_Awoken)
                {
                    Guard(behaviour.EngineOnDestroy, behaviour);
                    InvokeMessage(behaviour, "OnDestroy");
                }
            }
            go?.m_Components.Remove(component);
            component.MarkDestroyed();
        }

        internal static void DestroyGameObject(GameObject go)
        {
            var all = new List<GameObject>();
            CollectTree(go, all);
            foreach (GameObject g in all) g.m_DestroyPending = true;
            // OnDisable for everything that is live, then OnDestroy for everything that woke up.
            foreach (GameObject g in all)
                foreach (Component c in g.m_Components.ToArray())
                    if (c is Behaviour b && b.m_Live && !b.m_Destroyed)
                    {
                        b.m_Live = false;
                        Guard(b.EngineOnDisable, b);
                        InvokeMessage(b, "OnDisable");
                    }
            foreach (GameObject g in all)
                foreach (Component c in g.m_Components.ToArray())
                {
                    if (c.m_Destroyed) continue;
                    if (c is MonoBehaviour mb) mb.StopAllCoroutinesInternal();
                    if (c is Behaviour b && b.m_Awoken)
                    {
                        Guard(b.EngineOnDestroy, b);
                        InvokeMessage(b, "OnDestroy");
                    }
                }
            Transform t = go.m_Transform;
            if (t.m_Parent != null) t.m_Parent.m_Children.Remove(t);
            else SceneManagement.SceneManager.RemoveRoot(go);
            foreach (GameObject g in all)
            {
                foreach (Component c in g.m_Components) c.MarkDestroyed();
                g.m_Components.Clear();
                g.MarkDestroyed();
            }
        }

        private static void CollectTree(GameObject go, List<GameObject> into)
        {
            into.Add(go);
            foreach (Transform child in go.m_Transform.m_Children) CollectTree(child.m_GameObject, into);
        }

        // ---- frame phases ---------------------------------------------------------------------------------

        internal static void RunStarts()
        {
            for (int pass = 0; pass < 64 && s_StartQueue.Count > 0; pass++)
            {
                MonoBehaviour[] batch = s_StartQueue.ToArray();
                s_StartQueue.Clear();
                foreach (MonoBehaviour mb in batch)
                {
                    mb.m_StartQueued = false;
                    if (mb.m_Destroyed || !mb.m_Live || mb.m_Started) continue;
                    mb.m_Started = true;
                    InvokeMessage(mb, "Start");
                }
            }
        }

        internal static void Broadcast(string message, bool argument = false, bool requireStarted = true)
        {
            s_Behaviours.RemoveAll(b => b.m_Destroyed);
            foreach (MonoBehaviour mb in s_Behaviours.ToArray())
            {
                if (mb.m_Destroyed || !mb.m_Live || requireStarted && !mb.m_Started) continue;
                if (HasMessage(mb, message)) InvokeMessage(mb, message, argument);
            }
        }

        internal static void ProcessDestroyQueue()
        {
            for (int pass = 0; pass < 16 && s_DestroyQueue.Count > 0; pass++)
            {
                Object[] batch = s_DestroyQueue.ToArray();
                s_DestroyQueue.Clear();
                foreach (Object target in batch)
                    if (!target.m_Destroyed) target.DestroyNow();
            }
        }
    }
}
