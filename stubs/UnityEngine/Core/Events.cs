// Stand-in for UnityEngine.Events (UnityEvent, UnityEvent<T0>, UnityEventBase, UnityAction) (working).
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    // Listeners added while a builder runs (EngineLoop.Build/BuildPrefab) play the part of the inspector's persistent
    // listeners: Instantiate copies them and RemoveAllListeners keeps them. Others are runtime listeners.
    [Serializable]
    public abstract class UnityEventBase
    {
        List<Delegate> m_PersistentCalls = new List<Delegate>();
        [NonSerialized] List<Delegate> m_Calls = new List<Delegate>();

        internal void Add(Delegate call) { if (call != null) (EngineLoop.s_DeferDepth > 0 ? m_PersistentCalls : m_Calls).Add(call); }
        internal void Remove(Delegate call) => m_Calls.Remove(call);
        internal Delegate[] Calls()
        {
            var all = new Delegate[m_PersistentCalls.Count + m_Calls.Count];
            m_PersistentCalls.CopyTo(all, 0);
            m_Calls.CopyTo(all, m_PersistentCalls.Count);
            return all;
        }
        public void RemoveAllListeners() => m_Calls.Clear();
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => Add(call);
        public void RemoveListener(UnityAction call) => Remove(call);
        public void Invoke() { foreach (UnityAction call in Calls()) call(); }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => Add(call);
        public void RemoveListener(UnityAction<T0> call) => Remove(call);
        public void Invoke(T0 arg0) { foreach (UnityAction<T0> call in Calls()) call(arg0); }
    }
}
