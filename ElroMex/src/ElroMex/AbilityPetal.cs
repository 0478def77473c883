/*
 * Shows twelve ability slots on four text labels, each label stacking three slots (i+4 on top, i
 * in the middle, i+8 at the bottom) and colouring each by its state. Each frame, UpdateMe derives
 * a slot's state from whether the ability can be cast and whether the slot falls inside the
 * four-wide window that starts at AbilityOffset. A coroutine started in OnEnable polls cooldowns
 * and rewrites names with a two-digit countdown. Both paths only set LabelsNeedUpdate, and the
 * label strings are rebuilt just when that flag is set. Awake must run before SetAbility, since it
 * allocates the three parallel twelve-slot arrays.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;

namespace ElroMex
{

    [RequireComponent(typeof(Animator))]
    public class AbilityPetal : MonoBehaviour , UpdaterInterface
    {

        // Constants
        public static readonly int X = 0;
        public static readonly int Y = 1;
        public static readonly int A = 2;
        public static readonly int B = 3;

        // State Colors
        enum ABILITYSTATE
        {
            INVISIBLE = 0,
            INACTIVE = 1,
            INACTIVEANDINVALID = 2,
            INVALID = 3,
            VALID = 4
        }
        /// <summary>
        /// Indexed by the integer value of ABILITYSTATE, so the entries must stay in enum order;
        /// INVISIBLE has zero alpha, so its text takes up lines in the label but is not seen.
        /// </summary>
        private static readonly string[] StateColors = new string[]
        {
            ColorUtility.ToHtmlStringRGBA(new Color(1f, 0.27f, 0.27f, 0f)),
            ColorUtility.ToHtmlStringRGBA(new Color(0.5f, 0.5f, 0.5f, 0.33f)),
            ColorUtility.ToHtmlStringRGBA(new Color(0.66f, 0.33f, 0.33f, 0.33f)),
            ColorUtility.ToHtmlStringRGBA(new Color(1f, 0.27f, 0.27f, 1f)),
            ColorUtility.ToHtmlStringRGBA(Color.white)
        };

        // Enable Updater
        public bool m_UseUpdate { get { return true; } }
        public bool m_UseFixedUpdate { get { return false; } }
        public bool m_UseLateUpdate { get { return false; } }

        // Props
        AbilityData[] Abilities
        { get; set; }
        ABILITYSTATE[] AbilityStates
        { get; set; }
        string[] AbilityNames
        { get; set; }
        bool LabelsNeedUpdate
        { get; set; }
        Animator Animator
        { get; set; }
        Lifebar Lifebar
        { get; set; }

        // Serialized
        [SerializeField] Text[] m_Labels;

        // Ref
        int m_AbilityOffset;

        public int AbilityOffset
        { 
            get => m_AbilityOffset; 
            set
            {
                if( value != m_AbilityOffset )
                {
                    // With twelve slots the offset is clamped to 0..8, so the window always covers
                    // four real slots; for example, setting 10 stores 8 and shows slots 8 to 11.
                    this.m_AbilityOffset = Mathf.Clamp( value, 0, Abilities.Length - 4);
                    LabelsNeedUpdate = true;
                }
            }
        }
        public bool Active
        {
            get => Animator.GetBool( "active" );
            set => Animator.SetBool( "active", value );
        }

        void Awake()
        {
            
            Abilities = new AbilityData[12];
            AbilityStates = new ABILITYSTATE[12];
            AbilityNames = new string[12];
            Animator = GetComponent<Animator>();
            Lifebar = GetComponentInParent<Lifebar>();
        }
        
        IEnumerator CheckCooldowns()
        {
            // Last cooldown value seen per slot; it starts at zero, so a slot already cooling down
            // is picked up on its first check.
            int[] cooldowns = new int[ Abilities.Length ];
            while (true)
            {
                for( int i = 0; i < Abilities.Length; i++ )
                {
                    // Only visible slots whose ability has a cast cooldown are checked, and a name
                    // is rebuilt only when the remaining cooldown changed since the last check.
                    if( AbilityStates[i] != ABILITYSTATE.INVISIBLE && Abilities[i].CastCooldown > 0 && cooldowns[i] != Abilities[i].CooldownRemaining )
                    {
                        LabelsNeedUpdate = true;
                        cooldowns[i] = Abilities[i].CooldownRemaining;
                        if( cooldowns[i] > 0 )
                        {
                            string name = Abilities[i].GetName();
                            // The remaining cooldown is padded to two digits, so 7 turns the name
                            // into the display name followed by " 07"; a null or empty name leaves
                            // just the countdown.
                            AbilityNames[i] = (string.IsNullOrEmpty( name ) ? "" : name) + " " + cooldowns[i].ToString( "00");
                        }
                        else
                        {
                            string name = Abilities[i].GetName();
                            AbilityNames[i] = string.IsNullOrEmpty( name ) ? "" : name;
                        }
                    }
                    // The yield sits inside the for loop, so one slot is checked per frame and a
                    // full pass over the twelve slots takes twelve frames.
                    yield return null;

                }
            }
        }
        void Start()
        {
            Active = true;
            LabelsNeedUpdate = true;
        }
        public void SetAbility( int button, AbilityData ability )
        {

            Abilities[button] = ability;
            // A null ability hides the slot and blanks its name; otherwise the slot starts
            // INACTIVE until the next UpdateMe works out its real state.
            AbilityStates[button] = ability == null ? ABILITYSTATE.INVISIBLE : ABILITYSTATE.INACTIVE;
            AbilityNames[button] = AbilityStates[button] == ABILITYSTATE.INVISIBLE ? "" : (string.IsNullOrEmpty(ability.DisplayName) ? "" : ability.DisplayName);
            LabelsNeedUpdate = true;

        }
        void OnEnable()
        {
            UpdateManager.AddItem(this);
            // Each enable starts a fresh coroutine with its own cooldown cache.
            StartCoroutine( CheckCooldowns() );
        }
        void OnDisable()
        {
            UpdateManager.RemoveItem(this);
        }
        public void UpdateMe()
        {
            for( int i = 0; i < 12; ++i )
            {
                if( AbilityStates[i] != ABILITYSTATE.INVISIBLE )
                {
                    // Only reached for visible slots, which SetAbility marks only when the ability
                    // is non-null, so Abilities[i] is set here.
                    if( Abilities[i].CanCast(Lifebar.controller ) )
                    {
                        
                        // With AbilityOffset 4, slots 4 to 7 become VALID and all others INACTIVE;
                        // the INVALID variants below follow the same window.
                        ABILITYSTATE test = i < AbilityOffset + 4 && i >= AbilityOffset ? ABILITYSTATE.VALID : ABILITYSTATE.INACTIVE;
                        if( AbilityStates[i] != test )
                        {
                            AbilityStates[i] = test;
                            LabelsNeedUpdate = true;
                        }
                    }
                    else
                    {
                        
                        ABILITYSTATE test = i < AbilityOffset + 4 && i >= AbilityOffset ? ABILITYSTATE.INVALID : ABILITYSTATE.INACTIVEANDINVALID;
                        if( AbilityStates[i] != test )
                        {
                            AbilityStates[i] = test;
                            LabelsNeedUpdate = true;
                        }
                    }
                }
            }
            // We dont want the GC doing work for us
            if( LabelsNeedUpdate )
            {
                // Label i packs three slots with "\n\r" between lines, so label 0 shows slot 4,
                // then slot 0, then slot 8.
                for( int i = 0; i < 4; ++i )
                {
                    m_Labels[i].text =
                        "<color=#" + StateColors[(int)AbilityStates[i + 4]] + ">" + AbilityNames[i + 4] + "</color>\n\r" +
                        "<color=#" + StateColors[(int)AbilityStates[i]] + ">" + AbilityNames[i] + "</color>\n\r" +
                        "<color=#" + StateColors[(int)AbilityStates[i + 8]] + ">" + AbilityNames[i + 8] + "</color>"
                    ;
                }
                LabelsNeedUpdate = false;
            }
        }
        public void FixedUpdateMe(){}
        public void LateUpdateMe(){}

    }

}
