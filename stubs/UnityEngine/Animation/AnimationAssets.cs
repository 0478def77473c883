// Stand-in for UnityEngine AnimationClip, AnimationEvent, RuntimeAnimatorController, AnimatorOverrideController, StateMachineBehaviour, AnimatorStateInfo, AnimatorClipInfo (working, no playback): a controller holds its default state, its states' speeds and speed multiplier parameters, and its float parameters' defaults.
using System.Collections.Generic;

namespace UnityEngine
{
    public class AnimationClip : Object
    {
        public float length { get; set; } = 1f; // settable here: the host stands in for the clip's curves
    }

    /// <summary>
    /// Unity's AnimationEvent also has functionName, time, stringParameter, animatorClipInfo and
    /// messageOptions. Only these four values exist here.
    /// </summary>
    public class AnimationEvent
    {
        public float floatParameter { get; set; }
        public int intParameter { get; set; }
        public Object objectReferenceParameter { get; set; }
        public AnimatorStateInfo animatorStateInfo { get; set; }
    }

    /// <summary>
    /// Only enter and exit exist here. Unity's StateMachineBehaviour also has OnStateUpdate,
    /// OnStateMove, OnStateIK and the state machine enter and exit callbacks.
    /// </summary>
    public abstract class StateMachineBehaviour : ScriptableObject
    {
        public virtual void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
        public virtual void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
    }

    public class RuntimeAnimatorController : Object
    {
        AnimationClip[] m_Clips = new AnimationClip[0];
        StateMachineBehaviour[] m_Behaviours = new StateMachineBehaviour[0];
        readonly Dictionary<int, float> m_Speeds = new Dictionary<int, float>(), m_Floats = new Dictionary<int, float>();
        readonly Dictionary<int, int> m_Multipliers = new Dictionary<int, int>();
        int m_DefaultState;

        protected RuntimeAnimatorController() { }

        // Host API (the Unity editor builds controllers): a controller whose states are named after its clips,
        // with behaviours that receive OnStateEnter/OnStateExit for every state.
        public RuntimeAnimatorController(AnimationClip[] clips, params StateMachineBehaviour[] behaviours)
        {
            m_Clips = clips ?? m_Clips;
            m_Behaviours = behaviours ?? m_Behaviours;
        }

        // Host API (the editor's state machine): the state an animator enters when given the controller, a state's
        // speed (1 unless set; a name with a dot is a state of a sub-state machine), the float parameter a state's speed
        // is multiplied by (none unless set) and a float parameter's default.
        public string defaultState { set => m_DefaultState = Animator.StringToHash(value); }
        public void SetStateSpeed(string state, float speed) => m_Speeds[Animator.StringToHash(state)] = speed;
        public void SetStateSpeedMultiplier(string state, string parameter) => m_Multipliers[Animator.StringToHash(state)] = Animator.StringToHash(parameter);
        public void SetDefaultFloat(string name, float value) => m_Floats[Animator.StringToHash(name)] = value;

        public virtual AnimationClip[] animationClips => (AnimationClip[])m_Clips.Clone();

        internal virtual AnimationClip[] OriginalClips => m_Clips;
        internal virtual StateMachineBehaviour[] Behaviours => m_Behaviours;
        internal virtual int DefaultState => m_DefaultState;
        internal virtual float StateSpeed(int hash) => m_Speeds.TryGetValue(hash, out var speed) ? speed : 1f;
        internal virtual float DefaultFloat(int id) => m_Floats.TryGetValue(id, out var value) ? value : 0f;
        internal virtual bool SpeedMultiplier(int hash, out int parameter) => m_Multipliers.TryGetValue(hash, out parameter);
        internal virtual AnimationClip Effective(AnimationClip original) => original;
    }

    public class AnimatorOverrideController : RuntimeAnimatorController
    {
        RuntimeAnimatorController m_Controller;
        AnimationClip[] m_Overrides = new AnimationClip[0];

        // Built on another override controller, it overrides that one's base and starts from a copy of its overrides.
        public AnimatorOverrideController(RuntimeAnimatorController controller) { runtimeAnimatorController = controller; }

        public RuntimeAnimatorController runtimeAnimatorController
        {
            get => m_Controller;
            set
            {
                var source = value as AnimatorOverrideController;
                m_Controller = source != null ? source.m_Controller : value;
                m_Overrides = source != null ? (AnimationClip[])source.m_Overrides.Clone() : new AnimationClip[OriginalClips.Length];
            }
        }

        public int overridesCount => OriginalClips.Length;

        public AnimationClip this[string name]
        {
            get { int i = IndexOf(name); return i < 0 ? null : m_Overrides[i] ?? OriginalClips[i]; }
            set { int i = IndexOf(name); if (i >= 0) m_Overrides[i] = value; }
        }

        public void GetOverrides(List<KeyValuePair<AnimationClip, AnimationClip>> overrides)
        {
            overrides.Clear();
            for (int i = 0; i < OriginalClips.Length; i++)
                overrides.Add(new KeyValuePair<AnimationClip, AnimationClip>(OriginalClips[i], m_Overrides[i]));
        }

        public void ApplyOverrides(IList<KeyValuePair<AnimationClip, AnimationClip>> overrides)
        {
            foreach (var pair in overrides)
            {
                int i = System.Array.FindIndex(OriginalClips, c => ReferenceEquals(c, pair.Key));
                if (i >= 0) m_Overrides[i] = pair.Value;
            }
        }

        public override AnimationClip[] animationClips
        {
            get
            {
                var clips = new AnimationClip[OriginalClips.Length];
                for (int i = 0; i < clips.Length; i++) clips[i] = m_Overrides[i] ?? OriginalClips[i];
                return clips;
            }
        }

        internal override AnimationClip[] OriginalClips => m_Controller != null ? m_Controller.OriginalClips : new AnimationClip[0];
        internal override StateMachineBehaviour[] Behaviours => m_Controller != null ? m_Controller.Behaviours : new StateMachineBehaviour[0];
        internal override int DefaultState => m_Controller != null ? m_Controller.DefaultState : 0;
        internal override float StateSpeed(int hash) => m_Controller != null ? m_Controller.StateSpeed(hash) : 1f;
        internal override float DefaultFloat(int id) => m_Controller != null ? m_Controller.DefaultFloat(id) : 0f;
        internal override bool SpeedMultiplier(int hash, out int parameter) { parameter = 0; return m_Controller != null && m_Controller.SpeedMultiplier(hash, out parameter); }
        internal override AnimationClip Effective(AnimationClip original)
        {
            int i = System.Array.FindIndex(OriginalClips, c => ReferenceEquals(c, original));
            return i >= 0 && m_Overrides[i] != null ? m_Overrides[i] : original;
        }

        int IndexOf(string name) => System.Array.FindIndex(OriginalClips, c => c != null && c.name == name);
    }

    /// <summary>
    /// Unity's AnimatorStateInfo also carries tagHash, loop and speedMultiplier and offers IsTag.
    /// None of these exist here.
    /// </summary>
    public struct AnimatorStateInfo
    {
        internal int m_ShortNameHash, m_FullPathHash;
        internal float m_NormalizedTime, m_Length, m_Speed;

        public int shortNameHash => m_ShortNameHash;
        public int fullPathHash => m_FullPathHash;
        public float normalizedTime => m_NormalizedTime;
        public float length => m_Length;
        public float speed => m_Speed;
        public bool IsName(string name)
        {
            int hash = Animator.StringToHash(name);
            return hash == m_ShortNameHash || hash == m_FullPathHash;
        }
    }

    /// <summary>
    /// Unity's AnimatorClipInfo also has a weight, which is absent here.
    /// </summary>
    public struct AnimatorClipInfo
    {
        internal AnimationClip m_Clip;
        public AnimationClip clip => m_Clip;
    }
}
