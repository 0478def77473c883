using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using ElroMex;
using Unity.Entities;
using UnityEngine;
using Object = UnityEngine.Object;

// One update loop for the whole game: registered items get UpdateMe, FixedUpdateMe, LateUpdateMe
// and SortedUpdate from a single hidden driver, and the fixed step ticks the game's two fixed
// system groups. Nothing in a scene holds it; the driver is made the first time it is needed.
public static class UpdateManager
{
    static readonly ItemList<UpdaterInterface> m_UpdateItems = new ItemList<UpdaterInterface>();
    static readonly ItemList<UpdaterInterface> m_FixedItems = new ItemList<UpdaterInterface>();
    static readonly ItemList<UpdaterInterface> m_LateItems = new ItemList<UpdaterInterface>();
    static readonly ItemList<SortedUpdateInterface> m_SortedItems = new ItemList<SortedUpdateInterface>();

    static Driver m_Driver;
    static Exception m_Pending;

    public static int FrameCount { get; private set; }
    public static int FixedFrameCount { get; private set; }

    // Time covered by one tick of PostFixedSystemGroup.
    public static float PostFixedDeltaTime { get; private set; }

    // The flags are read once, here; an item that changes them re-registers (see AddFixedItem).
    public static void AddItem(UpdaterInterface item)
    {
        if (item == null) return;
        EnsureStarted();
        if (item.m_UseUpdate) m_UpdateItems.Add(item);
        if (item.m_UseFixedUpdate) m_FixedItems.Add(item);
        if (item.m_UseLateUpdate) m_LateItems.Add(item);
    }

    public static void RemoveItem(UpdaterInterface item)
    {
        m_UpdateItems.Remove(item);
        m_FixedItems.Remove(item);
        m_LateItems.Remove(item);
    }

    public static void AddItem(SortedUpdateInterface item)
    {
        if (item == null) return;
        EnsureStarted();
        m_SortedItems.Add(item);
    }

    public static void RemoveItem(SortedUpdateInterface item)
    {
        m_SortedItems.Remove(item);
    }

    // For an item that switches its fixed update on after AddItem.
    public static void AddFixedItem(UpdaterInterface item)
    {
        if (item == null) return;
        EnsureStarted();
        m_FixedItems.Add(item);
    }

    public static void RemoveFixedItem(UpdaterInterface item)
    {
        m_FixedItems.Remove(item);
    }

    static void EnsureStarted()
    {
        if (m_Driver != null) return;

        var go = new GameObject("UpdateManager");
        go.hideFlags = HideFlags.HideInHierarchy;
        Object.DontDestroyOnLoad(go);
        m_Driver = go.AddComponent<Driver>();
    }

    static void DispatchUpdate()
    {
        FrameCount++;
        foreach (var item in m_UpdateItems.Snapshot())
        {
            if (m_UpdateItems.IsLive(item)) Run(item, i => i.UpdateMe());
        }
        ThrowPending();
    }

    static void DispatchFixedUpdate()
    {
        FixedFrameCount++;
        foreach (var item in m_FixedItems.Snapshot())
        {
            if (m_FixedItems.IsLive(item)) Run(item, i => i.FixedUpdateMe());
        }

        try
        {
            TickGroup<FixedSystemGroup>();
        }
        finally
        {
            ThrowPending();
        }
    }

    // Runs after the fixed step's physics, through the driver's WaitForFixedUpdate coroutine.
    static void DispatchPostFixedUpdate()
    {
        PostFixedDeltaTime = Time.fixedDeltaTime;
        TickGroup<PostFixedSystemGroup>();
    }

    static void DispatchLateUpdate()
    {
        foreach (var item in m_LateItems.Snapshot())
        {
            if (m_LateItems.IsLive(item)) Run(item, i => i.LateUpdateMe());
        }

        var sorted = m_SortedItems.Snapshot();
        SortByPriority(sorted);
        foreach (var item in sorted)
        {
            if (m_SortedItems.IsLive(item)) Run(item, i => i.SortedUpdate());
        }
        ThrowPending();
    }

    // Lowest priority first; items of equal priority keep their registration order.
    static void SortByPriority(List<SortedUpdateInterface> items)
    {
        for (int i = 1; i < items.Count; i++)
        {
            var item = items[i];
            int priority = item.SortedUpdatePriority;
            int j = i - 1;
            while (j >= 0 && items[j].SortedUpdatePriority > priority)
            {
                items[j + 1] = items[j];
                j--;
            }
            items[j + 1] = item;
        }
    }

    // An exception in one item does not stop the others, as with separate Unity callbacks. The
    // first one is rethrown when the pass ends, so that the engine reports it; later ones are logged.
    static void Run<T>(T item, Action<T> call)
    {
        try
        {
            call(item);
        }
        catch (Exception e)
        {
            if (m_Pending == null) m_Pending = e;
            else Debug.LogException(e);
        }
    }

    static void ThrowPending()
    {
        var e = m_Pending;
        m_Pending = null;
        if (e != null) ExceptionDispatchInfo.Capture(e).Throw();
    }

    // The groups are disabled so that nothing but this tick runs them, then enabled for the tick.
    static void TickGroup<T>() where T : ComponentSystemGroup
    {
        var world = World.DefaultGameObjectInjectionWorld;
        if (world == null) return;

        var group = world.GetOrCreateSystem<T>();
        group.Enabled = true;
        try
        {
            group.Update();
        }
        finally
        {
            group.Enabled = false;
        }
    }

    // A registration list that tolerates items added or removed while it is being walked, and
    // drops items whose object has been destroyed without unregistering.
    class ItemList<T> where T : class
    {
        readonly List<T> m_Items = new List<T>();
        readonly HashSet<T> m_Lookup = new HashSet<T>();
        readonly List<T> m_Snapshot = new List<T>();

        public void Add(T item)
        {
            if (m_Lookup.Add(item)) m_Items.Add(item);
        }

        public void Remove(T item)
        {
            if (item != null && m_Lookup.Remove(item)) m_Items.Remove(item);
        }

        public bool IsLive(T item)
        {
            if (!m_Lookup.Contains(item)) return false;
            if (item is Object obj && obj == null)
            {
                Remove(item);
                return false;
            }
            return true;
        }

        public List<T> Snapshot()
        {
            m_Snapshot.Clear();
            m_Snapshot.AddRange(m_Items);
            return m_Snapshot;
        }
    }

    // The hidden object whose Unity callbacks drive the dispatch.
    class Driver : MonoBehaviour
    {
        static readonly WaitForFixedUpdate m_WaitForFixedUpdate = new WaitForFixedUpdate();

        void OnEnable()
        {
            StartCoroutine(PostFixedLoop());
        }

        void Update()
        {
            DispatchUpdate();
        }

        void FixedUpdate()
        {
            DispatchFixedUpdate();
        }

        void LateUpdate()
        {
            DispatchLateUpdate();
        }

        IEnumerator PostFixedLoop()
        {
            while (true)
            {
                yield return m_WaitForFixedUpdate;
                // Caught here: an exception escaping a coroutine would end the loop for good.
                try
                {
                    DispatchPostFixedUpdate();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }
    }
}
