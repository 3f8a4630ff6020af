// Stand-in for the Unity engine: coroutines (nested IEnumerators, yield null, WaitForSeconds on scaled
// time, yielding a Coroutine or an AsyncOperation) and AsyncOperation. Written for this project from
// Unity's documented behaviour; it is not Unity's code.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Start runs a coroutine at once up to its first yield, then keeps it in one shared running
    /// list that RunFrame walks each frame, stopping it once its owner is destroyed. A yielded
    /// enumerator is pushed on that coroutine's own stack, so it finishes before the outer one
    /// resumes. A wait recorded in one frame becomes ready at the earliest in the next frame. A
    /// yielded coroutine or operation that has already finished can resume within the same frame's
    /// RunFrame.
    /// </summary>
    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        private static readonly List<Coroutine> s_Running = new List<Coroutine>();

        internal readonly MonoBehaviour m_Owner;
        private readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        private object m_Wait;
        private int m_YieldFrame;
        private float m_ResumeTime;
        internal bool m_Done;

        private Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_Owner = owner;
            m_Stack.Push(routine);
        }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var coroutine = new Coroutine(owner, routine);
            (owner.m_Coroutines ??= new List<Coroutine>()).Add(coroutine);
            s_Running.Add(coroutine);
            coroutine.Advance();
            return coroutine;
        }

        internal void Stop()
        {
            if (m_Done) return;
            m_Done = true;
            m_Stack.Clear();
            s_Running.Remove(this);
            m_Owner.m_Coroutines?.Remove(this);
        }

        private bool Ready()
        {
            if (Time.frameCount <= m_YieldFrame) return false;
            switch (m_Wait)
            {
                case WaitForSeconds _: return Time.s_Time >= m_ResumeTime;
                case Coroutine other: return other.m_Done;
                case AsyncOperation operation: return operation.isDone;
                default: return true;
            }
        }

        private void Advance()
        {
            while (!m_Done)
            {
                IEnumerator top = m_Stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception exception)
                {
                    Debug.LogException(exception, m_Owner);
                    Stop();
                    return;
                }
                if (m_Done) return;
                if (!moved)
                {
                    m_Stack.Pop();
                    if (m_Stack.Count == 0) { Stop(); return; }
                    continue;
                }
                object yielded = top.Current;
                if (yielded is IEnumerator nested)
                {
                    m_Stack.Push(nested);
                    continue;
                }
                m_Wait = yielded;
                m_YieldFrame = Time.frameCount;
                if (yielded is WaitForSeconds wait) m_ResumeTime = Time.s_Time + wait.m_Seconds;
                if (yielded is Coroutine other && other.m_Done || yielded is AsyncOperation op && op.isDone)
                    m_YieldFrame = Time.frameCount - 1;
                return;
            }
        }

        /// <summary>Resumes every coroutine whose wait is over (the frame loop calls this after Update).</summary>
        internal static void RunFrame()
        {
            foreach (Coroutine coroutine in s_Running.ToArray())
            {
                if (coroutine.m_Done) continue;
                if (coroutine.m_Owner.m_Destroyed) { coroutine.Stop(); continue; }
                if (coroutine.Ready()) coroutine.Advance();
            }
        }
    }

    public class AsyncOperation : YieldInstruction
    {
        private Action<AsyncOperation> m_Completed;

        public bool isDone { get; private set; }

        /// <summary>Raised when the operation completes; a handler added afterwards is called at once.</summary>
        public event Action<AsyncOperation> completed
        {
            add
            {
                if (isDone) Lifecycle.Guard(() => value(this), null);
                else m_Completed += value;
            }
            remove => m_Completed -= value;
        }

        internal void Complete()
        {
            if (isDone) return;
            isDone = true;
            Action<AsyncOperation> handlers = m_Completed;
            m_Completed = null;
            if (handlers == null) return;
            foreach (Action<AsyncOperation> handler in handlers.GetInvocationList())
                Lifecycle.Guard(() => handler(this), null);
        }
    }
}
