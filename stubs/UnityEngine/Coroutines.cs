// Stand-in for UnityEngine's coroutines and yield instructions: IEnumerator Start(), yield null (next frame),
// WaitForSeconds, WaitForSecondsRealtime, WaitForEndOfFrame, AsyncOperation and nested enumerators.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction
    {
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour m_Owner;
        internal readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        internal object m_Wait;
        internal int m_WaitFrame;
        internal double m_WaitUntil;
        internal bool m_Done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_Owner = owner;
            m_Stack.Push(routine);
        }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;

        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        double m_WaitUntil = -1;

        public WaitForSecondsRealtime(float time) { waitTime = time; }

        public float waitTime { get; set; }

        public override bool keepWaiting
        {
            get
            {
                double now = Time.realtimeSinceStartupAsDouble;
                if (m_WaitUntil < 0) m_WaitUntil = now + waitTime;
                if (now < m_WaitUntil) return true;
                m_WaitUntil = -1;
                return false;
            }
        }
    }

    /// <summary>
    /// Only isDone exists here; Unity's AsyncOperation also has progress, priority,
    /// allowSceneActivation and the completed event.
    /// </summary>
    public class AsyncOperation : YieldInstruction
    {
        volatile bool m_IsDone;

        public bool isDone
        {
            get => m_IsDone;
            internal set => m_IsDone = value;
        }
    }

    internal static class Coroutines
    {
        static readonly List<Coroutine> s_Running = new List<Coroutine>();

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine(owner, routine);
            Step(co);
            if (!co.m_Done) s_Running.Add(co);
            return co;
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (Coroutine co in s_Running)
            {
                if (co.m_Owner == (object)owner) co.m_Done = true;
            }
        }

        static void Step(Coroutine co)
        {
            while (true)
            {
                IEnumerator top = co.m_Stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    co.m_Done = true;
                    return;
                }
                if (!more)
                {
                    co.m_Stack.Pop();
                    if (co.m_Stack.Count == 0)
                    {
                        co.m_Done = true;
                        return;
                    }
                    continue;
                }
                object yielded = top.Current;
                if (yielded is IEnumerator nested)
                {
                    co.m_Stack.Push(nested);
                    continue;
                }
                co.m_Wait = yielded;
                co.m_WaitFrame = Time.frameCount;
                if (yielded is WaitForSeconds wait) co.m_WaitUntil = Time.s_Time + wait.m_Seconds;
                return;
            }
        }

        static bool Ready(Coroutine co, bool endOfFrame)
        {
            switch (co.m_Wait)
            {
                case WaitForEndOfFrame _:
                    return endOfFrame;
                case WaitForSeconds _:
                    return !endOfFrame && Time.s_Time >= co.m_WaitUntil;
                case AsyncOperation op:
                    return !endOfFrame && op.isDone;
                case Coroutine other:
                    return !endOfFrame && other.m_Done;
                default:
                    return !endOfFrame && Time.frameCount > co.m_WaitFrame;
            }
        }

        // Resumes the coroutines whose wait is over: after Update (endOfFrame false) or at the end of the frame.
        internal static void Run(bool endOfFrame)
        {
            foreach (Coroutine co in s_Running.ToArray())
            {
                if (co.m_Done) continue;
                MonoBehaviour owner = co.m_Owner;
                if (owner.m_Destroyed || !owner.m_GameObject.activeInHierarchy)
                {
                    co.m_Done = true;
                    continue;
                }
                if (Ready(co, endOfFrame)) Step(co);
            }
            s_Running.RemoveAll(c => c.m_Done);
        }
    }
}
