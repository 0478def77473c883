// Stand-in for UnityEngine.Animator (working, no playback): parameters by hash, the controller's default state on being given a controller, the current state set by Play with a clock on Time.time at the state's speed (times its multiplier parameter), state behaviours told of state changes.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Animator : Behaviour
    {
        static readonly Dictionary<int, string> s_Names = new Dictionary<int, string>();

        readonly Dictionary<int, float> m_Floats = new Dictionary<int, float>();
        readonly Dictionary<int, int> m_Integers = new Dictionary<int, int>();
        readonly Dictionary<int, bool> m_Bools = new Dictionary<int, bool>(); // triggers too, as in Unity
        int m_State, m_Next, m_Pending;
        float m_StateTime, m_PendingTime, m_LastClock;
        bool m_Changing;
        float m_Speed = 1f;
        RuntimeAnimatorController m_Controller;

        public bool fireEvents { get; set; } = true;

        // Given a controller, the animator starts over in the controller's default state.
        public RuntimeAnimatorController runtimeAnimatorController
        {
            get => m_Controller;
            set
            {
                m_Controller = value;
                m_State = 0;
                if (value != null && value.DefaultState != 0) ChangeState(value.DefaultState, 0f, false);
            }
        }

        public float speed
        {
            get => m_Speed;
            set { Advance(0f); m_Speed = value; }
        }

        // FNV-1a over the UTF-16 code units; names are remembered so state hashes can be resolved to paths.
        public static int StringToHash(string name)
        {
            uint hash = 2166136261;
            foreach (char ch in name ?? "") { hash ^= ch; hash *= 16777619; }
            int result = (int)hash;
            lock (s_Names) s_Names[result] = name;
            return result;
        }

        public float GetFloat(int id) => m_Floats.TryGetValue(id, out var v) ? v : m_Controller != null ? m_Controller.DefaultFloat(id) : 0f;
        public int GetInteger(int id) => m_Integers.TryGetValue(id, out var v) ? v : 0;
        public bool GetBool(int id) => m_Bools.TryGetValue(id, out var v) && v;
        public bool GetBool(string name) => GetBool(StringToHash(name));
        public void SetFloat(int id, float value) { Advance(0f); m_Floats[id] = value; }
        public void SetInteger(int id, int value) => m_Integers[id] = value;
        public void SetBool(int id, bool value) => m_Bools[id] = value;
        public void SetBool(string name, bool value) => SetBool(StringToHash(name), value);
        public void SetTrigger(int id) => m_Bools[id] = true;
        public void SetTrigger(string name) => SetTrigger(StringToHash(name));
        public void ResetTrigger(int id) => m_Bools[id] = false;

        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity) => Play(StringToHash(stateName), layer, normalizedTime);

        // NegativeInfinity keeps a state that is already playing; otherwise the state starts at normalizedTime.
        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
            float startTime = float.IsNegativeInfinity(normalizedTime) ? 0f : normalizedTime * StateLength(stateNameHash);
            ChangeState(stateNameHash, startTime, float.IsNegativeInfinity(normalizedTime));
        }

        public void PlayInFixedTime(int stateNameHash, int layer = -1, float fixedTime = float.NegativeInfinity) =>
            ChangeState(stateNameHash, float.IsNegativeInfinity(fixedTime) ? 0f : fixedTime, float.IsNegativeInfinity(fixedTime));

        public void Update(float deltaTime) => Advance(deltaTime);

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) { Advance(0f); return Info(m_State, m_StateTime); }
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => m_Next == 0 ? default : Info(m_Next, 0f);

        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layerIndex)
        {
            var clip = StateClip(m_State);
            return clip == null ? new AnimatorClipInfo[0] : new[] { new AnimatorClipInfo { m_Clip = clip } };
        }

        void ChangeState(int hash, float startTime, bool keepIfCurrent)
        {
            if (m_Changing) { m_Pending = hash; m_PendingTime = startTime; return; } // Play from OnStateExit redirects the change
            Advance(0f);
            if (keepIfCurrent && m_State != 0 && (hash == m_State || ShortHash(hash) == ShortHash(m_State))) return;
            var behaviours = runtimeAnimatorController != null ? runtimeAnimatorController.Behaviours : new StateMachineBehaviour[0];
            if (m_State != 0)
            {
                m_Changing = true;
                m_Next = hash;
                m_Pending = 0;
                try { foreach (var b in behaviours) b.OnStateExit(this, Info(m_State, m_StateTime), 0); }
                finally { m_Changing = false; m_Next = 0; }
                if (m_Pending != 0) { hash = m_Pending; startTime = m_PendingTime; }
            }
            m_State = hash;
            m_StateTime = startTime;
            foreach (var b in behaviours) b.OnStateEnter(this, Info(m_State, m_StateTime), 0);
        }

        // The state clock follows Time.time (scaled) times speed, the state's speed and its multiplier; Update(dt) adds dt on top.
        void Advance(float extra)
        {
            float now = Time.time;
            m_StateTime += (System.Math.Max(0f, now - m_LastClock) + extra) * m_Speed * StateSpeed(m_State) * Multiplier(m_State);
            m_LastClock = now;
        }

        AnimatorStateInfo Info(int hash, float time)
        {
            float length = StateLength(hash);
            return new AnimatorStateInfo
            {
                m_ShortNameHash = ShortHash(hash),
                m_FullPathHash = FullHash(hash),
                m_Length = length,
                m_NormalizedTime = length > 0f ? time / length : 0f,
                m_Speed = StateSpeed(hash),
            };
        }

        float StateSpeed(int hash) => m_Controller != null ? m_Controller.StateSpeed(hash) : 1f;
        float Multiplier(int hash) => m_Controller != null && m_Controller.SpeedMultiplier(hash, out int parameter) ? GetFloat(parameter) : 1f;

        static string NameOf(int hash) { lock (s_Names) return s_Names.TryGetValue(hash, out var n) ? n : null; }

        // A name with a dot is a path ("Layer.State" or "Machine.State"); a plain name is a state of the base layer.
        static int ShortHash(int hash)
        {
            string name = NameOf(hash);
            return name != null && name.Contains(".") ? StringToHash(name.Substring(name.LastIndexOf('.') + 1)) : hash;
        }

        static int FullHash(int hash)
        {
            string name = NameOf(hash);
            return name == null || name.Contains(".") ? hash : StringToHash("Base Layer." + name);
        }

        // A state plays the controller's clip of the same name, as overridden.
        AnimationClip StateClip(int hash)
        {
            if (runtimeAnimatorController == null || hash == 0) return null;
            int shortHash = ShortHash(hash);
            foreach (var clip in runtimeAnimatorController.OriginalClips)
                if (clip != null && StringToHash(clip.name) == shortHash) return runtimeAnimatorController.Effective(clip);
            return null;
        }

        float StateLength(int hash)
        {
            var clip = StateClip(hash);
            return clip != null ? clip.length : 1f;
        }
    }
}
