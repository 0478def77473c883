// Stand-in for UnityEngine.GameObject (working): components, activation, layer/tag, scene, Find, SendMessage.
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> m_Components = new List<Component>();
        [NonSerialized] internal Transform m_Transform;
        [NonSerialized] internal bool m_ActiveSelf = true;
        [NonSerialized] internal bool m_IsAsset;      // made inside EngineLoop.BuildPrefab: no lifecycle, not in a scene
        [NonSerialized] internal int m_SceneHandle;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            m_Name = name;
            m_IsAsset = EngineLoop.s_PrefabDepth > 0;
            m_SceneHandle = SceneManager.CurrentHandle;
            m_Transform = new Transform();
            m_Transform.m_GameObject = this;
            m_Components.Add(m_Transform);
            if (!m_IsAsset) EngineLoop.s_GameObjects.Add(this);
        }
        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (var type in components) AddComponent(type);
        }

        public Transform transform => m_Transform;
        public GameObject gameObject => this;
        /// <summary>
        /// Any int is stored as the layer here, whereas Unity accepts only layers 0 to 31 and
        /// reports an error for any other value.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted and stored as a tag here, whereas Unity rejects a tag that is not
        /// defined in its Tag Manager, so code that sets an unknown tag runs here but fails in
        /// Unity.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool isStatic { get; set; }
        public Scene scene => new Scene(m_Transform.Root.m_GameObject.m_SceneHandle);
        public bool activeSelf => m_ActiveSelf;
        public bool activeInHierarchy => !m_IsAsset && !m_Destroyed && ActiveChain;
        public bool CompareTag(string tag) => this.tag == tag;

        internal bool ActiveChain
        {
            get
            {
                for (var t = m_Transform; (object)t != null; t = t.m_Parent)
                    if (!t.m_GameObject.m_ActiveSelf) return false;
                return true;
            }
        }

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value) return;
            var before = EngineLoop.ActiveSet(this);
            m_ActiveSelf = value;
            EngineLoop.ApplyActivation(this, before);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType) => EngineLoop.AddComponent(this, componentType);

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type)
        {
            foreach (var c in m_Components)
                if (type.IsInstanceOfType(c) && !c.m_Destroyed) return c;
            return null;
        }
        public T[] GetComponents<T>() => Cast<T>(Collect(type: typeof(T), children: false, parents: false, includeInactive: true, firstOnly: false));
        public Component[] GetComponents(Type type) => Collect(type, false, false, true, false).ToArray();

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);
        public Component GetComponentInChildren(Type type, bool includeInactive = false) => First(Collect(type, true, false, includeInactive, true));
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Cast<T>(Collect(typeof(T), true, false, includeInactive, false));
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => Collect(type, true, false, includeInactive, false).ToArray();
        public T GetComponentInParent<T>() => (T)(object)GetComponentInParent(typeof(T));
        public Component GetComponentInParent(Type type) => First(Collect(type, false, true, false, true));

        static Component First(List<Component> list) => list.Count > 0 ? list[0] : null;
        static T[] Cast<T>(List<Component> list)
        {
            var result = new T[list.Count];
            for (int i = 0; i < result.Length; i++) result[i] = (T)(object)list[i];
            return result;
        }

        List<Component> Collect(Type type, bool children, bool parents, bool includeInactive, bool firstOnly)
        {
            var list = new List<Component>();
            if (parents)
            {
                for (var t = m_Transform; (object)t != null && !(firstOnly && list.Count > 0); t = t.m_Parent)
                    AddMatches(t.m_GameObject, type, includeInactive, list, firstOnly);
            }
            else if (children) Walk(this, type, includeInactive, list, firstOnly);
            else AddMatches(this, type, true, list, firstOnly);
            return list;
        }

        static void Walk(GameObject go, Type type, bool includeInactive, List<Component> list, bool firstOnly)
        {
            AddMatches(go, type, includeInactive, list, firstOnly);
            foreach (var child in go.m_Transform.m_Children)
            {
                if (firstOnly && list.Count > 0) return;
                Walk(child.m_GameObject, type, includeInactive, list, firstOnly);
            }
        }

        static void AddMatches(GameObject go, Type type, bool includeInactive, List<Component> list, bool firstOnly)
        {
            if (go.m_Destroyed || (!includeInactive && !go.ActiveChain)) return;
            foreach (var c in go.m_Components)
            {
                if (!type.IsInstanceOfType(c) || c.m_Destroyed) continue;
                list.Add(c);
                if (firstOnly) return;
            }
        }

        public void SendMessage(string methodName) => EngineLoop.SendMessage(this, methodName, null, false, SendMessageOptions.RequireReceiver);
        public void SendMessage(string methodName, object value) => EngineLoop.SendMessage(this, methodName, value, true, SendMessageOptions.RequireReceiver);
        public void SendMessage(string methodName, SendMessageOptions options) => EngineLoop.SendMessage(this, methodName, null, false, options);
        public void SendMessage(string methodName, object value, SendMessageOptions options) => EngineLoop.SendMessage(this, methodName, value, true, options);

        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            bool rooted = name[0] == '/';
            var parts = name.Trim('/').Split('/');
            foreach (var go in EngineLoop.s_GameObjects)
            {
                if (!go.activeInHierarchy) continue;
                var t = go.m_Transform;
                int i = parts.Length - 1;
                for (; i >= 0 && (object)t != null && t.m_GameObject.m_Name == parts[i]; i--) t = t.m_Parent;
                if (i < 0 && (!rooted || (object)t == null)) return go;
            }
            return null;
        }
    }
}
