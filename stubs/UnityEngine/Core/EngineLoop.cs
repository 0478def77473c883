// Stand-in for Unity's player loop (host API, working): frames, lifecycle messages, Destroy queue, Invoke, SendMessage, build scopes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class EngineLoop
    {
        public static float FrameDeltaTime = 1f / 60f;
        public static Action InitializationPhase, SimulationPhase, PresentationPhase;
        public static bool QuitRequested;
        public static bool ThrowExceptions;   // tests: rethrow exceptions from game callbacks instead of logging them

        internal static readonly List<GameObject> s_GameObjects = new List<GameObject>();
        internal static int s_DeferDepth, s_PrefabDepth;
        internal static bool s_InFrame;
        static readonly List<Component> s_Scripts = new List<Component>();
        static readonly List<Object> s_Deferred = new List<Object>();
        static readonly List<(Object obj, double time)> s_DestroyQueue = new List<(Object, double)>();
        static readonly List<InvokeEntry> s_Invokes = new List<InvokeEntry>();
        static bool s_QuitSent;

        sealed class InvokeEntry { public MonoBehaviour Target; public string Name; public MethodInfo Method; public double Time; public bool Done; }

        // ---- host API ----
        public static void RunFrames(int n) { for (int i = 0; i < n && !QuitRequested; i++) RunFrame(); }

        public static void RunFrame()
        {
            s_InFrame = true;
            try
            {
                SceneManager.ProcessPendingOperations();
                Time.Advance(FrameDeltaTime);
                Guard(UnityEngine.InputSystem.InputSystem.Update);
                Guard(InitializationPhase);
                RunStarts();
                while (Time.s_FixedTime + Time.fixedDeltaTime <= Time.s_Time + 1e-7)
                {
                    Time.s_FixedTime += Time.fixedDeltaTime;
                    Time.s_InFixedStep = true;
                    try
                    {
                        ForScripts(m => m.FixedUpdate);
                        Guard(() => Physics2D.StepSimulation(Time.fixedDeltaTime));
                        Coroutine.RunPass(true);
                    }
                    finally { Time.s_InFixedStep = false; }
                }
                RunStarts();
                ForScripts(m => m.Update);
                RunInvokes();
                Coroutine.RunPass(false);
                Guard(SimulationPhase);
                ForScripts(m => m.LateUpdate);
                Guard(PresentationPhase);
                EndOfFrame();
            }
            finally { s_InFrame = false; }
        }

        // Runs a builder (a scene's or a test's): Awake/OnEnable of what it creates wait until it returns, as after a scene load.
        public static void Build(Action build)
        {
            s_DeferDepth++;
            try { build(); }
            finally { if (--s_DeferDepth == 0) FlushDeferred(); }
        }

        // Builds a prefab asset: GameObjects made inside are assets (never awake, not in a scene) to be Instantiated.
        public static T BuildPrefab<T>(Func<T> build)
        {
            s_PrefabDepth++; s_DeferDepth++;
            try { return build(); }
            finally { s_PrefabDepth--; if (--s_DeferDepth == 0) FlushDeferred(); }
        }

        public static void RunInitializeOnLoadMethods(RuntimeInitializeLoadType when, params Assembly[] assemblies)
        {
            if (assemblies == null || assemblies.Length == 0) assemblies = AppDomain.CurrentDomain.GetAssemblies();
            var methods = new List<MethodInfo>();
            foreach (var asm in assemblies)
            {
                Type[] types;
                try { types = asm.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (var t in types)
                {
                    if (t.ContainsGenericParameters) continue;
                    foreach (var m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var a = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                        if (a != null && a.loadType == when && m.GetParameters().Length == 0) methods.Add(m);
                    }
                }
            }
            // Methods run in ordinal order of declaring type full name, then method name, so the
            // order is the same on every run, while Unity guarantees no order between
            // RuntimeInitializeOnLoadMethod methods.
            foreach (var m in methods.OrderBy(m => m.DeclaringType.FullName, StringComparer.Ordinal).ThenBy(m => m.Name, StringComparer.Ordinal))
                Call(null, m, null);
        }

        public static void Reset()
        {
            s_DeferDepth = 0; s_PrefabDepth = 0;
            s_Deferred.Clear();
            bool rethrow = ThrowExceptions;
            ThrowExceptions = false;
            try
            {
                foreach (var go in s_GameObjects.ToArray())
                    if ((object)go.m_Transform.m_Parent == null) DestroyNow(go);
            }
            finally { ThrowExceptions = rethrow; }
            s_GameObjects.Clear(); s_Scripts.Clear(); s_DestroyQueue.Clear(); s_Invokes.Clear();
            Coroutine.s_All.Clear();
            Time.Reset();
            PlayerPrefs.s_Store = null;
            SceneManager.Reset();
            Random.InitState(Random.DefaultSeed);
            Physics2D.Reset();
            QuitRequested = false; s_QuitSent = false; s_InFrame = false;
        }

        // ---- messages ----
        internal sealed class Messages
        {
            public MethodInfo Awake, Start, Update, FixedUpdate, LateUpdate, OnEnable, OnDisable, OnDestroy;
            public bool IsScript => Start != null || Update != null || FixedUpdate != null || LateUpdate != null;
        }
        static readonly Dictionary<Type, Messages> s_Messages = new Dictionary<Type, Messages>();
        static readonly Dictionary<(Type, string), MethodInfo[]> s_Named = new Dictionary<(Type, string), MethodInfo[]>();

        internal static Messages MessagesOf(Type t)
        {
            if (s_Messages.TryGetValue(t, out var m)) return m;
            m = new Messages
            {
                Awake = Find(t, "Awake"), Start = Find(t, "Start"), Update = Find(t, "Update"), FixedUpdate = Find(t, "FixedUpdate"),
                LateUpdate = Find(t, "LateUpdate"), OnEnable = Find(t, "OnEnable"), OnDisable = Find(t, "OnDisable"), OnDestroy = Find(t, "OnDestroy"),
            };
            s_Messages[t] = m;
            return m;
        }

        static MethodInfo Find(Type t, string name)
        {
            foreach (var m in Named(t, name)) if (m.GetParameters().Length == 0) return m;
            return null;
        }

        // Instance methods of that name, public or not, most derived first.
        internal static MethodInfo[] Named(Type t, string name)
        {
            if (s_Named.TryGetValue((t, name), out var found)) return found;
            var list = new List<MethodInfo>();
            for (var cur = t; cur != null && cur != typeof(Object) && cur != typeof(object); cur = cur.BaseType)
                foreach (var m in cur.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (m.Name == name && !m.IsGenericMethodDefinition && !m.IsAbstract) list.Add(m);
            return s_Named[(t, name)] = list.ToArray();
        }

        internal static object Call(object target, MethodInfo m, object[] args)
        {
            try
            {
                var r = m.Invoke(target, args);
                // Any method called this way that returns an IEnumerator on a MonoBehaviour is
                // started as a coroutine, whatever message it is, including Awake, Update,
                // SendMessage and Invoke targets. Unity runs Start this way but refuses Awake and
                // Update as coroutines.
                if (r is System.Collections.IEnumerator e && target is MonoBehaviour mb) mb.StartCoroutine(e);
                return r;
            }
            catch (TargetInvocationException e) { Report(e.InnerException ?? e); }
            catch (Exception e) { Report(e); }
            return null;
        }

        internal static void Report(Exception e)
        {
            if (ThrowExceptions) ExceptionDispatchInfo.Capture(e).Throw();
            Debug.LogException(e);
        }

        static void Guard(Action a)
        {
            if (a == null) return;
            try { a(); }
            catch (Exception e) { Report(e); }
        }

        internal static void SendMessage(GameObject go, string name, object value, bool hasValue, SendMessageOptions options)
        {
            bool received = false;
            if (go.activeInHierarchy)
            {
                foreach (var c in go.m_Components.ToArray())
                {
                    if (!(c is MonoBehaviour) || c.m_Destroyed) continue;
                    MethodInfo zero = null, one = null;
                    foreach (var m in Named(c.GetType(), name))
                    {
                        var ps = m.GetParameters();
                        if (ps.Length == 0) zero = zero ?? m;
                        else if (ps.Length == 1 && (value == null ? !ps[0].ParameterType.IsValueType : ps[0].ParameterType.IsInstanceOfType(value))) one = one ?? m;
                    }
                    var target = hasValue ? one ?? zero : zero ?? one;
                    if (target == null) continue;
                    received = true;
                    Call(c, target, target.GetParameters().Length == 1 ? new[] { value } : null);
                }
            }
            if (!received && options == SendMessageOptions.RequireReceiver)
                Debug.LogError("SendMessage " + name + " has no receiver!");
        }

        // ---- lifecycle ----
        internal static Component AddComponent(GameObject go, Type type)
        {
            if (type == null || !typeof(Component).IsAssignableFrom(type) || type.IsAbstract || go.m_Destroyed)
            {
                Debug.LogError("AddComponent asking for invalid type " + type);
                return null;
            }
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (type.IsInstanceOfType(go.m_Transform)) return go.m_Transform;
                var t = (Transform)Activator.CreateInstance(type, true);
                go.m_Transform.MoveTo(t);
                go.m_Components[0] = t;
                go.m_Transform = t;
                return t;
            }
            foreach (RequireComponent rc in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (rc.m_Type0 != null && go.GetComponent(rc.m_Type0) == null && !rc.m_Type0.IsAbstract) AddComponent(go, rc.m_Type0);
            var c = CreateComponent(go, type);
            Cloner.FillDefaults(c, 0);
            Activate(c);
            return c;
        }

        internal static Component CreateComponent(GameObject go, Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.m_GameObject = go;
            go.m_Components.Add(c);
            if (c.Messages.IsScript && !go.m_IsAsset) s_Scripts.Add(c);
            return c;
        }

        static bool IsEnabled(Component c) => !(c is Behaviour b) || b.IsEnabled;

        // Awake (once) and OnEnable for a component whose GameObject is active in the hierarchy.
        internal static void Activate(Component c)
        {
            if (c.m_Destroyed || !c.m_GameObject.activeInHierarchy) return;
            if (!c.m_Awoken)
            {
                if (s_DeferDepth > 0) { s_Deferred.Add(c); return; }
                c.m_Awoken = true;
                if (c.Messages.Awake != null) Call(c, c.Messages.Awake, null);
                if (c.m_Destroyed || !c.m_GameObject.activeInHierarchy) return;
            }
            if (IsEnabled(c) && !c.m_OnEnableSent)
            {
                c.m_OnEnableSent = true;
                if (c.Messages.OnEnable != null) Call(c, c.Messages.OnEnable, null);
            }
        }

        internal static void Deactivate(Component c)
        {
            if (c.m_OnEnableSent)
            {
                c.m_OnEnableSent = false;
                if (c.Messages.OnDisable != null) Call(c, c.Messages.OnDisable, null);
            }
            if (c is MonoBehaviour mb) Coroutine.Stop(mb, null);
        }

        internal static void EnabledChanged(Behaviour b)
        {
            if (!b.m_Awoken || (object)b.m_GameObject == null || !b.m_GameObject.activeInHierarchy) return;
            if (b.IsEnabled) Activate(b);
            else if (b.m_OnEnableSent)
            {
                b.m_OnEnableSent = false;
                if (b.Messages.OnDisable != null) Call(b, b.Messages.OnDisable, null);
            }
        }

        internal static void Awaken(ScriptableObject so)
        {
            if (s_DeferDepth > 0) { s_Deferred.Add(so); return; }
            if (so.m_Awoken || so.m_Destroyed) return;
            so.m_Awoken = true;
            var m = MessagesOf(so.GetType());
            if (m.Awake != null) Call(so, m.Awake, null);
            so.m_OnEnableSent = true;
            if (m.OnEnable != null && !so.m_Destroyed) Call(so, m.OnEnable, null);
        }

        static void FlushDeferred()
        {
            while (s_Deferred.Count > 0)
            {
                var list = s_Deferred.ToArray();
                s_Deferred.Clear();
                foreach (var o in list)
                {
                    if (o is Component c) Activate(c);
                    else if (o is ScriptableObject so) Awaken(so);
                }
            }
        }

        internal static List<GameObject> Subtree(GameObject root)
        {
            var list = new List<GameObject>();
            void Add(GameObject g) { list.Add(g); foreach (var ch in g.m_Transform.m_Children) Add(ch.m_GameObject); }
            Add(root);
            return list;
        }

        internal static HashSet<GameObject> ActiveSet(GameObject root)
        {
            var set = new HashSet<GameObject>();
            foreach (var g in Subtree(root)) if (g.activeInHierarchy) set.Add(g);
            return set;
        }

        internal static void ApplyActivation(GameObject root, HashSet<GameObject> before)
        {
            foreach (var g in Subtree(root))
            {
                bool now = g.activeInHierarchy;
                if (now == before.Contains(g)) continue;
                foreach (var c in g.m_Components.ToArray())
                    if (now) Activate(c); else Deactivate(c);
            }
        }

        internal static void RemoveRef<T>(List<T> list, T item) where T : class
        {
            int i = list.FindIndex(x => ReferenceEquals(x, item));
            if (i >= 0) list.RemoveAt(i);
        }

        // ---- destruction ----
        internal static void QueueDestroy(Object obj, float t) => s_DestroyQueue.Add((obj, Time.s_Time + Math.Max(0f, t)));

        internal static void DestroyNow(Object o)
        {
            if (!Object.IsAlive(o)) return;
            switch (o)
            {
                case GameObject go: DestroyGameObject(go); break;
                case Transform _: Debug.LogError("Destroying the Transform component is not permitted. Destroy the GameObject instead."); break;
                case Component c:
                    Deactivate(c);
                    if (c.m_Awoken && c.Messages.OnDestroy != null) Call(c, c.Messages.OnDestroy, null);
                    c.m_Destroyed = true;
                    RemoveRef(c.m_GameObject.m_Components, c);
                    break;
                case ScriptableObject so:
                    var m = MessagesOf(so.GetType());
                    if (so.m_OnEnableSent) { so.m_OnEnableSent = false; if (m.OnDisable != null) Call(so, m.OnDisable, null); }
                    if (so.m_Awoken && m.OnDestroy != null) Call(so, m.OnDestroy, null);
                    so.m_Destroyed = true;
                    break;
                default: o.m_Destroyed = true; break;
            }
        }

        static void DestroyGameObject(GameObject go)
        {
            var all = Subtree(go);
            foreach (var g in all) foreach (var c in g.m_Components.ToArray()) Deactivate(c);
            foreach (var g in all)
                foreach (var c in g.m_Components.ToArray())
                    if (c.m_Awoken && !c.m_Destroyed && c.Messages.OnDestroy != null) Call(c, c.Messages.OnDestroy, null);
            foreach (var g in all)
            {
                g.m_Destroyed = true;
                foreach (var c in g.m_Components) c.m_Destroyed = true;
            }
            var t = go.m_Transform;
            if ((object)t.m_Parent != null) { RemoveRef(t.m_Parent.m_Children, t); t.m_Parent = null; }
        }

        static void EndOfFrame()
        {
            for (int pass = 0; pass < 8 && s_DestroyQueue.Count > 0; pass++)
            {
                var due = s_DestroyQueue.Where(e => e.time <= Time.s_Time + 1e-7).ToList();
                if (due.Count == 0) break;
                s_DestroyQueue.RemoveAll(e => e.time <= Time.s_Time + 1e-7);
                foreach (var e in due) DestroyNow(e.obj);
            }
            SceneManager.ProcessPendingLoads();
            s_GameObjects.RemoveAll(g => g.m_Destroyed);
            s_Scripts.RemoveAll(c => c.m_Destroyed);
            // On quit only OnApplicationQuit is sent, and every object stays alive, while a Unity
            // player goes on to disable and destroy its objects and sends OnDisable and OnDestroy.
            if (QuitRequested && !s_QuitSent)
            {
                s_QuitSent = true;
                foreach (var go in s_GameObjects.ToArray())
                    foreach (var c in go.m_Components.ToArray())
                        if (c is MonoBehaviour && !c.m_Destroyed)
                            foreach (var m in Named(c.GetType(), "OnApplicationQuit"))
                                if (m.GetParameters().Length == 0) { Call(c, m, null); break; }
            }
        }

        // ---- per-frame script calls ----
        static void RunStarts()
        {
            foreach (var c in s_Scripts.ToArray())
            {
                if (c.m_Started || c.m_Destroyed || !c.m_Awoken || !IsEnabled(c) || !c.m_GameObject.activeInHierarchy) continue;
                c.m_Started = true;
                if (c.Messages.Start != null) Call(c, c.Messages.Start, null);
            }
        }

        static void ForScripts(Func<Messages, MethodInfo> pick)
        {
            foreach (var c in s_Scripts.ToArray())
            {
                var m = pick(c.Messages);
                if (m == null || !c.m_Started || c.m_Destroyed || !IsEnabled(c) || !c.m_GameObject.activeInHierarchy) continue;
                Call(c, m, null);
            }
        }

        // ---- Invoke ----
        internal static void AddInvoke(MonoBehaviour target, string name, float time)
        {
            MethodInfo method = Find(target.GetType(), name);
            if (method == null) { Debug.LogError("Trying to Invoke method: " + target.GetType().Name + "." + name + " couldn't be called."); return; }
            s_Invokes.Add(new InvokeEntry { Target = target, Name = name, Method = method, Time = Time.s_Time + time });
        }

        internal static void CancelInvoke(MonoBehaviour target, string name)
        {
            foreach (var e in s_Invokes) if (e.Target == target && (name == null || e.Name == name)) e.Done = true;
        }

        internal static bool IsInvoking(MonoBehaviour target, string name)
            => s_Invokes.Any(e => !e.Done && ReferenceEquals(e.Target, target) && (name == null || e.Name == name));

        static void RunInvokes()
        {
            foreach (var e in s_Invokes.ToArray())
            {
                if (e.Done) continue;
                if (e.Target.m_Destroyed) { e.Done = true; continue; }
                if (e.Time > Time.s_Time + 1e-7) continue;
                e.Done = true;
                Call(e.Target, e.Method, null);
            }
            s_Invokes.RemoveAll(e => e.Done);
        }
    }
}
