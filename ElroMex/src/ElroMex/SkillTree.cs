/*
 * Drives a skill-tree screen that shows one of m_Trees at a time, displays the selected upgrade,
 * spends points through ProgressionSelections and binds purchased abilities into loadout slots.
 * OnEnable pauses the game with Time.timeScale 0; OnDisable restores it and saves
 * ProgressionSelections. OnInputChange acts as a two-state machine: normal mode advances the
 * level, cycles trees or enters binding mode. Binding mode maps the next attack, jump or dodge
 * input to a slot. Select decides whether binding is allowed and where the panel pans;
 * OnDeviceChange swaps prompt glyphs and cursor state.
 */
using FMODUnity;
using System;
using System.Collections.Generic;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.UI;
using static Unity.Mathematics.math;

namespace ElroMex
{
    public class SkillTree : MonoBehaviour
    {
        [SerializeField]
        private Transform m_Preview;
        [SerializeField]
        private GameObject[] m_Trees;
        [SerializeField]
        private Text m_SelectIcon, m_CameraIcon, m_InspectIcon, m_CancelIcon, m_ToggleViewIcon, m_ToggleViewIcon2, m_FocusIcons, m_BindIcons, m_DoneIcon;
        [SerializeField]
        private Text m_TreeLabel, m_Points, m_Label, m_Cost, m_Description, m_Line1, m_Line2, m_Line3, m_Line4;
        [SerializeField]
        private Text[] m_LeftBindLabels, m_RightBindLabels;
        /// <summary>
        /// Resting positions of the labels being bound, captured when binding starts; index i
        /// matches Bindings[i], so the jitter in Update can be undone on exit.
        /// </summary>
        private List<Vector2> LabelPos { get; set; } = new List<Vector2>(4);
        [SerializeField]
        private Image m_Symbol;
        /// <summary>
        /// Anchored position recorded in Awake; Select computes Target relative to it.
        /// </summary>
        private Vector2 Position
        {
            get; set;
        }
        private Vector2 Target
        {
            get;set;
        }
        public UpgradeSelectionButton Selected { get; private set; }
        /// <summary>
        /// True only while the selected upgrade's ability has been purchased (set by Select or
        /// Purchase); it gates entering binding mode.
        /// </summary>
        private bool CanBind { get; set; }
        private bool IsBinding { get; set; }
        private Animator Animator { get; set; }
        private AnimatorOverrideController Override { get; set; }
        private RectTransform Transform { get; set; }
        private CanvasGroup Group { get; set; }
        /// <summary>
        /// The left or right label array currently being bound; set to null again when binding
        /// ends.
        /// </summary>
        private Text[] Bindings { get; set; }
        /// <summary>
        /// Indexes both m_Trees and ProgressionSelections.Abilities, so the visible tree and the
        /// bind labels describe the same loadout.
        /// </summary>
        private int Loadout { get; set; }
        public bool MuteInputs { get; set; }
        private void Awake()
        {
            Transform = transform as RectTransform;
            Target = Position = Transform.anchoredPosition;
            Animator = m_Preview.GetComponentInChildren<Animator>(true);
            Group = GetComponent<CanvasGroup>();
            // Wrapping the controller in an override controller lets clips be swapped at runtime
            // without editing the shared controller; animation events are turned off, so the
            // preview fires no event callbacks.
            Animator.runtimeAnimatorController = Override = new AnimatorOverrideController(Animator.runtimeAnimatorController);
            Animator.fireEvents = false;
        }
        InputHistory.INPUTTYPE ActiveDeviceType { get; set; }
        public void OnDeviceChange(InputHistory.INPUTTYPE type)
        {
            ActiveDeviceType = type;
            // Any exception, for example a missing key in JoyControls, is logged here, and the
            // remaining steps, including selecting a button, are skipped.
            try
            {
                switch (type)
                {
                    case InputHistory.INPUTTYPE.KBM:
                        Cursor.lockState = CursorLockMode.None;
                        Cursor.visible = true;
                        m_SelectIcon.text = "H";
                        m_CameraIcon.text = "H";
                        m_InspectIcon.text = "F";
                        m_CancelIcon.text = "";
                        // For keyboard and mouse a mouse binding takes precedence over a key
                        // binding, and the label is empty when neither exists; HEAVYATTACK bound
                        // only to a key uses KeyLabels.
                        m_ToggleViewIcon2.text = m_ToggleViewIcon.text = InputHistory.MouseControls.ContainsKey(INPUTFLAG.HEAVYATTACK) ? InputHistory.MouseLabels[InputHistory.MouseControls[INPUTFLAG.HEAVYATTACK]] : InputHistory.KeyControls.ContainsKey(INPUTFLAG.HEAVYATTACK) ? InputHistory.KeyLabels[InputHistory.KeyControls[INPUTFLAG.HEAVYATTACK]] : ""; 
                        m_FocusIcons.text = "";
                        // Concatenates the LSHIFT and RSHIFT labels, each resolved the same
                        // mouse-then-key way.
                        m_BindIcons.text = (InputHistory.MouseControls.ContainsKey(INPUTFLAG.LSHIFT) ? InputHistory.MouseLabels[InputHistory.MouseControls[INPUTFLAG.LSHIFT]] : InputHistory.KeyControls.ContainsKey(INPUTFLAG.LSHIFT) ? InputHistory.KeyLabels[InputHistory.KeyControls[INPUTFLAG.LSHIFT]]:"") + (InputHistory.MouseControls.ContainsKey(INPUTFLAG.RSHIFT) ? InputHistory.MouseLabels[InputHistory.MouseControls[INPUTFLAG.RSHIFT]] : InputHistory.KeyControls.ContainsKey(INPUTFLAG.RSHIFT) ? InputHistory.KeyLabels[InputHistory.KeyControls[INPUTFLAG.RSHIFT]]:"");
                        m_DoneIcon.text = "E";
                        break;
                    case InputHistory.INPUTTYPE.GAMEPAD:
                    case InputHistory.INPUTTYPE.XBOX:
                    case InputHistory.INPUTTYPE.SWITCH:
                        Cursor.lockState = CursorLockMode.Locked;
                        Cursor.visible = false;
                        m_SelectIcon.text = "O";
                        m_CameraIcon.text = "P";
                        m_InspectIcon.text = "W";
                        m_CancelIcon.text = "X";
                        // Gamepad paths index JoyControls without a ContainsKey check, so an
                        // unbound flag throws and falls through to the catch.
                        m_ToggleViewIcon2.text = m_ToggleViewIcon.text = InputHistory.GamepadLabels[InputHistory.JoyControls[INPUTFLAG.HEAVYATTACK]];
                        m_FocusIcons.text = "QS";
                        m_BindIcons.text = InputHistory.GamepadLabels[InputHistory.JoyControls[INPUTFLAG.LSHIFT]] + InputHistory.GamepadLabels[InputHistory.JoyControls[INPUTFLAG.RSHIFT]];
                        m_DoneIcon.text = "I";
                        break;
                    case InputHistory.INPUTTYPE.PS:
                        Cursor.lockState = CursorLockMode.Locked;
                        Cursor.visible = false;
                        m_SelectIcon.text = "O";
                        m_CameraIcon.text = "P";
                        m_InspectIcon.text = "^";
                        m_CancelIcon.text = "&";
                        m_ToggleViewIcon2.text = m_ToggleViewIcon.text = InputHistory.DualshockLabels[InputHistory.JoyControls[INPUTFLAG.HEAVYATTACK]];
                        m_FocusIcons.text = "Y!";
                        m_BindIcons.text = InputHistory.DualshockLabels[InputHistory.JoyControls[INPUTFLAG.LSHIFT]] + InputHistory.DualshockLabels[InputHistory.JoyControls[INPUTFLAG.RSHIFT]];
                        m_DoneIcon.text = "I";
                        break;
                }

                // Focuses the first AdvancedButton child so navigation has a starting point; the
                // null-conditional skips this when there is none.
                GetComponentInChildren<AdvancedButton>()?.Select();
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
            }
        }
        void OnEnable()
        {
            // On every open the screen resets to the first tree, blanks the detail texts to a
            // single space and pauses game time.
            m_Points.text = ProgressionSelections.Points.ToString();
            m_Label.text = m_Description.text = m_Cost.text = m_Line1.text = m_Line2.text = m_Line3.text = m_Line4.text = " ";
            Loadout = 0;
            foreach(GameObject obj in m_Trees)
            {
                obj.SetActive(false);
            }
            // m_Trees must hold at least one element, since index 0 is shown unconditionally.
            m_Trees[0].SetActive(true);
            m_TreeLabel.text = m_Trees[0].name;
            m_Symbol.enabled = false;
            UpdateBindLabels();
            scaler = GetComponentInParent<CanvasScaler>();
            // With time frozen, Update relies on unscaledDeltaTime so its easing still moves.
            Time.timeScale = 0f;
        }
        void OnDisable()
        {
            CanBind = IsBinding = false;
            // Progress is saved each time the screen closes.
            ProgressionSelections.SaveChanges();
             Time.timeScale = 1f;
        }
        private CanvasScaler scaler { get; set; }
        void Update()
        {
            // Eases toward Target, which Select sets; at 60 fps the factor is about 4/60 ≈ 0.067,
            // covering roughly 6.7% of the remaining distance each frame.
            if (ActiveDeviceType.HasFlag(InputHistory.INPUTTYPE.GAMEPAD))
            {
                Transform.anchoredPosition = lerp(Transform.anchoredPosition, Target, Time.unscaledDeltaTime * 4f);
            }
            else
            {
                // Otherwise the panel follows the negated camera value plus (1/scaleFactor,
                // -0.15), scaled by 150; with Camera (0,0) and scaleFactor 1 the goal is (-150,
                // 22.5).
                Transform.anchoredPosition = lerp(Transform.anchoredPosition, -(InputHistory.Instance.Camera + new float2(1f/scaler.scaleFactor,-0.15f)) * 150f, Time.unscaledDeltaTime * 4f);
            }
            // On even frames during binding, each label is offset from its resting position by -1,
            // 0 or 1 per axis (the integer Random.Range excludes its max), producing a shake.
            if(IsBinding
                && Time.frameCount % 2 == 0)
            {
              for(int i=0;i<Bindings.Length;i++)
              {
                Bindings[i].rectTransform.anchoredPosition = LabelPos[i] + new Vector2(UnityEngine.Random.Range(-1, 2), UnityEngine.Random.Range(-1, 2));
              }
            }
        }
        /// <summary>
        /// Wraps Loadout around; with three trees, index 2 advances to 0.
        /// </summary>
        private void CycleTrees()
        {
            m_Trees[Loadout].SetActive(false);
            Loadout = (Loadout + 1) % m_Trees.Length;
            m_Trees[Loadout].SetActive(true);
            m_TreeLabel.text = m_Trees[Loadout].name;
            UpdateBindLabels();
        }
        /// <summary>
        /// Shows the upgrade's details and recomputes the pan target; CanBind ends true only for an
        /// ability already in PurchasedAbilities.
        /// </summary>
        public void Select(UpgradeSelectionButton upgrade)
        {
            Selected = upgrade;
            CanBind = false;
            Loadout = upgrade.LoadoutIndex;
            if(upgrade.Symbol != null)
            {
                m_Symbol.enabled = true;
                m_Symbol.sprite = upgrade.Symbol;
            }
            else
            {
            m_Symbol.enabled = false;
            }
            if (upgrade.Ability != null)
            {
                AbilityData ability = upgrade.Ability;
                m_Label.text = ability.GetName();
                m_Description.text = ability.GetDescription();
                // Shows "Purchased" when the ability is in that loadout's list, otherwise the
                // cost, e.g. Cost 3 gives "3pts".
                m_Cost.text = ProgressionSelections.Abilities[upgrade.LoadoutIndex].Contains(ability) ? "Purchased" : upgrade.Cost + "pts";
                m_Line1.text = "Energy: " + ability.APCost;
                m_Line2.text = "";
                m_Line3.text = "";
                m_Line4.text = "";
                if (ProgressionSelections.PurchasedAbilities.Contains(upgrade.Ability))
                {
                    CanBind = true;
                }
            }
            else if (upgrade.Passive != null)
            {
                PassiveData passive = upgrade.Passive;
                m_Label.text = passive.GetName();
                m_Description.text = passive.GetDescription();
                m_Cost.text = ProgressionSelections.Passives.Contains(passive) ? "Purchased" : upgrade.Cost + "pts";
                m_Line1.text = m_Line2.text = m_Line3.text = m_Line4.text = "";
            }
            else
            {
                // An upgrade with neither an ability nor a passive blanks every field to a single
                // space.
                m_Label.text = m_Description.text = m_Cost.text = m_Line1.text = m_Line2.text = m_Line3.text = m_Line4.text = " ";
            }
            // Offsets the panel by the button's position plus 100 units; with Position (0,0) and a
            // button at (200,50), Target is (-300,-50).
            Target = Position - (upgrade.transform as RectTransform).anchoredPosition - new Vector2(100f, 0f);
        }
        public bool Purchase(UpgradeSelectionButton upgrade)
        {
            // Unaffordable upgrades and any with zero or negative cost return false without
            // changing anything.
            if(upgrade.Cost > ProgressionSelections.Points || upgrade.Cost <= 0)
            { return false; }
            if (upgrade.Ability != null)
            {
                // The ability fills the first empty (null) slot of its loadout, or is appended
                // when none is empty: [A, null, B] becomes [A, X, B], while [A, B] becomes [A, B,
                // X].
                int slot = ProgressionSelections.Abilities[upgrade.LoadoutIndex].IndexOf(null);
                if(slot < 0)
                {
                    ProgressionSelections.Abilities[upgrade.LoadoutIndex].Add(upgrade.Ability);
                }
                else
                {
                    ProgressionSelections.Abilities[upgrade.LoadoutIndex][slot] = upgrade.Ability;
                }
                // Recording the purchase here is what lets Select set CanBind for this ability
                // later.
                ProgressionSelections.PurchasedAbilities.Add(upgrade.Ability);
                UpdateBindLabels();
                CanBind = true;
            }
            if(upgrade.Passive != null)
            {
                ProgressionSelections.Passives.Add(upgrade.Passive);
            }
            // Points are deducted once, after both branches; an upgrade carrying both an ability
            // and a passive grants both.
            ProgressionSelections.Points -= upgrade.Cost;
            m_Points.text = ProgressionSelections.Points.ToString();
            return true;
        }
        private void UpdateBindLabels()
        {
            // Entries 0–3 fill the left labels and entries 4–7 fill the right labels (index i-4);
            // null entries read "EMPTY", and labels past the list length keep their previous text.
            int len = ProgressionSelections.Abilities[Loadout].Count;
            int i;
            for (i = 0; i < 4 && i < len; i++)
            {
                m_LeftBindLabels[i].text = ProgressionSelections.Abilities[Loadout][i] == null ? "EMPTY" : ProgressionSelections.Abilities[Loadout][i].GetName();
            }
            for (; i < 8 && i < len; i++)
            {
                m_RightBindLabels[i - 4].text = ProgressionSelections.Abilities[Loadout][i] == null?"EMPTY":ProgressionSelections.Abilities[Loadout][i].GetName();
            }
        }
        public void OnInputChange(INPUTFLAG input)
        {
            // Any input carrying the NEGATIVE flag is ignored outright.
            if(input.HasFlag(INPUTFLAG.NEGATIVE))
            {
                return; 
            }
            if(!IsBinding)
            {
                // OPTIONS needs a LevelUpMenu among the parents; HEAVYATTACK cycles trees even
                // while MuteInputs is set, because that branch does not check it.
                if(!MuteInputs && input.HasFlag(INPUTFLAG.OPTIONS))
                {
                    GetComponentInParent<LevelUpMenu>().GotoNextLevel();
                }
                else if (input.HasFlag(INPUTFLAG.HEAVYATTACK))
                {
                    CycleTrees();
                }
                else if (!MuteInputs && CanBind)
                {
                    if(input.HasFlag(INPUTFLAG.LSHIFT))
                    {
                        // Entering binding mode disables raycasts and interaction on the
                        // CanvasGroup so buttons ignore input while a slot is chosen, then records
                        // the labels' resting positions for the jitter.
                        Bindings = m_LeftBindLabels;
                        IsBinding = true;
                        Group.blocksRaycasts = false;
                        Group.interactable = false;
                        LabelPos.Clear();
                        foreach(Text text in Bindings)
                        {
                            LabelPos.Add(text.rectTransform.anchoredPosition);
                        }
                    }
                    else if(input.HasFlag(INPUTFLAG.RSHIFT))
                    {
                        Bindings = m_RightBindLabels;
                        IsBinding = true;
                        Group.blocksRaycasts = false;
                        Group.interactable = false;
                        LabelPos.Clear();
                        foreach (Text text in Bindings)
                        {
                            LabelPos.Add(text.rectTransform.anchoredPosition);
                        }
                    }
                }
            }
            else if(!MuteInputs)
            {
                // Checked in order, so combined flags pick the first match: BASICATTACK 0,
                // HEAVYATTACK 1, JUMP 2, DODGE 3. Any other input leaves -1 and simply exits
                // binding mode.
                int slot = -1;
                if(input.HasFlag(INPUTFLAG.BASICATTACK))
                {
                    slot = 0;
                }
                else if(input.HasFlag(INPUTFLAG.HEAVYATTACK))
                {
                    slot = 1;
                }
                else if(input.HasFlag(INPUTFLAG.JUMP))
                {
                    slot = 2;
                }
                else if(input.HasFlag(INPUTFLAG.DODGE))
                {
                    slot = 3;
                }
                if(slot >= 0)
                {
                    // The selected ability's current position in its loadout, or -1 when it is not
                    // placed.
                    int prev = ProgressionSelections.Abilities[Selected.LoadoutIndex].IndexOf(Selected.Ability);
                    if(Bindings == m_RightBindLabels)
                    {
                        // Right-hand labels map to slots 4–7.
                        slot += 4;
                    }
                    if(prev >= 0)
                    {
                        // An ability already placed swaps with the target slot's occupant;
                        // [A,B,C,D] binding C to slot 0 gives [C,B,A,D].
                        if(ProgressionSelections.Abilities[Selected.LoadoutIndex][slot] != null)
                        {
                            ProgressionSelections.Abilities[Selected.LoadoutIndex][prev] = ProgressionSelections.Abilities[Selected.LoadoutIndex][slot];
                        }
                        else
                        {
                            ProgressionSelections.Abilities[Selected.LoadoutIndex][prev] = null;
                        }
                        ProgressionSelections.Abilities[Selected.LoadoutIndex][slot] = Selected.Ability;
                    }
                    else
                    {
                        // The list must already be longer than slot, or the indexer throws.
                        ProgressionSelections.Abilities[Selected.LoadoutIndex][slot] = Selected.Ability;
                    }
                    UpdateBindLabels();
                    // Starting and then releasing the FMOD instance plays the sound once and lets
                    // the instance free itself when playback ends.
                    FMOD.Studio.EventInstance hitInstance = RuntimeManager.CreateInstance("event:/UI/UI_RebindSkill");
                    hitInstance.start();
                    hitInstance.release();
                }

                // Labels return to their resting positions whether or not a slot was chosen,
                // undoing the jitter.
                for (int i = 0; i < Bindings.Length; i++)
                {
                    Bindings[i].rectTransform.anchoredPosition = LabelPos[i];
                }
              
                // Leaving binding mode re-enables the CanvasGroup so the tree's buttons respond
                // again.
                Bindings = null;
                IsBinding = false;
                Group.blocksRaycasts = true;
                Group.interactable = true;
            }
        }
    }
}
