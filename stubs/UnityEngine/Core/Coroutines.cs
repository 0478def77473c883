// Stand-in for UnityEngine.Coroutine and the yield instructions (working): the coroutine scheduler of the player loop.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> m_Predicate;
        public WaitUntil(Func<bool> predicate) { m_Predicate = predicate; }
        public override bool keepWaiting => !m_Predicate();
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> m_Predicate;
        public WaitWhile(Func<bool> predicate) { m_Predicate = predicate; }
        public override bool keepWaiting => m_Predicate();
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        /// <summary>
        /// The wait length is fixed when the object is made, while Unity's WaitForSecondsRealtime
        /// exposes it as the settable waitTime property.
        /// </summary>
        readonly float m_Seconds;
        double m_Until = -1;
        public WaitForSecondsRealtime(float time) { m_Seconds = time; }
        public override bool keepWaiting
        {
            get
            {
                if (m_Until < 0) m_Until = Time.s_Realtime + m_Seconds;
                bool wait = Time.s_Realtime < m_Until - 1e-7;
                if (!wait) m_Until = -1;
                return wait;
            }
        }
        public override void Reset() { m_Until = -1; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        enum Wait { NextFrame, Seconds, FixedUpdate, Coroutine, Operation }

        internal static readonly List<Coroutine> s_All = new List<Coroutine>();
        internal MonoBehaviour m_Owner;
        IEnumerator m_Root;
        readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        Wait m_Wait;
        double m_ResumeAt;
        AsyncOperation m_Operation;
        int m_LastFrame;
        bool m_Done;
        List<Coroutine> m_Waiters;

        Coroutine() { }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) { Debug.LogError("Coroutine routine is null."); return null; }
            if (!owner.m_GameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + owner.name + "' is inactive!");
                return null;
            }
            var co = new Coroutine { m_Owner = owner, m_Root = routine };
            co.m_Stack.Push(routine);
            s_All.Add(co);
            co.Step();
            return co;
        }

        internal static void Stop(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (var co in s_All.ToArray())
                if (!co.m_Done && ReferenceEquals(co.m_Owner, owner) && (routine == null || ReferenceEquals(co.m_Root, routine))) co.Finish();
        }

        internal void Finish()
        {
            if (m_Done) return;
            m_Done = true;
            m_Stack.Clear();
            if (m_Waiters == null) return;
            foreach (var w in m_Waiters.ToArray())
                if (!w.m_Done && w.m_Wait == Wait.Coroutine) w.Step();
        }

        void Step()
        {
            m_LastFrame = Time.s_FrameCount;
            int nested = 0;
            while (m_Stack.Count > 0 && !m_Done)
            {
                if (m_Owner.m_Destroyed) break;
                var top = m_Stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Finish(); EngineLoop.Report(e); return; }
                if (m_Done) return;
                if (!more) { m_Stack.Pop(); continue; }
                switch (top.Current)
                {
                    case WaitForSeconds w: m_Wait = Wait.Seconds; m_ResumeAt = Time.s_Time + w.m_Seconds; return;
                    case WaitForFixedUpdate _: m_Wait = Wait.FixedUpdate; return;
                    case AsyncOperation op: m_Wait = Wait.Operation; m_Operation = op; return;
                    case Coroutine c:
                        if (c.m_Done) continue;
                        m_Wait = Wait.Coroutine;
                        (c.m_Waiters ??= new List<Coroutine>()).Add(this);
                        return;
                    case IEnumerator inner:
                        if (++nested > 1000) { m_Wait = Wait.NextFrame; return; }
                        m_Stack.Push(inner);
                        continue;
                    default: m_Wait = Wait.NextFrame; return;
                }
            }
            Finish();
        }

        // fixedStep: the WaitForFixedUpdate point of a fixed step; otherwise the pass after Update.
        internal static void RunPass(bool fixedStep)
        {
            foreach (var co in s_All.ToArray())
            {
                if (co.m_Done) continue;
                if (co.m_Owner.m_Destroyed) { co.Finish(); continue; }
                if (fixedStep) { if (co.m_Wait == Wait.FixedUpdate) co.Step(); continue; }
                if (co.m_LastFrame == Time.s_FrameCount) continue;
                if (co.m_Wait == Wait.NextFrame
                    || (co.m_Wait == Wait.Seconds && Time.s_Time >= co.m_ResumeAt - 1e-7)
                    || (co.m_Wait == Wait.Operation && co.m_Operation.isDone))
                    co.Step();
            }
            s_All.RemoveAll(c => c.m_Done);
        }
    }
}
