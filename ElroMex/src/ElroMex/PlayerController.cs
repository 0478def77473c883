/*
 * Drives the player-controlled Character. Input comes from an InputHistory found in a parent, and
 * each fixed step it becomes movement, input flags and ECS joystick data. Player state is mirrored
 * onto the Lifebar HUD and onto MusicManager parameters. Awake loads the Lifebar and registers the
 * static Instance and Instances entry. OnEnable counts active players, assigns the input suffix,
 * enables inputs, binds abilities and starts the HoldForMorph coroutine. Monster form is gated by
 * XP, and the form itself only flips when the animator calls EVENT_TRANSFORM_HUD, so animation
 * rather than input decides the switch.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UEInput = UnityEngine.Input;
using UnityEngine.SceneManagement;
using UnityEngine.InputSystem.Controls;
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;

using Unity.Entities;
using Unity.Transforms;
using Unity.Mathematics;

using ElroMex.Interactables;
using Com.LuisPedroFonseca.ProCamera2D;
using Math = Unity.Mathematics.math;
using static Unity.Mathematics.math;
using ElroMex.Components;

namespace ElroMex
{
    
    public class PlayerController : Character
    {
        /// <summary>
        /// Overwritten in every Awake, so with several players it refers to the one that woke last.
        /// </summary>
        public static PlayerController Instance { get; private set; }
        /// <summary>
        /// Hides the base Instances with `new`. Awake keys it by m_ID, so a later player with the
        /// same id replaces the earlier entry.
        /// </summary>
        public static new Dictionary<CharacterID, Character> Instances { get; private set; } = new Dictionary<CharacterID, Character>();

        /// <summary>
        /// Threshold for CanTransform and divisor for MonsterProgress and for the XP gained from
        /// damage; a zero here turns those float divisions into infinity or NaN.
        /// </summary>
        public int m_XpToTransform;
        /// <summary>
        /// Fraction of MaxHealth restored on becoming the monster, capped at MaxHealth: with 0.25,
        /// MaxHealth 80 and health 70, health becomes min(80, 90) = 80.
        /// </summary>
        public float m_HealOnTransform;
        public GameObject m_DisguiseBreak;

        #region Transform

        /// <summary>
        /// One static instance shared by every player and reused on each pass of MorphWhenReady's
        /// retry loop.
        /// </summary>
        static WaitForSeconds m_WaitASecond = new WaitForSeconds(1);

        /// <summary>
        /// Flipped by the HideHUD input in UpdateMe; while false, SpawnTutorialTip returns null, so
        /// no tooltips appear.
        /// </summary>
        public bool HUDVisible { get; private set; } = true;

        private Lifebar m_Lifebar;
        /// <summary>
        /// Four placeholder abilities that fill Lifebar slots 0-3; Awake sets only their
        /// DisplayName.
        /// </summary>
        private AbilityData[] m_StockAbilities = new AbilityData[4];
        private InputHistory m_Input;
        
        /// <summary>
        /// Holds boxed values: per-ability cast counts keyed by DisplayName, plus
        /// "waves_completed". CastAbility unboxes with an int cast, so an ability key must always
        /// hold an int.
        /// </summary>
        private Dictionary<string, object> m_PlayerStats = new Dictionary<string, object>();

        [SerializeField] AbilityData[] m_PrisonerAbilities;
        [SerializeField] AbilityData[] m_MonsterAbilities;

        /// <summary>
        /// Built once in Awake and yielded by MorphWhenReady each time it waits for a state where
        /// the loadout trigger can take effect.
        /// </summary>
        private WaitUntil m_YieldUntilMorphReady;

        public override bool m_UseUpdate { get => true; }

        /// <summary>
        /// IsConcealed is refreshed before the change check, so it is rewritten even when the value
        /// is unchanged. Losing a disguise resets the Lifebar to the current loadout name and
        /// spawns the disguise-break effect, tinted with ActivePalette when it has AssignPalette.
        /// </summary>
        public override bool IsDisguised
        {
            get => base.IsDisguised;
            set
            {
                MusicManager.Parameters.IsConcealed = (value || IsInvisible) ? 1 : 0;
                if (value != IsDisguised)
                {
                    base.IsDisguised = value;
                    if (value == false)
                    {
                        m_Lifebar.ChangedLoadout(m_Loadouts[m_CurrentLoadoutIndex].name);
                        Instantiate(m_DisguiseBreak, transform, false)?.GetComponent<AssignPalette>()?.SetPalette(ActivePalette);
                    }
                }
            }
        }

        /// <summary>
        /// IsConcealed is 1 while either flag is set; it is built from the incoming value and the
        /// current IsDisguised.
        /// </summary>
        public override bool IsInvisible 
        {
            get => base.IsInvisible;
            set
            {
                MusicManager.Parameters.IsConcealed = (value || IsDisguised) ? 1 : 0;
                base.IsInvisible = value;
            }
        }

        /// <summary>
        /// MonsterProgress is not clamped here: 50 of 100 XP gives 0.5, and XP above the threshold
        /// gives more than 1.
        /// </summary>
        public override float CurrentXP
        {
            get => base.CurrentXP;
            set
            {
                base.CurrentXP = value;
                MusicManager.Parameters.MonsterProgress = CurrentXP / m_XpToTransform;
            }
        }

        /// <summary>
        /// Keeps the music PlayerForm parameter in step: 1 only for MONSTER, 0 for every other ID.
        /// </summary>
        public override CharacterID CharacterID 
        { 
            get => base.CharacterID; 
            protected set
            {
                base.CharacterID = value;
                MusicManager.Parameters.PlayerForm = value == CharacterID.MONSTER ? 1 : 0;
            }
        }

        /// <summary>
        /// Seconds since the last hit with positive damage. FixedUpdateMe advances it and
        /// OnHitReceived resets it.
        /// </summary>
        public float DamageTakenTimer { get; protected set; }
        #endregion

        /// <summary>
        /// The key count lives on the Lifebar rather than on this component.
        /// </summary>
        public override int Keys { get => m_Lifebar.NumKeys; set => m_Lifebar.NumKeys = value; }
        public override bool CanTransform { get => CharacterID != CharacterID.MONSTER && CurrentXP >= m_XpToTransform; }
        public Lifebar Lifebar { get => m_Lifebar; }
        public InputHistory InputDevice { get => m_Input; }

        /// <summary>
        /// Gates the input reading in FixedUpdateMe and, with PauseMenu.IsOpen, whether the pause
        /// input is acted on.
        /// </summary>
        private bool m_InputsEnabled;

        /// <summary>
        /// Shared by all players. OnEnable increments it before use and OnDisable decrements it; it
        /// gives the input suffix and the Lifebar offset.
        /// </summary>
        static int m_ActivePlayers = 0;

        TutorialTip ActiveTooltip { get; set; }
        
        IInteractable m_Interactable;

        private float m_HorizontalCameraVelocity;
        /// <summary>
        /// Smoothed offset carried between calls of UpdateCameraOffset and lerped toward a new aim
        /// each time.
        /// </summary>
        private Vector2 m_CameraOffset;

        /// <summary>
        /// Acts only on a change. The old tooltip is cleared if there was an interactable and a
        /// live tooltip. A new tooltip with unbounded duration spawns half a unit above the body;
        /// it can be null while the HUD is hidden. The Lifebar is told of the new value, null
        /// included.
        /// </summary>
        public override IInteractable CurrentInteractable 
        { 
            get => m_Interactable; 
            set
            {
                if (value != m_Interactable)
                {
                    if (m_Interactable != null && ActiveTooltip)
                    {
                        ActiveTooltip.Clear();
                    }
                    if (value != null)
                    {
                        ActiveTooltip = SpawnTutorialTip(m_BodySize.y + 0.5f, value.Label, 8388608, float.MaxValue);
                    }
                    m_Interactable = value;
                    m_Lifebar.AssignInteractable(value);
                }
            }
        }

        /// <summary>
        /// The hound form adds suspicious activity for every team but the filter's exclusion after
        /// the base interaction.
        /// </summary>
        protected override void Interact()
        {
            base.Interact();
            if (CharacterID == CharacterID.HOUND)
            {
                CreateSuspiciousActivity(Components.SuspiciousActivity.TEAMFILTER.ALL_BUT, false, .5f, .5f);
            }
        }

        /// <summary>
        /// The Lifebar is created and ClassType is set before base.Awake, so overrides that touch
        /// m_Lifebar (Keys, SetAbility, IsDisguised) find an instance if base code reaches them.
        /// The Lifebar starts active only when this component is enabled; OnEnable activates it
        /// otherwise.
        /// </summary>
        protected override void Awake()
        {
            Instance = this;
            
            m_Lifebar = Resources.Load<Lifebar>("UI/Lifebar");
            m_Lifebar = Instantiate(m_Lifebar);

            ClassType = CLASSTYPE.PLAYER;
            base.Awake();

            Instances[m_ID] = this;

            m_Input = GetComponentInParent<InputHistory>();

            // True only when grounded, not hanging on a ledge, and the layer-0 state's short name
            // hash matches an entry of State.Ready; the loop stops at the first match.
            m_YieldUntilMorphReady = new WaitUntil(() =>
            {
                int shortname = m_Animator.GetCurrentAnimatorStateInfo(0).shortNameHash;
                bool equal = false;
                for (int i = 0; i < State.Ready.Length && !equal; i++)
                {
                    equal |= shortname == State.Ready[i];
                }
                return Grounded && !LedgeCaught && equal;
            }
            );

            m_StockAbilities[0] = ScriptableObject.CreateInstance<AbilityData>();
            m_StockAbilities[1] = ScriptableObject.CreateInstance<AbilityData>();
            m_StockAbilities[2] = ScriptableObject.CreateInstance<AbilityData>();
            m_StockAbilities[3] = ScriptableObject.CreateInstance<AbilityData>();

            m_StockAbilities[0].DisplayName = "Basic Attack";
            m_StockAbilities[1].DisplayName = "Heavy Attack";
            m_StockAbilities[2].DisplayName = "Jump";
            m_StockAbilities[3].DisplayName = "Dodge";

            CanStalk = true;
            ProgressionSelections.ApplyPassives(this);
            Hooks.OnLoadoutChange?.Invoke();
            m_Lifebar.Seed(this);
            // Mirrors the component's enabled flag so a disabled player shows no HUD until
            // OnEnable.
            m_Lifebar.gameObject.SetActive(enabled);

            Analytics.PlayerStartLevel(this);
        }

        public void ReseedLifebar()
        {
            m_Lifebar.Seed(this);
        }

        /// <summary>
        /// Music parameters are reset for a fresh life. The counter is incremented before Assign,
        /// so the first player gets suffix "_1" and the second "_2". Each extra player shifts its
        /// Lifebar by 8, so a third player gets an offset of 16. BindAbilities(true) also runs
        /// Awake on every candidate ability.
        /// </summary>
        protected override void OnEnable()
        {
            base.OnEnable();
            MusicManager.Parameters.PlayerDead = 0;
            MusicManager.Parameters.PlayerForm = 0;
            MusicManager.Parameters.LevelComplete = 0;
            MusicManager.Parameters.InMenu = 0;
            m_ActivePlayers++;
            m_Input.Assign("_" + m_ActivePlayers);
            
            EnableInputs();

            m_Lifebar.gameObject.SetActive(true);
            if (m_ActivePlayers > 1)
            {
                m_Lifebar.Offset((m_ActivePlayers - 1) * 8);                
            }
            BindAbilities(true);
            StartCoroutine(HoldForMorph());
        }

        /// <summary>
        /// Runs for as long as the coroutine lives and polls every two fixed steps. While transform
        /// is held and allowed, three phases loop. Charging sets MorphMultiplier and rumble by
        /// animation progress. In Intro the multiplier is 1 and rumble fades. In Outro the
        /// multiplier is -1, and pressing transform again sets recharge to restart charging. Each
        /// wait is one fixed step, so the rumble timer counts down by fixedDeltaTime.
        /// </summary>
        IEnumerator HoldForMorph()
        {
            while (true)
            {
                while (CanTransform && InputState.HasFlag(INPUTFLAG.TRANSFORM))
                {
                    bool recharge = true;
                    while (recharge)
                    {
                        recharge = false;
                        float tickTime = 0.33f;
                        float tock = 0;
                        while (InputState.HasFlag(INPUTFLAG.TRANSFORM) && CurrentAnimatorStateID() != State.Intro)
                        {
                            int currentState = CurrentAnimatorStateID();
                            bool outro = currentState == State.Outro;
                            // Outside Outro, progress is fixed at 0.025, so the multiplier clamps
                            // to 0.33 and the rumble strength is lerp(0.33, 0.66, 0.025) ≈ 0.338.
                            float progress = outro ? Animator.GetCurrentAnimatorStateInfo(0).normalizedTime : 0.025f;
                            Animator.SetFloat(Property.Float.MorphMultiplier, clamp(progress, 0.33f, 1));
                            if (InputDevice)
                            {
                                if ((tock -= Time.fixedDeltaTime) <= 0)
                                {
                                    float bzzz = lerp(0.33f, 0.66f, progress);
                                    InputDevice.Rumble(bzzz, bzzz, 98, .125f);
                                    // The next pulse comes sooner as progress grows: at progress
                                    // 0.5 the strength is 0.495 and the wait is lerp(0.33, 0.0825,
                                    // 0.5) ≈ 0.206 s.
                                    tock = lerp(tickTime, tickTime / 4, progress);
                                }
                                InputDevice.SetLightColor(Color.red * progress);
                            }
                            // The transform press is forwarded only from a Ready state outside
                            // Outro and only while still allowed, so repeated steps keep sending
                            // it until Intro begins.
                            if ((!outro) && CanTransform && State.Ready.Contains(currentState))
                            {
                                InputListener(INPUTFLAG.TRANSFORM);
                            }
                            yield return new WaitForFixedUpdate();
                        }
                        while (CurrentAnimatorStateID() == State.Intro)
                        {
                            Animator.SetFloat(Property.Float.MorphMultiplier, 1);
                            if (InputDevice)
                            {
                                // Rumble strength runs from 10 at the start of Intro toward 0 at
                                // its end, and the light dims with it.
                                float progress = 1 - Animator.GetCurrentAnimatorStateInfo(0).normalizedTime;
                                InputDevice.Rumble((progress) * 10, 0, 98, 0.25f);
                                InputDevice.SetLightColor(Color.red * progress);
                            }
                            yield return new WaitForFixedUpdate();
                        }
                        while (CurrentAnimatorStateID() == State.Outro)
                        {
                            if (InputState.HasFlag(INPUTFLAG.TRANSFORM))
                            {
                                // A new press during Outro leaves this loop and reruns the
                                // charging phase, because recharge keeps the enclosing loop going.
                                recharge = true;
                                break;
                            }
                            Animator.SetFloat(Property.Float.MorphMultiplier, -1);
                            if (InputDevice)
                            {
                                float progress = Animator.GetCurrentAnimatorStateInfo(0).normalizedTime;
                                InputDevice.Rumble((progress) * 0.25f, (progress) * 0.25f, 98, 0.125f);
                                InputDevice.SetLightColor(Color.red * (1 - progress));
                            }
                            yield return new WaitForFixedUpdate();
                        }
                    }
                    yield return new WaitForFixedUpdate();
                    yield return new WaitForFixedUpdate();
                }
                yield return new WaitForFixedUpdate();
                yield return new WaitForFixedUpdate();
            }
        }

        /// <summary>
        /// Returns null while the HUD is hidden, so callers must accept a missing tooltip.
        /// </summary>
        public override TutorialTip SpawnTutorialTip(float yOffset, string text, int button, float duration, bool alternateTransform = false)
        {
            if (!HUDVisible)
            {
                return null;
            }
            return base.SpawnTutorialTip(yOffset, text, button, duration, alternateTransform);
        }

        /// <summary>
        /// Lifebar slots 0-3 hold the stock abilities, so equipped index i shows in Lifebar slot i
        /// + 4: index 0 goes to 4 and index 7 goes to 11.
        /// </summary>
        public override void SetAbility(int index, AbilityData ability)
        {
            m_Lifebar.SetAbility(index + 4, ability);
            base.SetAbility(index, ability);
        }

        /// <summary>
        /// With callAwake, every candidate list (prisoner, monster and both progression lists) is
        /// gathered once so Awake runs on each non-null ability. The list is then rebuilt for the
        /// current loadout. In a scene named with "Test", or in the editor with no purchases, a
        /// loadout whose progression list is empty or all null falls back to the serialized
        /// defaults. Otherwise it takes the progression list.
        /// </summary>
        public void BindAbilities(bool callAwake = false)
        {
            if (callAwake)
            {
                m_EquippedAbilities.Clear();
                m_EquippedAbilities.AddRange(m_PrisonerAbilities);
                m_EquippedAbilities.AddRange(m_MonsterAbilities);
                m_EquippedAbilities.AddRange(ProgressionSelections.Abilities[0]);
                m_EquippedAbilities.AddRange(ProgressionSelections.Abilities[1]);
                for (int i = 0; i < m_EquippedAbilities.Count; i++)
                {
                    if (m_EquippedAbilities[i] != null)
                    {
                        m_EquippedAbilities[i].Awake();
                    }
                }
            }
            m_EquippedAbilities.Clear();
            if (SceneManager.GetActiveScene().name.Contains("Test") || (Application.isEditor && ProgressionSelections.PurchasedAbilities.Count == 0))
            {
                switch (m_CurrentLoadoutIndex)
                {
                    case 0:
                        if (m_PrisonerAbilities.Length > 0 && (ProgressionSelections.Abilities[0].Count == 0 || ProgressionSelections.Abilities[0].All((data) => data == null)))
                        {
                            m_EquippedAbilities.AddRange(m_PrisonerAbilities);
                            CanStalk = true;
                            break;
                        }
                        else { goto default; }
                    case 1:
                        if (m_MonsterAbilities.Length > 0 && (ProgressionSelections.Abilities[1].Count == 0 || ProgressionSelections.Abilities[1].All((data) => data == null)))
                        {
                            m_EquippedAbilities.AddRange(m_MonsterAbilities);
                            break;
                        }
                        else { goto default; }
                    default:
                        m_EquippedAbilities.AddRange(ProgressionSelections.Abilities[m_CurrentLoadoutIndex]);
                        break;
                }
            }
            else
            {
                m_EquippedAbilities.AddRange(ProgressionSelections.Abilities[m_CurrentLoadoutIndex]);
            }
            m_Lifebar.SetAbility(0, m_StockAbilities[0]);
            m_Lifebar.SetAbility(1, m_StockAbilities[1]);
            m_Lifebar.SetAbility(2, m_StockAbilities[2]);
            m_Lifebar.SetAbility(3, m_StockAbilities[3]);
            // Only the first eight equipped abilities reach the Lifebar; with three equipped,
            // slots 4-6 are set and slots 7-11 are cleared by the last loop.
            for (int i = 0; i < m_EquippedAbilities.Count && i < 4; i++)
            {
                SetAbility(i, m_EquippedAbilities[i]);
            }
            for (int i = 4; i < m_EquippedAbilities.Count && i < 8; i++)
            {
                SetAbility(i, m_EquippedAbilities[i]);
            }
            for (int i = m_EquippedAbilities.Count; i < 8; i++)
            {
                m_Lifebar.SetAbility(i + 4, null);
            }
            OnLoadoutChange(m_Loadouts[m_CurrentLoadoutIndex].name);
            Hooks.OnBindAbilities?.Invoke();
        }
        public void OnLoadoutChange(string name)
        {
            m_Lifebar.ChangedLoadout(name);
        }

        /// <summary>
        /// The count drops before base.OnDisable. Unity's null comparison also treats a destroyed
        /// Lifebar as null, which covers teardown.
        /// </summary>
        protected override void OnDisable()
        {
            m_ActivePlayers--;
            base.OnDisable();
            DisableInputs();
            if (m_Lifebar != null && m_Lifebar.gameObject != null)
            {
                m_Lifebar.gameObject.SetActive(false);
            }
        }

        protected override void Start()
        {
            base.Start();
        }

        /// <summary>
        /// Pause is acted on only while inputs are enabled or the menu is already open.
        /// DisableInputs and EnableInputs are handed to PauseMenu.Toggle as its callbacks.
        /// </summary>
        public override void UpdateMe()
        {
            if (m_Input.Pause)
            {
                if (m_InputsEnabled || PauseMenu.IsOpen)
                {
                    PauseMenu.Toggle(DisableInputs, EnableInputs);
                }
            }
            // Read once per frame: HideHUD holds only for the frame H is released.
            if (m_Input.HideHUD)
            {
                // HUDVisible takes the new active state of the Lifebar, so tooltips and the bar
                // stay in step.
                m_Lifebar.gameObject.SetActive(HUDVisible = !m_Lifebar.gameObject.activeSelf);
            }
            base.UpdateMe();
            // LosState stays 1 until 0.5 s pass with no InLineOfSight call; only a fully drained
            // timer shows 0.
            m_LineOfSightTime = clamp(m_LineOfSightTime - Time.deltaTime, 0, 1);
            m_Lifebar.LosState = m_LineOfSightTime == 0 ? 0 : 1;
            UpdateCameraOffset();
        }

        float m_LineOfSightTime;
        /// <summary>
        /// Each call refills the timer, so a caller repeating it at least every half second keeps
        /// LosState at 1.
        /// </summary>
        public void InLineOfSight()
        {
            m_LineOfSightTime = .5f;
        }

        public override void FixedUpdateMe()
        {
            // The left floor is taken before the += runs, so the hook fires when a whole second is
            // crossed: 2.98 + 0.02 gives floors 2 and 3 and passes 3.
            if (floor(DamageTakenTimer) != floor(DamageTakenTimer += Time.fixedDeltaTime))
            {
                Hooks.OnNoDamageTaken?.Invoke(Mathf.FloorToInt(DamageTakenTimer));
            }

            if (m_InputsEnabled)
            {
                if (!IsEthereal)
                {
                    float move = m_Input.Movement.x;
                    // A reversal passes through zero for one step: a previous 0.8 and a new -0.8
                    // give 0, and the next step accepts -0.8 because the previous value is then 0.
                    m_JoystickInput.x = (sign(move) == sign(m_JoystickInput.x)) ? move : (m_JoystickInput.x == 0) ? move : 0;
                    m_JoystickInput.y = -m_Input.Movement.y;

                    float xAbs = abs(m_JoystickInput.x);

                    // xAbs is taken before this dead zone, so the crouch test below sees the raw
                    // magnitude.
                    if (xAbs < 0.15f) { m_JoystickInput.x = 0; }

                    if (CanStalk)
                    {
                        // Stalking is requested for gentle input (magnitude up to 0.75) or while
                        // SPECIAL is held; without stalking, horizontal input becomes a digital
                        // ±1.
                        bool crouch = xAbs <= 0.75f || m_Input.CurrentState.HasFlag(INPUTFLAG.SPECIAL);
                        SwapStalk(crouch);
                    }
                    else if (m_JoystickInput.x > 0.15f)
                    {
                        m_JoystickInput.x = 1;
                    }
                    else if (m_JoystickInput.x < -0.15f)
                    {
                        m_JoystickInput.x = -1;
                    }
                    if (IsStalking)
                    {
                        m_JoystickInput.x = clamp(m_JoystickInput.x * m_StalkMovementModifier, StalkSpeedCap * -1, StalkSpeedCap);
                    }
                }
                m_JoystickInput.x *= Stats.MovementSpeedBonus.Multiplier;

                InputState = m_Input.CurrentState;
                // Shift flags pick the shown ability page: LSHIFT wins over RSHIFT and gives
                // offset 4, RSHIFT gives 8, and neither gives 0.
                if (InputState.HasFlag(INPUTFLAG.LSHIFT))
                {
                    m_Lifebar.AbilityOffset = 4;
                }
                else if (InputState.HasFlag(INPUTFLAG.RSHIFT))
                {
                    m_Lifebar.AbilityOffset = 8;
                }
                else
                {
                    m_Lifebar.AbilityOffset = 0;
                }
                // For keyboard and mouse the component-wise product keeps only the negated
                // vertical camera axis, (0, -y); other devices send the processed stick.
                this.SetEntityData_Unsafe(new JoystickData { Value = InputDevice.ActiveInputDevice == InputHistory.INPUTTYPE.KBM ? InputDevice.Camera * new float2(0, -1) : (float2)m_JoystickInput });
            }
            else
            {
                m_JoystickInput = Vector2.zero;
                InputState = 0;
                m_Lifebar.AbilityOffset = 0;
            }

            UpdateDirection();

            // The monster drains 3.334 XP per second, so a full 100 lasts about 30 s. MorphToHuman
            // sets XP to 0, which stops the drain from repeating.
            if (CharacterID == CharacterID.MONSTER && CurrentXP > 0)
            {
                CurrentXP -= Time.fixedDeltaTime * 3.334f;
                if (CurrentXP <= 0)
                {
                    MorphToHuman();
                }
            }

            base.FixedUpdateMe();
        }
        
        /// <summary>
        /// Subscribes to input and device changes, then applies the current device at once so the
        /// Lifebar shows the right glyphs before any change arrives.
        /// </summary>
        public virtual void EnableInputs()
        {
            m_InputsEnabled = true;
            m_Input.Subscribe(InputListener, InputChanged);
            m_Input.OnActiveDeviceChange += InputDeviceChange;
            InputDeviceChange(m_Input.ActiveInputDevice);
            Cursor.lockState = CursorLockMode.Confined;
            Cursor.visible = false;
            if (m_Lifebar != null)
            {
                m_Lifebar.Crossfade(0, 1, .25f);
            }
        }
        
        /// <summary>
        /// Mirrors EnableInputs: it releases the cursor and fades the Lifebar out over 0.25 s.
        /// </summary>
        public virtual void DisableInputs()
        {
            m_InputsEnabled = false;
            m_Input.Unsubscribe(InputListener, InputChanged);
            m_Input.OnActiveDeviceChange -= InputDeviceChange;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            if (m_Lifebar != null)
            {
                m_Lifebar.Crossfade(1, 0, .25f);
            }
        }

        void InputDeviceChange(InputHistory.INPUTTYPE deviceType)
        {
            if (m_Lifebar != null)
            {
                m_Lifebar.SetDevice(deviceType);
            }
        }

        /// <summary>
        /// Fades only a bar that is at least 0.99 visible, so a bar already faded or fading is left
        /// alone.
        /// </summary>
        public void HideUI()
        {
            if (m_Lifebar.Alpha >= 0.99f)
            {
                m_Lifebar.Crossfade(1, 0, 0.25f);
            }
        }

        /// <summary>
        /// The larger of half the stick and the camera input wins on each axis. Horizontal aim is
        /// squared with its sign kept and scaled by 10, so 0.5 gives 2.5 and 1 gives 10. Vertical
        /// is linear times 6. Each call moves fixedDeltaTime * 2 of the way, 4% at 0.02.
        /// </summary>
        protected virtual void UpdateCameraOffset()
        {
            if (ProCamera2D.Exists)
            {
                ProCamera2D cam = ProCamera2D.Instance;

                // The clamp allows up to 1.5 because the speed bonus in FixedUpdateMe can push the
                // stick past 1.
                float2 joyClamped = clamp(m_JoystickInput, -1.5f, 1.5f);

                float aimX = abs(joyClamped.x * 0.5f) > abs(m_Input.Camera.x) ? joyClamped.x * 0.5f : m_Input.Camera.x;
                // The stick's y was negated in FixedUpdateMe, so negating it here restores the
                // movement sign.
                float aimY = abs(joyClamped.y * 0.5f) > abs(m_Input.Camera.y) ? -joyClamped.y * 0.5f : m_Input.Camera.y;

                m_CameraOffset = new Vector2
                (
                    Mathf.Lerp(m_CameraOffset.x, aimX * abs(aimX) * 10, Time.fixedDeltaTime * 2),
                    Mathf.Lerp(m_CameraOffset.y, aimY * 6, Time.fixedDeltaTime * 2)
                );
                cam.OffsetX = m_CameraOffset.x;
                cam.OffsetY = m_CameraOffset.y;
            }
        }

        /// <summary>
        /// A monster with XP gains 1 per landed hit, which offsets the per-second drain. Strength 3
        /// or more rumbles the first motor, and below 3 the second. A hit target with an entity is
        /// recorded as Accuse for 1.5 s.
        /// </summary>
        public override void OnAttackHit(float atkStrength, float apgain, Character to = null)
        {
            if (CharacterID == CharacterID.MONSTER && CurrentXP > 0)
            {
                CurrentXP += 1;
            }
            base.OnAttackHit(atkStrength, apgain, to);
            if (atkStrength >= 3)
            {
                InputDevice.Rumble(2, 0, 1, 0.15f);
            }
            else
            {
                InputDevice.Rumble(0, 2, 1, 0.15f);
            }
            EVENT_SHAKE_CAMERA_ONLY(0);
            if (to && to.GetEntity(out var toE, out var toEM))
            {
                this.UpdateEntityData(new Accuse { Duration = 1.5f, Value = toE });
            }
        }
        /// <summary>
        /// Follows OnAttackHit with weaker rumble (1.5) and no Accuse.
        /// </summary>
        public override void OnAttackGuarded(float atkStrength)
        {
            if (CharacterID == CharacterID.MONSTER && CurrentXP > 0)
            {
                CurrentXP += 1;
            }
            base.OnAttackGuarded(atkStrength);
            if (atkStrength >= 3)
            {
                InputDevice.Rumble(1.5f, 0, 1, 0.1f);
            }
            else
            {
                InputDevice.Rumble(0, 1.5f, 1, 0.1f);
            }
            EVENT_SHAKE_CAMERA_ONLY(0);
        }
        /// <summary>
        /// Same pattern as OnAttackGuarded, with rumble strength 1.
        /// </summary>
        public override void OnGuardReceived(Vector3 attackerPosition, Vector2 force, float atkStrength)
        {
            if (CharacterID == CharacterID.MONSTER && CurrentXP > 0)
            {
                CurrentXP += 1;
            }
            base.OnGuardReceived(attackerPosition, force, atkStrength);
            if (atkStrength >= 3)
            {
                InputDevice.Rumble(1, 0, 1, 0.1f);
            }
            else
            {
                InputDevice.Rumble(0, 1, 1, 0.1f);
            }
            EVENT_SHAKE_CAMERA_ONLY(0);
        }
        /// <summary>
        /// XP is added before base.OnHitReceived. In human form it adds (dmg / MaxHealth) * half
        /// the threshold: 20 damage with MaxHealth 100 and threshold 100 adds 10. Taking twice
        /// MaxHealth in damage therefore fills it. With SuperPoise there is no shake and rumble
        /// drops to 0.5. A hit taken while disguised accuses the attacker for 10 s.
        /// </summary>
        public override void OnHitReceived(float dmg, float str, Vector2 force, Character from = null)
        {
            if (dmg > 0)
            {
                DamageTakenTimer = 0;
            }
            if (CharacterID != CharacterID.MONSTER)
            {
                CurrentXP += (dmg / MaxHealth) * (m_XpToTransform / 2.0f);
            }
            else if (CurrentXP > 0)
            {
                CurrentXP += 1;
            }
            base.OnHitReceived(dmg, str, force, from);
            if (!SuperPoise)
            {
                EVENT_SHAKE_CAMERA_ONLY(0);
                if (str >= 3)
                {
                    InputDevice.Rumble(2, 0, 1, 0.1f);
                }
                else
                {
                    InputDevice.Rumble(0, 2, 1, 0.1f);
                }
            }
            else if (str >= 3)
            {
                InputDevice.Rumble(0.5f, 0, 1, 0.1f);
            }
            else
            {
                InputDevice.Rumble(0, 0.5f, 1, 0.1f);
            }
            if (from && IsDisguised && from.GetEntity(out var fromE, out var fromEM))
            {
                this.UpdateEntityData(new Accuse { Duration = 10f, Value = fromE });
            }
        }

        public bool AnalyticsStatsSubmitted { get; set; }

        /// <summary>
        /// The music flag is set every time, but analytics are sent only once while
        /// AnalyticsStatsSubmitted is false.
        /// </summary>
        public void LevelComplete()
        {
            MusicManager.Parameters.LevelComplete = 1;
            if (!AnalyticsStatsSubmitted)
            {
                Analytics.PlayerCompleteLevel(this);
                AnalyticsStatsSubmitted = true;
            }
        }

        public void WaveComplete(int i)
        {
            m_PlayerStats["waves_completed"] = i;
        }

        public void BlackOut()
        {
            m_Lifebar.BlackOut();
        }
        public void CancelDeath()
        {

        }

        /// <summary>
        /// Time is frozen while the prompt shows; its callback restores input and sets timeScale to
        /// 1 whatever it was before.
        /// </summary>
        public void Prompt(Sprite sprite)
        {
            DisableInputs();
            Time.timeScale = 0;
            TutorialPrompt.Create(sprite, delegate { EnableInputs(); Time.timeScale = 1; });
        }

        /// <summary>
        /// Waits for the base bleed coroutine to finish before marking the player dead in music and
        /// on the Lifebar.
        /// </summary>
        protected override IEnumerator Bleed(bool waitForGround = true)
        {
            yield return base.Bleed(waitForGround);
            MusicManager.Parameters.PlayerDead = 1;
            m_Lifebar.Die();
        }

        /// <summary>
        /// Counts successful casts by DisplayName; a null result from the base adds nothing.
        /// </summary>
        protected override AbilityData CastAbility(int id)
        {
            AbilityData abilityData = base.CastAbility(id);
            if (abilityData != null)
            {
                if (m_PlayerStats.TryGetValue(abilityData.DisplayName, out object time))
                {
                    m_PlayerStats[abilityData.DisplayName] = (int)time + 1;
                }
                else
                {
                    m_PlayerStats.Add(abilityData.DisplayName, 1);
                }
            }
            return abilityData;
        }

        #region animation events
        /// <summary>
        /// Raised by animation clips. Outside Intro or Outro it only logs the clip names. Otherwise
        /// a negative state speed yields ID 0 and any other speed 1. Only when the result is
        /// MONSTER is health restored and the morale event scheduled.
        /// </summary>
        void EVENT_TRANSFORM_HUD()
        {
            int nameHash = m_Animator.GetCurrentAnimatorStateInfo(0).shortNameHash;
            if (nameHash != State.Intro && nameHash != State.Outro)
            {
                AnimatorClipInfo[] info = m_Animator.GetCurrentAnimatorClipInfo(0);
                for (int i = 0; i < info.Length; i++)
                {
                    Debug.LogError(info[i].clip.name + " just called HUD_TRANSFORM, for what purpose?");
                }
            }
            else
            {
                m_Lifebar.Transform();
                CharacterID = (CharacterID)(m_Animator.GetCurrentAnimatorStateInfo(0).speed < 0 ? 0 : 1);
                if (CharacterID != CharacterID.MONSTER)
                {
                    return;
                }

                m_Health = Mathf.Min(MaxHealth, m_Health + MaxHealth * m_HealOnTransform);

                // Invoke finds InvokeTransformEvent by its string name one second later, so
                // renaming that method breaks this call silently.
                Invoke("InvokeTransformEvent", 1);
            }
        }

        /// <summary>
        /// Checks in order. A door hit within 3 units ahead on layer mask 1 raises a sound
        /// notification instead of an accusation. Next comes an existing Accuse target. Otherwise
        /// it uses the first opposing-team character returned by SeekPlatform within 10.
        /// </summary>
        void EVENT_ACCUSE_TARGET(float suspicionRaise)
        {
            var selfTeam = GetEntityData<Team>().Value;

            void Accuse(Entity target, float raise)
            {
                CreateSuspiciousActivity(target, SuspiciousActivity.TEAMFILTER.NONE_BUT, true, raise, raise);
            }

            RaycastHit2D hit;
            if (Physics2D.RaycastNonAlloc(m_RigidBody.position, new Vector2(Facing.Value, 0), m_RaycastResults, 3f, 1) > 0 && (hit = m_RaycastResults[0]).transform.GetComponentInChildren<Door>())
            {
                GetEntity(out var self, out var esm);

                var soundNotif = new SoundNotification
                {
                    Flags = SoundNotification.FLAGS.SUSPICIOUS | SoundNotification.FLAGS.COME_HERE,
                    Owner = self,
                    Range = 15,
                    Target = new TargetData(self),
                    Team = HasEntityData<DisguiseData>() ? GetEntityData<DisguiseData>().Team : GetEntityData<Team>().Value,
                    LastKnownLocation = new Components.LastKnownTargetLocationData
                    {
                        Direction = new float2(Facing.Value, 0),
                        Location = GetEntityData<Location>(),
                        Position = GetEntityData<Position>().Value.xy
                    }
                };
                CastAlertableAudio(soundNotif, 0.25f, gizmoOnly: false);
                return;
            }
            if (HasEntityData<Accuse>())
            {
                Accuse(GetEntityData<Accuse>().Value, suspicionRaise);
                return;
            }
            if (NavigationSystem.instance.SeekPlatform(GetEntityData<Location>(), Facing.Value, 10, out var results))
            {
                for (int i = 0, k = results.characters.Length; i < k; i++)
                {
                    if (results.characters[i].team.Value != selfTeam)
                    {
                        Accuse(results.characters[i].entity, suspicionRaise);
                        break;
                    }
                }
            }
            // The early returns above never create results, so only this path disposes them.
            results.Dispose();
        }
        void InvokeTransformEvent()
        {
            CastMoraleEvent(-25, MoraleEvent.CONDITION.NEED_LOS | MoraleEvent.CONDITION.OPPOSING_TEAM | MoraleEvent.CONDITION.TRANSFORM, 15);
        }
        #endregion

        /// <summary>
        /// Only living minions are flagged for destruction and sent the loadout trigger once they
        /// reach an idle, run or shuffle state.
        /// </summary>
        public void UnsummonMinions()
        {
            if (Minions != null)
            {
                for (int i = 0; i < Minions.Count; i++)
                {
                    if (Minions[i].Character.Health > 0)
                    {
                        Minions[i].Character.QueueForDestroy = true;
                        StartCoroutine(UnsummonWhenReady(Minions[i].Character));
                    }
                }
            }
        }

        IEnumerator UnsummonWhenReady(Character minion)
        {
            yield return new WaitUntil((() =>
            {
                AnimatorStateInfo state = minion.Animator.GetCurrentAnimatorStateInfo(0);
                return minion.Grounded && !minion.LedgeCaught && (state.IsName("Idle") || state.IsName("Run") || state.IsName("Shuffle"));
            }
            ));
            minion.Animator.SetTrigger("loadout");
        }

        /// <summary>
        /// XP and Stamina are zeroed even outside monster form; the morph coroutine starts only for
        /// MONSTER.
        /// </summary>
        public void MorphToHuman()
        {
            CurrentXP = 0;
            Stamina = 0;
            if (CharacterID == CharacterID.MONSTER)
            {
                StartCoroutine(MorphWhenReady());
            }
        }

        /// <summary>
        /// Fires the loadout trigger from a ready state and retries every second, after another
        /// ready wait, until EVENT_TRANSFORM_HUD changes CharacterID away from MONSTER.
        /// </summary>
        IEnumerator MorphWhenReady()
        {
            yield return m_YieldUntilMorphReady;
            while (CharacterID == CharacterID.MONSTER)
            {
                Animator.SetTrigger("loadout");
                yield return m_WaitASecond;
                yield return m_YieldUntilMorphReady;
            }
        }
    }
}
