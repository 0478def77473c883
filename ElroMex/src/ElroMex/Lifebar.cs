/*
 * Drives an in-game HUD from a player controller. Each LateUpdate it reads health, armor, stamina,
 * guard meter, XP, ECS visibility and disguise suspicion, and pushes any changed value into
 * progress bars, images and a segmented energy meter. Seed binds the controller, caches the maxima
 * and fetches the ECS entity; LateUpdate destroys the HUD whenever controller is null, so Seed (or
 * an inspector assignment) must come before the first frame. Awake registers the component as the
 * static Instance, and PrimaryObjective reads and writes the objective text through that instance.
 * Coroutines run the crossfades, the damage splash, the death and blackout screens, and polling of
 * the interactable prompt label.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using ElroMex.Components;
using ElroMex.Interactables;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using PlayfulSystems.ProgressBar;
namespace ElroMex
{
    public class Lifebar : MonoBehaviour
    {
		#region Constants
		#endregion

		#region Inspector Variables
#pragma warning disable CS0649, CS0168, CS0414, CS0219
		/// <summary>
		/// Draws a value as a row of cloned template segments, each holding one unit. Init must run
		/// before SetFill, because Segments is not serialized and stays null until Init creates it.
		/// </summary>
		[Serializable]
		public struct MeterSegment
		{
			private struct Segment
			{
				public RectTransform	Container;
				public RectTransform	Fill;
			}

			public RectTransform	Parent;
			public RectTransform	Template;
			public Color			PartialColor;
			public Color			FilledColor;
			[NonSerialized] private List<Segment> Segments;

			public void Init()
			{
				Segments = new List<Segment>(16);
			}

			/// <summary>
			/// Grows the segment list to ceil(max) but never shrinks it. It then hands out n one
			/// unit per segment. For n=2.5 and max=3 it makes three segments and fills them 1, 1
			/// and 0.5. Any segments left over from a larger earlier max get v=0 and show empty.
			/// </summary>
			public void SetFill(float n, float max)
			{
				for (int i = Mathf.CeilToInt(max) - Segments.Count; i-- > 0;)
				{
					var container = Instantiate(Template, Parent);
					container.gameObject.SetActive(true);
					// GetComponentInChildren searches the container itself before its children, so
					// the first Image found from the root becomes the resized fill.
					Segments.Add(new Segment { Container = container, Fill = container.GetComponentInChildren<Image>().GetComponent<RectTransform>()});
				}

				for (int i = 0, n_ = Segments.Count; i < n_; i++)
				{
					float v = math.min(1.0f, n);

					Segments[i].Fill.offsetMin = Vector2.zero;
					// A negative right offset trims the fill from the right edge. For v=0.5 on a
					// 20-unit-wide container, offsetMax.x is -10 and the right half is hidden.
					Segments[i].Fill.offsetMax = new Vector2((1.0f - v) * -Segments[i].Container.rect.width, 0.0f);

					n -= v;
				}
			}
		}

		[Header("Layout Transforms")]
		[SerializeField] private RectTransform	m_HUDCenter;
		[SerializeField] private RectTransform	m_HUDMask;
		[SerializeField] private RectTransform	m_Text;
		[SerializeField] private RectTransform	m_LifeBar;
		[SerializeField] private RectTransform	m_EnergyBar;
		[SerializeField] private RectTransform	m_StaminaBar;
		[SerializeField] private RectTransform	m_MaxArmorBar;
		[SerializeField] private RectTransform	m_ArmorBar;
		[SerializeField] private RectTransform	m_VolatileArmorBar;
		[SerializeField] private Sprite[]		m_HUDSprites;
		[SerializeField] private Sprite[]		m_HUDMaskSprites;

		[Header("Energy Bar")]
		[SerializeField] private MeterSegment m_EnergyMeter;

		[Header("Main Config")]
		public PlayerController controller;
		public ProgressBarPro LifeMeter;
		public ProgressBarPro ArmorMeter;
		public ProgressBarPro VolatileArmorMeter;
		public ProgressBarPro MaxArmorMeter;
		public ProgressBarPro StaminaMeter;
		public ViewSizeAnchors StaminaAnchors;
		public ProgressBarPro GuardMeter;
		public Transform GuardTransform;
		public CanvasGroup GuardAlpha;
		public ViewColor GuardColor;
		public Image HUDContainer;
		public Image HUDContainerMask;
		public Image HUD;
		public GameObject Death;
		public Image BlackFade;
		public Image XpBar;
		public Image XpBar_Pulse;
		public Image Prisoner;
		public Image Prisoner_Progress;
		public Image Monster;
		public Image Monster_Pulse;
		public Image KeyProgress;
		public Image Portrait;
		public Image SuspicionProgress;
		public Image LOS_Indicator;
		public Image Ability_Rose_Graphic;
		public Sprite[] Ability_Rose_Sprites;
		public Sprite[] LOS_SpriteStates;
		public Text TimeLabel;

		//	Interactable
		public GameObject InteractablePrompt;

		public Text InteractableLabel;
		public Image InteractableIcon;
		public Sprite InteractableDefaultSprite;
		public Sprite[] InteractableDeviceSprites;
		public Sprite[] KeyCountSprites;

		public PortraitData[] Portraits;
		public ControlHUD[] StockControls;
		public ControlHUD[] SpecialControls;
		public GameObject[] GamepadUI;
		public GameObject[] KbmUI;
		public GameObject[] MobileUI;
		public float DelayBeforeDeathScreen = 0.5f;

		private int				m_LosState;

		private AbilityPetal	m_Petal;
		private Animator		m_Animator;
		private float			m_MaxHP;
		/// <summary>
		/// The m_Last* fields hold the values last sent to each bar, so LateUpdate only calls
		/// SetValue when a value actually changes.
		/// </summary>
		private float			m_LastHP;
		private int				m_MaxArmor;
		private int				m_LastArmor;
		private int				m_LastMaxArmor;
		private int				m_LastVolatileArmor;
		private float			m_LastStamina;
		private float			m_MaxMeter;
		private float			m_LastMeter;
		private int				m_LastXP;
		private float			m_TimeElapsed;
		private int				m_CurrentWave		= -1;
		private PortraitData	m_CurrentPortrait;
		private EntityManager	m_EntityManager;
		private Entity			m_Entity;
		/// <summary>
		/// Starts at the enum's default value, and the portrait sprite is swapped only when the
		/// entity's visibility differs from it.
		/// </summary>
		private VISIBILITY		m_LastVisibility;

		private Image			m_DamageSplash;
		private Color			m_GuardOriginalColor;
		public Color			m_GuardFadedColor;
		protected bool			m_TransformReady;

		private float			m_SpriteProgressAlpha;
		private float			m_RunePulseAlpha;
		private int				m_NumKeys;
		private bool			m_WasOffset;

		private Coroutine		m_DeathRoutine;

		private CanvasGroup Group
		{
			get;
			set;
		}

		public Sprite SpriteHUD
		{
			get { return HUD.sprite; }
			set { HUD.sprite = value; }
		}

		public float TimeElapsed { get { return m_TimeElapsed; } }
		
		/// <summary>
		/// The value is used directly as an index into LOS_SpriteStates, and the sprite is
		/// reassigned only when the value changes.
		/// </summary>
		public int LosState
		{
			get => m_LosState;
			set
			{
				if (m_LosState != value)
				{
					m_LosState = value;
					LOS_Indicator.sprite = LOS_SpriteStates[value];
				}
			}
		}
#pragma warning restore CS0649, CS0168, CS0414, CS0219
        #endregion

        #region Inspector Functions
        /// <summary>
        /// m_EnergyMeter.Init must run before any SetFill call. PrimaryObjective is assigned after
        /// Instance because its setter writes through Instance and does nothing while Instance is
        /// null.
        /// </summary>
        private void Awake()
		{
			m_EnergyMeter.Init();

			m_DamageSplash = transform.Find("red_splash").GetComponent<Image>();
			Group = GetComponentInChildren<CanvasGroup>();
			m_Animator = GetComponentInChildren<Animator>();
			m_Petal = GetComponentInChildren<AbilityPetal>();
			m_DamageSplash.color = new Color(1, 1, 1, 0.0f);
			m_GuardOriginalColor = GuardColor.GetColor();
			// This default portrait stays until ChangedLoadout finds a matching name.
			m_CurrentPortrait = Portraits[0];

			Instance = this;
			PrimaryObjective = "ESCAPE";
        }

		/// <summary>
		/// Clears the static reference only when it still points here, so destroying an older HUD
		/// after a newer one's Awake leaves the newer registration in place.
		/// </summary>
		private void OnDestroy()
        {
			if (Instance == this)
            {
				Instance = null;
            }
        }

		/// <summary>
		/// The mode's integer value is clamped into both sprite arrays, so any mode past the end
		/// reuses the last sprite. Only COMPACT and NORMAL move the layout; any other mode changes
		/// the sprites alone. COMPACT anchors the HUD at top centre with bars offset downward, and
		/// NORMAL anchors it at bottom centre with bars offset upward. In each mode the text goes
		/// to the opposite edge.
		/// </summary>
		public void ChangeScale(int scale, ScalePixelUI.UIMODE mode)
		{
			HUDContainer.sprite		= m_HUDSprites[math.clamp((int)mode, 0, m_HUDSprites.Length - 1)];
			HUDContainerMask.sprite	= m_HUDMaskSprites[math.clamp((int)mode, 0, m_HUDMaskSprites.Length - 1)];

			if (mode == ScalePixelUI.UIMODE.COMPACT)
			{
				m_HUDMask.anchorMin = m_HUDCenter.anchorMin = new Vector2(0.5f, 1);
				m_HUDMask.anchorMax = m_HUDCenter.anchorMax = new Vector2(0.5f, 1);
				m_HUDMask.anchoredPosition = m_HUDCenter.anchoredPosition = new Vector2(0, -99);
				m_HUDMask.sizeDelta = m_HUDCenter.sizeDelta = new Vector2(349, 94);

				m_LifeBar.anchorMin = new Vector2(0.5f, 1.0f);
				m_LifeBar.anchorMax = new Vector2(0.5f, 1.0f);
				m_LifeBar.anchoredPosition = new Vector2(10, 0);
				m_LifeBar.sizeDelta = new Vector2(135, 8);

				m_EnergyBar.anchorMin = new Vector2(0.5f, 1.0f);
				m_EnergyBar.anchorMax = new Vector2(0.5f, 1.0f);
				m_EnergyBar.anchoredPosition = new Vector2(-10, 0);
				m_EnergyBar.sizeDelta = new Vector2(135, 8);

				m_StaminaBar.anchorMin = new Vector2(0.5f, 1.0f);
				m_StaminaBar.anchorMax = new Vector2(0.5f, 1.0f);
				m_StaminaBar.anchoredPosition = new Vector2(-128, -15);
				m_StaminaBar.sizeDelta = new Vector2(105, 6);

				m_MaxArmorBar.anchorMin = new Vector2(0.5f, 1.0f);
				m_MaxArmorBar.anchorMax = new Vector2(0.5f, 1.0f);
				m_MaxArmorBar.anchoredPosition = new Vector2(24, -12);
				m_MaxArmorBar.sizeDelta = new Vector2(105, 6);

				m_ArmorBar.anchorMin = new Vector2(0.5f, 1.0f);
				m_ArmorBar.anchorMax = new Vector2(0.5f, 1.0f);
				m_ArmorBar.anchoredPosition = new Vector2(24, -12);
				m_ArmorBar.sizeDelta = new Vector2(105, 6);

				m_VolatileArmorBar.anchorMin = new Vector2(0.5f, 1.0f);
				m_VolatileArmorBar.anchorMax = new Vector2(0.5f, 1.0f);
				m_VolatileArmorBar.anchoredPosition = new Vector2(24, -12);
				m_VolatileArmorBar.sizeDelta = new Vector2(105, 6);

				m_Text.anchorMin = new Vector2(0.5f, 0.0f);
				m_Text.anchorMax = new Vector2(0.5f, 0.0f);
				m_Text.anchoredPosition = new Vector2(0, 30);
				m_Text.sizeDelta = new Vector2(160, 30);

				// The XP bar's fill origin and direction are reversed between the two layouts.
				XpBar.fillOrigin = 2;
				XpBar.fillClockwise = false;
			}
			else if (mode == ScalePixelUI.UIMODE.NORMAL)
			{
				m_HUDMask.anchorMin = m_HUDCenter.anchorMin = new Vector2(0.5f, 0);
				m_HUDMask.anchorMax = m_HUDCenter.anchorMax = new Vector2(0.5f, 0);
				m_HUDMask.anchoredPosition = m_HUDCenter.anchoredPosition = new Vector2(0, 8);
				m_HUDMask.sizeDelta = m_HUDCenter.sizeDelta = new Vector2(349, 94);

				m_LifeBar.anchorMin = new Vector2(0.5f, 0);
				m_LifeBar.anchorMax = new Vector2(0.5f, 0);
				m_LifeBar.anchoredPosition = new Vector2(10, 8);
				m_LifeBar.sizeDelta = new Vector2(135, 8);

				m_EnergyBar.anchorMin = new Vector2(0.5f, 0);
				m_EnergyBar.anchorMax = new Vector2(0.5f, 0);
				m_EnergyBar.anchoredPosition = new Vector2(-10, 8);
				m_EnergyBar.sizeDelta = new Vector2(135, 8);

				m_StaminaBar.anchorMin = new Vector2(0.5f, 0);
				m_StaminaBar.anchorMax = new Vector2(0.5f, 0);
				m_StaminaBar.anchoredPosition = new Vector2(-128, 15);
				m_StaminaBar.sizeDelta = new Vector2(105, 6);

				m_MaxArmorBar.anchorMin = new Vector2(0.5f, 0);
				m_MaxArmorBar.anchorMax = new Vector2(0.5f, 0);
				m_MaxArmorBar.anchoredPosition = new Vector2(24, 17);
				m_MaxArmorBar.sizeDelta = new Vector2(105, 6);

				m_ArmorBar.anchorMin = new Vector2(0.5f, 0);
				m_ArmorBar.anchorMax = new Vector2(0.5f, 0);
				m_ArmorBar.anchoredPosition = new Vector2(24, 17);
				m_ArmorBar.sizeDelta = new Vector2(105, 6);

				m_VolatileArmorBar.anchorMin = new Vector2(0.5f, 0);
				m_VolatileArmorBar.anchorMax = new Vector2(0.5f, 0);
				m_VolatileArmorBar.anchoredPosition = new Vector2(24, 17);
				m_VolatileArmorBar.sizeDelta = new Vector2(105, 6);

				m_Text.anchorMin = new Vector2(0.5f, 1);
				m_Text.anchorMax = new Vector2(0.5f, 1);
				m_Text.anchoredPosition = new Vector2(0, -15);
				m_Text.sizeDelta = new Vector2(160, 30);

				XpBar.fillOrigin = 0;
				XpBar.fillClockwise = true;
			}
		}
        #endregion

        #region Boss
		/// <summary>
		/// A null interactable only hides the prompt. Otherwise any earlier label tracker is
		/// stopped first, so at most one tracker started here polls the label.
		/// </summary>
		public void AssignInteractable(IInteractable interactable)
		{
			if (interactable == null)
			{
				InteractablePrompt.SetActive(false);
				return;
			}

			InteractableLabel.text = interactable.Label;
			// Interactables without an icon use the current default sprite, which SetDevice swaps
			// per input type.
			InteractableIcon.sprite = interactable.Icon == null ? InteractableDefaultSprite : interactable.Icon;
			InteractablePrompt.SetActive(true);

			if(InteractableLabelTracker != null)
            {
				StopCoroutine(InteractableLabelTracker);
            }

			InteractableLabelTracker = StartCoroutine(CheckInteractableLabel(interactable));
		}

		/// <summary>
		/// Re-copies the interactable's label every fourth frame and only writes it when the text
		/// differs. Exceptions from reading the label are swallowed so the loop keeps going. The
		/// parameter is never reassigned, so the loop ends only when the coroutine is stopped.
		/// </summary>
		private IEnumerator CheckInteractableLabel(IInteractable interactable)
        {
			do
            {
				try
				{
					if (!InteractableLabel.text.Equals(interactable.Label))
					{
						InteractableLabel.text = interactable.Label;
					}
				}
				catch (Exception)
                {
                }

				yield return null;
				yield return null;
				yield return null;
				yield return null;
			}
			while (interactable != null);
		}

		private Coroutine InteractableLabelTracker
		{
			get;
			set;
		}
        #endregion

        /// <summary>
        /// Set by Awake, so the most recently awakened HUD wins.
        /// </summary>
        public static Lifebar Instance
        {
			get;
			private set;
        }

		/// <summary>
		/// The objective is stored as the text of TimeLabel. Reading it gives an empty string while
		/// no HUD exists, and writing it is then ignored.
		/// </summary>
		public static string PrimaryObjective
        {
            get
            {
				return (Instance == null) ? "" : Instance.TimeLabel.text;
            }
            set
            {
                if(Instance != null)
                {
					Instance.TimeLabel.text = value;
                }
            }
        }

		public int AbilityOffset
        {
            get
            {
				return m_Petal.AbilityOffset;
            }
            set
            {
				m_Petal.AbilityOffset = value;
            }
        }

		/// <summary>
		/// Reports full opacity when no CanvasGroup was found in Awake.
		/// </summary>
		public float Alpha
        {
            get
            {
				return (Group == null) ? 1.0f : Group.alpha;
            }
        }

		public void Crossfade(float from, float to, float duration)
        {
			StartCoroutine(CrossfadeRoutine(from, to, duration));
        }

		/// <summary>
		/// Uses unscaled time, so the fade still runs while Time.timeScale is 0. For from=1, to=0
		/// and duration=1, alpha is 0.75 at 0.25 s. A duration of 0 skips the loop, and the final
		/// line snaps alpha to the target.
		/// </summary>
		private IEnumerator CrossfadeRoutine(float from, float to, float duration)
        {
			float time = 0.0f;
			while(time < duration)
            {
				Group.alpha = Mathf.Lerp(from, to, time / duration);
				time += Time.unscaledDeltaTime;
				yield return null;
            }

			Group.alpha = to;
        }

		/// <summary>
		/// Forwards to the Animator's "ready" bool only when the value changes, which avoids
		/// redundant parameter writes each frame.
		/// </summary>
		protected bool TransformReady
		{
			get { return m_TransformReady; }
			set
			{
				if (value != m_TransformReady)
				{
					m_TransformReady = value;
					m_Animator.SetBool("ready", value);
				}
			}
		}

		/// <summary>
		/// Mirrors a given alpha onto Prisoner_Progress and keeps its RGB unchanged.
		/// </summary>
		protected float SpriteProgressAlpha
		{
			get { return m_SpriteProgressAlpha; }
			set
			{
				if (value != m_SpriteProgressAlpha)
				{
					var color = Prisoner_Progress.color;
					color.a = m_SpriteProgressAlpha = value;
					Prisoner_Progress.color = color;
				}
			}
		}

		/// <summary>
		/// Copies the alpha onto XpBar_Pulse. The scale is copied from Monster_Pulse only when the
		/// alpha changes.
		/// </summary>
		protected float RunePulseAlpha
		{
			get { return m_RunePulseAlpha; }
			set
			{
				if (value != m_RunePulseAlpha)
				{
					var color = XpBar_Pulse.color;
					color.a = m_RunePulseAlpha = value;
					XpBar_Pulse.color = color;
					XpBar_Pulse.transform.localScale = Monster_Pulse.transform.localScale;
				}
			}
		}

		/// <summary>
		/// The value is clamped to the sprite range before it is stored. With 4 sprites, setting 10
		/// stores 3 and shows the last sprite.
		/// </summary>
		public int NumKeys
		{
			get => m_NumKeys;
			set
			{
				if (m_NumKeys != value)
				{
					m_NumKeys = math.clamp(value, 0, KeyCountSprites.Length - 1);

					KeyProgress.sprite = KeyCountSprites[m_NumKeys];
					KeyProgress.preserveAspect = true;
				}
			}
		}

		/// <summary>
		/// Max HP is taken from the controller's health at seeding time, so the life bar treats
		/// that amount as full. The armor "last" values start at the maximum, so the first
		/// LateUpdate redraws any bar whose real value is lower.
		/// </summary>
		public void Seed(PlayerController player)
        {
			controller = player;
			m_MaxHP = controller.Health;
			m_MaxArmor = controller.m_MaxArmor;
			m_MaxMeter = controller.m_MaxGuardMeter;
			m_LastArmor = m_LastMaxArmor = m_LastVolatileArmor = m_MaxArmor;
			m_LastHP = m_MaxHP;
			SpriteHUD = player.m_LifebarSprite;
			controller.GetEntity(out m_Entity, out m_EntityManager);

			for (int i = 0; i < StockControls.Length; i++)
				StockControls[i].Owner = player;

			for (int i = 0; i < SpecialControls.Length; i++)
				SpecialControls[i].Owner = player;
		}

		/// <summary>
		/// Sprite index 0 serves gamepad-family types and index 1 serves keyboard and mouse. Any
		/// other input type leaves every sprite and UI group as it is.
		/// </summary>
		public void SetDevice(InputHistory.INPUTTYPE deviceType)
        {
			switch (deviceType)
            {
				case InputHistory.INPUTTYPE.GAMEPAD:
				case InputHistory.INPUTTYPE.XBOX:
				case InputHistory.INPUTTYPE.PS:
				case InputHistory.INPUTTYPE.SWITCH:
					{
						Ability_Rose_Graphic.sprite = Ability_Rose_Sprites[0];
						InteractableDefaultSprite = InteractableDeviceSprites[0];

						for (int i = 0; i < GamepadUI.Length; i++)
							GamepadUI[i].SetActive(true);

						for (int i = 0; i < KbmUI.Length; i++)
							KbmUI[i].SetActive(false);

						for (int i = 0; i < MobileUI.Length; i++)
							MobileUI[i].SetActive(false);

						break;
					}
				case InputHistory.INPUTTYPE.KBM:
					{
						Ability_Rose_Graphic.sprite = Ability_Rose_Sprites[1];
						InteractableDefaultSprite = InteractableDeviceSprites[1];

						for (int i = 0; i < GamepadUI.Length; i++)
							GamepadUI[i].SetActive(false);

						for (int i = 0; i < KbmUI.Length; i++)
							KbmUI[i].SetActive(true);

						for (int i = 0; i < MobileUI.Length; i++)
							MobileUI[i].SetActive(false);

						break;
					}
			}
		}

		public void Offset(float offset)
        {
        }

		/// <summary>
		/// Buttons 0 to 3 map to StockControls and higher buttons to SpecialControls. For example,
		/// button 5 goes to SpecialControls[1].
		/// </summary>
		public void SetAbility(int button, AbilityData ability)
        {
			m_Petal.SetAbility(button, ability);

			if(button < 4)
            {
				StockControls[button].Ability = ability;
            }
            else
            {
				SpecialControls[button - 4].Ability = ability;
            }
        }

		/// <summary>
		/// Picks the first portrait whose Name occurs inside the loadout name and shows the sprite
		/// for the current visibility. If nothing matches, the portrait is unchanged.
		/// </summary>
		public void ChangedLoadout(string name)
        {
            for (int i = 0; i < Portraits.Length; i++)
            {
				if(name.Contains(Portraits[i].Name))
                {
					Portrait.sprite = Portraits[i].Visibility[(int)m_LastVisibility];
					m_CurrentPortrait = Portraits[i];
					break;
                }
            }
        }

		public void Transform()
		{
			m_Animator.SetTrigger("transform");
		}

		/// <summary>
		/// Starts a one-second fade of the whole HUD. When m_WasOffset is false it runs the death
		/// screen; otherwise it destroys the HUD at once.
		/// </summary>
		public void Die()
		{
			Crossfade(1.0f, 0.0f, 1.0f);
			if (!m_WasOffset)
			{
				m_DeathRoutine = StartCoroutine(DeathAnimation());
				return;
			}

			Destroy(gameObject);
		}

		/// <summary>
		/// Only stops the coroutine. The HUD fade, and any Death or BlackFade objects the routine
		/// already activated, stay as they are.
		/// </summary>
		public void CancelDeath()
        {
            if(m_DeathRoutine != null)
            {
				StopCoroutine(m_DeathRoutine);
            }
        }

		/// <summary>
		/// Waits DelayBeforeDeathScreen, shows the death screen and holds a transparent black
		/// overlay for 3 s. It then raises the overlay's alpha by deltaTime/3 per frame, about 3 s
		/// of scaled time, and saves PlayerPrefs before snapping to opaque.
		/// </summary>
		public IEnumerator DeathAnimation()
		{
			yield return new WaitForSeconds(DelayBeforeDeathScreen);

			Death.gameObject.SetActive(true);
			BlackFade.color = new Color(0,0,0,0.0f);
			BlackFade.gameObject.SetActive(true);
			yield return new WaitForSeconds(3.0f);

			float alpha = 0.0f;
			while (alpha < 1.0f)
			{
				BlackFade.color = new Color(0, 0, 0, alpha);
				alpha += Time.deltaTime / 3.0f;

				yield return null;
			}

			PlayerPrefs.Save();

			BlackFade.color = new Color(0, 0, 0, 1.0f);
			yield return null;
		}

		public void BlackOut()
        {
			StartCoroutine(BlackOutAnimation());
        }

		/// <summary>
		/// Squares the ramp so the darkening starts slowly, reaching about 0.25 opacity halfway
		/// through the roughly 10-second ramp. After a further 3 s it loads the scene at build
		/// index 0.
		/// </summary>
		public IEnumerator BlackOutAnimation()
        {
			BlackFade.gameObject.SetActive(true);
			float alpha = 0.0f;
			while (alpha < 1.0f)
			{
				BlackFade.color = new Color(0, 0, 0, alpha * alpha);
				alpha += Time.deltaTime / 10.0f;

				yield return null;
			}

			BlackFade.color = new Color(0, 0, 0, alpha);

			yield return new WaitForSeconds(3.0f);

			SceneManager.LoadScene(0);
		}

		/// <summary>
		/// Destroys the HUD once the controller is gone. Each value is clamped before it is
		/// compared, and armor plus volatile armor is capped at the controller's max. For Armor 3,
		/// VolatileArmor 2 and max 4, armor_temp is 4.
		/// </summary>
		private void LateUpdate()
		{
			if (controller == null)
            {
				Destroy(gameObject);
				return;
            }

			float current_health = math.clamp(controller.Health, 0.0f, m_MaxHP);
			int armor = math.clamp(controller.Armor, 0, controller.m_MaxArmor);
			int armor_temp = math.clamp(controller.VolatileArmor + controller.Armor, 0, controller.m_MaxArmor);
			int max_armor = math.clamp(controller.m_MaxArmor, 0, m_MaxArmor);

			float current_stamina = math.clamp(controller.Stamina, 0.0f, controller.m_MaxStamina);

			float current_meter = math.clamp(controller.GuardMeter, 0.0f, m_MaxMeter);

			float max_xp = controller.m_XpToTransform;

			VISIBILITY curr_visibility = controller.GetEntityData<Visibility>(m_EntityManager, m_Entity).Value;
			float susp = 0.0f;
			// A disguised controller with no DisguiseData shows full suspicion.
			if (controller.IsDisguised)
			{
				DisguiseData dat;
				if (controller.TryGetEntityData<DisguiseData>(m_EntityManager, m_Entity, out dat))
				{
					susp = dat.Suspicion;
				}
				else
                {
					susp = 1.0f;
                }
			}

			if (current_health != m_LastHP)
			{
				// Only a drop in health triggers the red splash; healing just redraws the bar.
				if(current_health < m_LastHP)
                {
					StartCoroutine(SplashScreen());
				}

				LifeMeter.SetValue(current_health, m_MaxHP);
				m_LastHP = current_health;
			}
			if (armor != m_LastArmor)
			{
				ArmorMeter.SetValue(armor, m_MaxArmor);
				m_LastArmor = armor;
			}
			if (armor_temp != m_LastVolatileArmor)
			{
				VolatileArmorMeter.SetValue(armor_temp, m_MaxArmor);
				m_LastVolatileArmor = armor_temp;
			}

			if (max_armor != m_LastMaxArmor)
			{
				// Shows the armor capacity that has been lost rather than what remains. With a
				// seeded max of 5 and a current max of 3, the bar shows 2 of 5.
				MaxArmorMeter.SetValue(m_MaxArmor - max_armor, m_MaxArmor);
				m_LastMaxArmor = max_armor;
			}

			if (current_stamina != m_LastStamina)
			{
				m_EnergyMeter.SetFill(current_stamina, controller.m_MaxStamina);
				m_LastStamina = current_stamina;
			}

			// The meter is clamped to m_MaxMeter, so the two branches cover every value. Below
			// full it redraws every frame and fades its colour at or below one action's cost. For
			// a max of 100 and a cost of 0.25, that is at 25 or less.
			if (current_meter < m_MaxMeter)
			{
				GuardMeter.SetValue(current_meter, m_MaxMeter);
				m_LastMeter = current_meter;

				if (current_meter <= controller.m_MaxGuardMeter * controller.STAMINA_ACTION_COST)
				{
					GuardColor.SetBarColor(m_GuardFadedColor);
				}
				else
				{
					GuardColor.SetBarColor(m_GuardOriginalColor);
				}
			}
			else if (current_meter == m_MaxMeter)
			{
				GuardMeter.SetValue(m_MaxMeter, m_MaxMeter);
			}

			// The XP fill rises one full bar per second toward the target. m_LastXP is then
			// derived from the shown fill, rounded down, so the branch repeats until the fill
			// arrives. With max_xp 100, CurrentXP 50 and fill 0.2, one 0.016 s frame gives 0.216
			// and m_LastXP 21, and updates stop once the fill is 0.5.
			if (m_LastXP < controller.CurrentXP)
			{
				float xp = math.clamp(controller.CurrentXP / max_xp, 0.0f, 1.0f);
				float curr = math.clamp(XpBar.fillAmount + Time.deltaTime, 0.0f, xp);
				XpBar.fillAmount = curr;
				Prisoner_Progress.fillAmount = curr;

				m_LastXP = (int)math.floor(curr * max_xp);
			}
			else if (m_LastXP > controller.CurrentXP)
			{
				float xp = math.clamp(controller.CurrentXP / max_xp, 0.0f, 1.0f);
				float curr = math.clamp(XpBar.fillAmount - (Time.deltaTime * 2.0f), xp, 1.0f);
				XpBar.fillAmount = curr;
				Prisoner_Progress.fillAmount = curr;

				m_LastXP = (int)math.ceil(curr * max_xp);
			}

			if(m_LastVisibility != curr_visibility)
            {
				m_LastVisibility = curr_visibility;
				Portrait.sprite = m_CurrentPortrait.Visibility[(int)curr_visibility];
			}

			// The elapsed-time counter advances only while health is above zero.
			if (current_health > 0)
			{
				m_TimeElapsed += Time.deltaTime;
			}

			// The stamina anchor step count is the integer part of max stamina, which matches the
			// segment count only when max stamina is a whole number.
			StaminaAnchors.numSteps = (int)controller.m_MaxStamina;
			SuspicionProgress.fillAmount = math.clamp(susp, 0.0f, 1.0f);
			TransformReady = controller.CanTransform;
			// Both setters skip the write when the mirrored alpha is unchanged.
			SpriteProgressAlpha = Prisoner.color.a;
			RunePulseAlpha = Monster_Pulse.color.a;
		}

		/// <summary>
		/// Shared by every running SplashScreen, so overlapping hits all write this field and the
		/// splash colour.
		/// </summary>
		private float alpha;
		/// <summary>
		/// Jumps to full opacity and then moves alpha toward zero by a growing fraction each frame.
		/// Because the lerp factor is the accumulated time, the fade speeds up and always ends
		/// within about one second.
		/// </summary>
		private IEnumerator SplashScreen()
        {
			float time = 0.0f;
			alpha = 1.0f;
			m_DamageSplash.color = new Color(1, 1, 1, alpha);
			yield return null;

			while (time < 1.0f)
			{
				alpha = Mathf.Lerp(alpha, 0.0f, time += Time.deltaTime);
				m_DamageSplash.color = new Color(1, 1, 1, alpha);
				yield return null;
			}

			alpha = 0.0f;
			m_DamageSplash.color = new Color(1, 1, 1, alpha);
		}

		/// <summary>
		/// Visibility is indexed by the integer value of the VISIBILITY enum, one sprite per state.
		/// </summary>
		[Serializable]
		public struct PortraitData
        {
			public string		Name;
			public Sprite[]		Visibility;
        }
    }
}
