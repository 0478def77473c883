/*
 * Fires inspector-wired UnityEvents when the object's renderer enters or leaves the camera bounds,
 * when a target transform enters a rectangle around the object, when a chosen character dies, and
 * when the component is enabled, disabled or hit. It also offers public helpers for those events
 * to call. Per-frame checks run through UpdateManager only while a renderer or an active zone
 * needs them, and m_IsUpdating makes sure registration happens once. Most helpers start coroutines
 * on this component that animate positions, joints, colours or alpha. Several of them use unscaled
 * time, so they keep running after ExitLevelToSkillSelection sets the time scale to 0.
 */
using UnityEngine;
using System.Collections;
using Unity.Mathematics;
using UnityEngine.Events;
using FMODUnity;
using Obi;

using ElroMex.Components;
using Unity.Entities;
using ElroMex;
using UnityEngine.UI;
using System;

namespace ElroMex
{
    public class CutsceneTriggers : MonoBehaviour, UpdaterInterface
    {
        /// <summary>
        /// Fired by UpdateMe, together with m_OnLeaveSight, only when visibility changes, not on
        /// every frame the object is in view.
        /// </summary>
        [SerializeField] UnityEvent m_OnSight;
        [SerializeField] UnityEvent m_OnLeaveSight;
        [SerializeField] UnityEvent m_OnEnable;
        [SerializeField] UnityEvent m_OnDisable;
        [SerializeField] UnityEvent m_OnHit;
        /// <summary>
        /// This is a struct field, and UpdateMe and OnValidate write its members through the field
        /// itself, so changes to InZone and Active persist instead of landing on a copy.
        /// </summary>
        [SerializeField] EnterZoneEvent m_OnPlayerEnterZone = new();
        /// <summary>
        /// Hooked to the target's OnDeath once in Awake.
        /// </summary>
        [SerializeField] CharacterDeathEvent m_OnCharacterDeath = new CharacterDeathEvent();

        [System.Serializable]
        public struct EnterZoneEvent
        {
            public Transform Target;
            public UnityEvent Event;
            /// <summary>
            /// Only read by OnValidate, which copies it into both Size axes when Size is zero.
            /// </summary>
            [HideInInspector]
            public float Range;
            public Vector2 Size;
            public bool Active;
            public bool OneTime;

            bool m_InZone;
            /// <summary>
            /// Setting true after false invokes Event once per entry, while staying in or leaving
            /// the zone fires nothing; with OneTime, the first entry clears Active so UpdateMe
            /// stops testing the zone.
            /// </summary>
            public bool InZone
            {
                get => m_InZone;
                set
                {
                    if (value != m_InZone && value)
                    {
                        Event?.Invoke();
                        if (OneTime) Active = false;
                    }
                    m_InZone = value;
                }
            }
        }

        Renderer m_Renderer;
        Transform m_Transform;
        bool m_HasRenderer;
        public UnityEvent OnHit => m_OnHit;
        public UnityEvent OnDisableListener => m_OnDisable;
        /// <summary>
        /// True while registered with UpdateManager, so StartUpdates and StopUpdates never add or
        /// remove this component twice.
        /// </summary>
        bool m_IsUpdating;
        public enum ListenerType
        {
            ON_ENABLE,
            ON_DISABLE,
            ON_SIGHT,
            ON_LEAVE_SIGHT,
            ON_HIT
        }

        /// <summary>
        /// Shared by all instances and reused by every fixed-step loop, so each yield reuses one
        /// object instead of creating a new one.
        /// </summary>
        static WaitForFixedUpdate m_WaitForFixedUpdate = new WaitForFixedUpdate();

        /// <summary>
        /// Only the per-frame UpdateMe is requested from UpdateManager; the fixed and late hooks
        /// are empty.
        /// </summary>
        public bool m_UseUpdate => true;
        public bool m_UseFixedUpdate => false;
        public bool m_UseLateUpdate => false;
        public void FixedUpdateMe()
        {
        }
        /// <summary>
        /// The last visibility seen by UpdateMe; because it starts false, a renderer already in
        /// view fires m_OnSight on its first update.
        /// </summary>
        bool m_Visible = false;

        public void UpdateMe()
        {
            if (m_HasRenderer)
            {
                // Tests the world-space renderer bounds against CameraBounds; this runs only when
                // OnEnable found a Renderer.
                var visible = CameraBounds.Instance.Intersects(m_Renderer.bounds);

                if (visible != m_Visible)
                {
                    m_Visible = visible;

                    if (visible)
                    {
                        m_OnSight?.Invoke();
                    }
                    else
                    {
                        m_OnLeaveSight?.Invoke();
                    }
                }
            }

            if (m_OnPlayerEnterZone.Active && m_OnPlayerEnterZone.Target != null)
            {
                // A box centred on this object with Size in x and y and a depth of 100, so the
                // target's z only matters beyond 50 units either side; for example, Size (4,2) at
                // (10,0) covers x 8 to 12 and y -1 to 1.
                var bounds = new Bounds(m_Transform.position, (Vector3)m_OnPlayerEnterZone.Size + new Vector3(0, 0, 100));
                m_OnPlayerEnterZone.InZone = bounds.Contains(m_OnPlayerEnterZone.Target.position);

                // A one-time zone that just fired has cleared Active, and with no renderer left to
                // watch there is nothing to poll, so the component unregisters itself.
                if (!m_OnPlayerEnterZone.Active && !m_HasRenderer)
                {
                    StopUpdates();
                }
            }
        }

        public void LateUpdateMe()
        {
        }

        void Awake()
        {
            m_Transform = transform;

            // The subscription is made only if the object is active and this component enabled at
            // Awake; it is never removed, and the death argument is discarded.
            if (m_OnCharacterDeath.Target != null && gameObject.activeInHierarchy && enabled)
            {
                var t = m_OnCharacterDeath.Target;
                t.OnDeath += (_) => m_OnCharacterDeath.Event.Invoke();
            }
        }

        void OnValidate()
        {
            // At edit time a zero Size takes the hidden Range for both axes, so Range 3 gives a 3
            // by 3 zone.
            if (m_OnPlayerEnterZone.Size == Vector2.zero)
            {
                m_OnPlayerEnterZone.Size.x = m_OnPlayerEnterZone.Range;
                m_OnPlayerEnterZone.Size.y = m_OnPlayerEnterZone.Range;
            }
        }

        void OnEnable()
        {
            // The Renderer lookup is repeated on every enable, so visibility tracking follows the
            // components present at that moment.
            m_HasRenderer = (m_Renderer = GetComponent<Renderer>()) != null;
            StartUpdates();

            m_OnEnable?.Invoke();
        }

        void OnDisable()
        {
            // Updates stop before the m_OnDisable listeners run, and a later OnEnable registers
            // again through StartUpdates.
            StopUpdates();
            m_OnDisable?.Invoke();
        }

        void StartUpdates()
        {
            // Registers only when there is something to poll, either a renderer or an active zone.
            if (!m_IsUpdating && (m_HasRenderer || m_OnPlayerEnterZone.Active))
            {
                UpdateManager.AddItem((UpdaterInterface)this);
                m_IsUpdating = true;
            }
        }

        void StopUpdates()
        {
            if (m_IsUpdating)
            {
                UpdateManager.RemoveItem((UpdaterInterface)this);
                m_IsUpdating = false;
            }
        }

        //Common Functions
        public void Common_SetPrimaryObjective(string label)
        {
            Lifebar.PrimaryObjective = label;
        }
        //delays change by a fixed duration
        public void Common_SetPrimaryObjectiveAfterDelay(string label, float delay)
        {
            // Uses scaled WaitForSeconds, so the change stalls while Time.timeScale is 0; the
            // coroutine is owned by this component.
            StartCoroutine(SetPrimaryObjectiveHelper(label, delay));
        }
        IEnumerator SetPrimaryObjectiveHelper(string label, float delay)
        {
            yield return new WaitForSeconds(delay);
            Lifebar.PrimaryObjective = label;
        }

        /// <summary>
        /// Offsets are relative to the parent's position, with x multiplied by the parent's
        /// localScale.x, so a parent with scale.x of -1 mirrors the slide; a zero or negative
        /// duration snaps straight to the end offset.
        /// </summary>
        public void SlideTransformTo(Transform transform, Vector2 start, Vector2 end, float duration, Vector2 rumble)
        {
            var parent = transform.parent;
            var scale = parent.localScale;
            start.x *= scale.x;
            end.x *= scale.x;

            if (duration <= 0)
            {
                transform.position = transform.parent.position + (Vector3)end;
            }
            else
            {
                StartCoroutine(SmoothStart(transform, start, parent, end, duration, rumble));
            }
        }
        /// <summary>
        /// Plays the transform's StudioEventEmitter, if it has one, with State 0 during the move
        /// and sets State 1 when the move ends.
        /// </summary>
        IEnumerator SmoothStart(Transform transform, Vector2 s, Transform parent, Vector2 e, float duration, Vector2 rumble)
        {
            var emitter = transform.GetComponent<StudioEventEmitter>();
            if (emitter != null)
            {
                emitter.SetParameter("State", 0);
                emitter.Play();
            }
            var start = (Vector2)transform.parent.position + s;
            var end = (Vector2)parent.position + e;
            float time = 0;

            int rumbleTic = 0;

            // Each iteration advances one fixed step, and time is clamped to duration so the last
            // lerp factor is exactly 1; for example, duration 0.1 with fixedDeltaTime 0.02 takes 5
            // steps.
            do
            {
                time = math.min(time + Time.fixedDeltaTime, duration);
                // rumbleTic cycles through 1, 2, 0, and sign turns that into 1, 1, 0, so the
                // rumble offset is added on two of every three steps, which produces a shake.
                rumbleTic = (rumbleTic + 1) % 3;
                transform.position = Vector2.Lerp(start, end, time / duration) + (rumble * math.sign(rumbleTic));
                yield return m_WaitForFixedUpdate;
            } while (time < duration);

            if (emitter != null)
            {
                // A failure to set the end parameter is logged rather than thrown out of the
                // coroutine.
                try
                {
                    emitter.SetParameter("State", 1);
                }
                catch (Exception ex)
                {
                    Debug.LogException(ex);
                }
            }
        }

        /// <summary>
        /// The object must carry a RelativeJoint2D, because the mechanism moves by changing the
        /// joint's linearOffset; child MoveAndRotate components spin while it travels.
        /// </summary>
        public void Common_MoveMechanism(GameObject gameObject, Vector2 dest, float speed, StudioEventEmitter emitter)
        {
            var joint = gameObject.GetComponent<RelativeJoint2D>();
            var rotates = gameObject.GetComponentsInChildren<Obi.MoveAndRotate>();
            StartCoroutine(MoveMechanismRoutine(emitter, rotates, joint, dest, speed));
        }
        IEnumerator MoveMechanismRoutine(StudioEventEmitter emitter, Obi.MoveAndRotate[] rotates, RelativeJoint2D joint, Vector2 dest, float speed)
        {
            if (emitter != null)
            {
                emitter.SetParameter("State", 0);
                emitter.Play();
            }            

            if (rotates != null && rotates.Length > 0)
            {
                foreach (var rot in rotates)
                {
                    // Children spin at -30 degrees per second about their local z during the move
                    // and are reset to 0 after arrival.
                    rot.rotateDegreesPerSecond = new MoveAndRotate.Vector3andSpace
                    {
                        space = Space.Self,
                        value = new Vector3(0, 0, -30)
                    };
                }
            }

            Vector2 diff;

            // MoveTowards advances at most speed * fixedDeltaTime per step, so speed 2 with a 0.02
            // s step gives 0.04 units; the loop ends once both axes are within 0.05 of dest.
            do
            {
                joint.linearOffset = Vector2.MoveTowards(joint.linearOffset, dest, speed * Time.fixedDeltaTime);
                diff = math.abs(joint.linearOffset - dest);
                yield return m_WaitForFixedUpdate;
            } while (diff.x > 0.05f || diff.y > 0.05);
            if (emitter != null)
            {
                emitter.SetParameter("State", 1);
            }

            if (rotates != null && rotates.Length > 0)
            {
                foreach (var rot in rotates)
                {
                    rot.rotateDegreesPerSecond = new MoveAndRotate.Vector3andSpace
                    {
                        space = Space.Self,
                        value = new Vector3(0, 0, 0)
                    };
                }
            }
        }

        /// <summary>
        /// Requires an object at the path Player_Monster/Sprite with a PlayerController. The time
        /// scale is set to 0 after the coroutine starts, and the coroutine counts unscaled time, so
        /// it keeps running.
        /// </summary>
        public void ExitLevelToSkillSelection()
        {
            MusicManager.Parameters.LevelComplete = 1.0f;
            PauseMenu.Unpause();
            var player = GameObject.Find("Player_Monster/Sprite").GetComponent<PlayerController>();
            player.HideUI();
            player.Transform.gameObject.SetActive(false);
            StartCoroutine(CutsceneLoadSkillScreen());
            Time.timeScale = 0;
        }

        /// <summary>
        /// Time accumulates across both loops, so the fade starts at 5 s, runs for 1 s, and the
        /// scene loads at 6 s of real time.
        /// </summary>
        IEnumerator CutsceneLoadSkillScreen()
        {
            float time = 0;

            while ((time += Time.unscaledDeltaTime) < 5.0f)
                yield return null;

            FadeThisGroup();

            while ((time += Time.unscaledDeltaTime) < 6.0f)
                yield return null;

            LoadSkillScreen();
        }

        void LoadSkillScreen()
        {
            // Loads build index 1 on top of the current scene rather than replacing it.
            UnityEngine.SceneManagement.SceneManager.LoadScene(1, UnityEngine.SceneManagement.LoadSceneMode.Additive);
        }

        void FadeThisGroup()
        {
            // Fades this object's CanvasGroup alpha from 1 to 0 over 1 second of unscaled time.
            Common_FadeCanvasGroup(GetComponent<CanvasGroup>(), 1, 0, 1);
        }

        //Experimental Method, Highly generic, can alter any given canvas group over a given duration
        public void Common_FadeCanvasGroup(CanvasGroup group, float from, float to, float duration)
        {
            StartCoroutine(CrossfadeGroup(group, from, to, duration));
        }

        Coroutine m_MaterialColorRoutine;
        /// <summary>
        /// Returns early when the colour already matches; otherwise any running colour routine is
        /// stopped, so only one routine drives the property.
        /// </summary>
        public void Common_SetMaterialColor(Material material, string propname, Color color)
        {
            if (color == material.GetColor(propname))
                return;

            if (m_MaterialColorRoutine != null)
                StopCoroutine(m_MaterialColorRoutine);

            m_MaterialColorRoutine = StartCoroutine(SetMaterialColor(material, propname, color));
            material.SetColor(propname, color);
        }

        public void Common_FadeRawImageColor(RawImage image, Color endColor, float duration)
        {
            // Calls Graphic.CrossFadeColor with ignoreTimeScale true and useAlpha false, so RGB
            // fades in real time and alpha is left alone.
            image.CrossFadeColor(endColor, duration, true, false);
        }

        public void Common_FadeRawImageColor2(RawImage image, Color startColor, Color endColor, float duration)
        {
            StartCoroutine(FadeRawImage2Helper(image, startColor, endColor, duration));
        }

        public void Common_FadeRawImageColor3(RawImage image, Color startColor, Color midColor, Color endColor, float duration)
        {
            StartCoroutine(FadeRawImage3Helper(image, startColor, midColor, endColor, duration));
        }

        /// <summary>
        /// A linear fade over duration seconds of unscaled time that ends exactly on endColor.
        /// </summary>
        IEnumerator FadeRawImage2Helper(RawImage image, Color startColor, Color endColor, float duration)
        {
            float time = 0;
            while (time < duration)
            {
                image.color = Color.Lerp(startColor, endColor, time / duration);
                time += Time.unscaledDeltaTime;
                yield return null;
            }
            image.color = endColor;
            yield return null;
        }

        /// <summary>
        /// Time runs at double rate, so each leg takes duration / 2 and the whole fade takes
        /// duration; with duration 2, reaching midColor takes 1 s and reaching endColor takes 1 s.
        /// </summary>
        IEnumerator FadeRawImage3Helper(RawImage image, Color startColor, Color midColor, Color endColor, float duration)
        {
            float time = 0;
            while (time < duration)
            {
                image.color = Color.Lerp(startColor, midColor, time / duration);
                time += Time.unscaledDeltaTime * 2;
                yield return null;
            }
            time = 0;
            while (time < duration)
            {
                image.color = Color.Lerp(midColor, endColor, time / duration);
                time += Time.unscaledDeltaTime * 2;
                yield return null;
            }
            image.color = endColor;
            yield return null;
        }

        /// <summary>
        /// Finishes in about half a second of unscaled time with a quadratic ease-in, so at time
        /// 0.5 the colour is 25% of the way there; it clears m_MaterialColorRoutine at the end.
        /// </summary>
        IEnumerator SetMaterialColor(Material material, string propname, Color endColor)
        {
            Color startColor = material.GetColor(propname);
            float time = 0;
            while (time <= 1)
            {
                time += Time.unscaledDeltaTime * 2;
                material.SetColor(propname, Color.Lerp(startColor, endColor, time * time));
                yield return null;
            }
            material.SetColor(propname, endColor);
            m_MaterialColorRoutine = null;
        }

        public void Common_ForceOnHitAfterDelay(float seconds)
        {
            // Invoke looks the method up by name and waits in scaled time, so the call stalls
            // while timeScale is 0.
            Invoke(nameof(Common_ForceOnHit), seconds);
        }

        public void Common_ForceOnHit()
        {
            m_OnHit?.Invoke();
        }

        public void Common_ChangeCharacterLoadout(Character character)
        {
            character.Animator.SetTrigger("loadout");
        }

        public void HunterCutscene(GameObject character, GameObject dialog, float seconds)
        {
            // The given object must carry a Character; if it does not, the coroutine exits at
            // once.
            StartCoroutine(HunterCutscene(character.GetComponent<Character>(), dialog, seconds));
        }

        IEnumerator HunterCutscene(Character character, GameObject dialog, float seconds)
        {
            if (character == null) yield break;
            // The hunter's TargetData entity is resolved to that entity's PlayerController.
            character.GetEntity(out Entity entity, out EntityManager manager);
            var targetEntity = character.GetEntityData<TargetData>(manager, entity).Value;
            PlayerController targetCharacter = character.GetEntityComponent<PlayerController>(manager, targetEntity);

            // A target hanging on a ledge is pulled up if it is at or below the hunter; otherwise
            // it lets go.
            if (targetCharacter != null && targetCharacter.LedgeCaught)
            {
                if (targetCharacter.Transform.position.y <= character.Transform.position.y)
                    targetCharacter.UpAction = true;
                else
                    targetCharacter.LedgeCaught = false;
            }

            WaitForSeconds waitSeconds = new WaitForSeconds(seconds);
            // Ready means a horizontal speed of at most 0.5 and a base layer in Idle, Run or
            // Shuffle; this is checked each frame after the fixed wait.
            WaitUntil waitReady = new WaitUntil(() =>
            {
                var state = character.Animator.GetCurrentAnimatorStateInfo(0);
                return Mathf.Abs(character.RigidBody.velocity.x) <= 0.5f &&
                      (state.IsName("Idle") || state.IsName("Run") || state.IsName("Shuffle"));
            });

            yield return waitSeconds;
            yield return waitReady;

            if (targetCharacter != null)
            {
                // FlipX false is treated as facing +x, so the hunter flips when the target lies on
                // the side it is not facing.
                float diff = targetCharacter.Transform.position.x - character.Transform.position.x;
                if ((character.FlipX == false && diff < 0) ||
                    (character.FlipX == true && diff > 0))
                {
                    character.FlipX = !character.FlipX;
                }
                character.UpdateDirection();
            }

            // After turning, the sequence is loadout, 0.75 s, dialog shown, 5 s, attack, 0.75 s,
            // then OnAttackHit, about 6.5 s of scaled time in all.
            WaitForSeconds attackDelay = new WaitForSeconds(5.0f);
            WaitForSeconds shootDelay = new WaitForSeconds(0.75f);
            character.Animator.SetTrigger("loadout");
            yield return shootDelay;
            dialog.SetActive(true);
            yield return attackDelay;
            character.Animator.SetTrigger("attack");
            yield return shootDelay;
            character.OnAttackHit(0, 0, null);
        }

        public void Common_RemoveOnHitListeners()
        {
            // Has the same effect as Common_RemoveListeners with ON_HIT.
            m_OnHit.RemoveAllListeners();
        }

        /// <summary>
        /// UnityEvent.RemoveAllListeners drops only listeners added from code, so listeners set up
        /// in the inspector stay.
        /// </summary>
        public void Common_RemoveListeners(ListenerType type)
        {
            UnityEvent listener = null;

            switch (type)
            {
                case ListenerType.ON_ENABLE:
                    listener = m_OnEnable;
                    break;

                case ListenerType.ON_DISABLE:
                    listener = m_OnDisable;
                    break;

                case ListenerType.ON_SIGHT:
                    listener = m_OnSight;
                    break;

                case ListenerType.ON_LEAVE_SIGHT:
                    listener = m_OnLeaveSight;
                    break;

                case ListenerType.ON_HIT:
                    listener = m_OnHit;
                    break;
            }

            listener?.RemoveAllListeners();
        }

        public void Common_SwapSpriteHealthThreshold(Character character, float minHealth, Image image, Sprite sprite)
        {
            // Checked once when called: health at or above minHealth swaps the sprite, and lower
            // health leaves it unchanged.
            if (character.Health >= minHealth)
            {
                image.sprite = sprite;
            }
        }

        public void Common_FadeInImage(Image image, float duration)
        {
            StartCoroutine(CrossfadeImageRoutine(image, 0, 1, duration));
        }

        public void Common_FadeOutImage(Image image, float duration)
        {
            StartCoroutine(CrossfadeImageRoutine(image, 1, 0, duration));
        }

        /// <summary>
        /// Only alpha changes, with RGB taken from the image at the start; a duration of 0 or less
        /// sets the final alpha at once.
        /// </summary>
        public static IEnumerator CrossfadeImageRoutine(Image image, float from, float to, float duration)
        {
            if (image == null) yield break;

            float time = 0;
            Color color = image.color;
            while (time < duration)
            {
                color.a = Mathf.Lerp(from, to, time / duration);
                image.color = color;
                time += Time.unscaledDeltaTime;
                yield return null;
            }
            color.a = to;
            image.color = color;
        }

        public static IEnumerator CrossfadeGroup(CanvasGroup group, float from, float to, float duration)
        {
            if (group == null) yield break;

            float time = 0;
            while (time < duration)
            {
                // Rechecked each frame because a Unity object destroyed mid-fade compares equal to
                // null.
                if (group == null) yield break;

                group.alpha = Mathf.Lerp(from, to, time / duration);
                time += Time.unscaledDeltaTime;
                yield return null;
            }
            group.alpha = to;
        }

        public void Common_DeleteObject(GameObject go)
        {
            // Destroy takes effect at the end of the current frame.
            if (go != null)
                Destroy(go);
        }

        public void Common_RectPosToZero(RectTransform transform, float duration)
        {
            StartCoroutine(RectPosToZero(transform, duration));
        }

        IEnumerator RectPosToZero(RectTransform transform, float duration)
        {
            Vector2 pos = transform.anchoredPosition;
            float time = 0;
            while (time < duration)
            {
                var num = time / duration;
                // A symmetric ease-in-out t²/(2(t²-t)+1): at t 0.25 the factor is 0.1, at 0.5 it
                // is 0.5, and at 0.75 it is 0.9.
                transform.anchoredPosition = math.lerp(pos, Vector2.zero, num * num / (2.0f * (num * num - num) + 1.0f));
                time += Time.unscaledDeltaTime;
                yield return null;
            }
            transform.anchoredPosition = Vector2.zero;
        }

        //sets an object active after a given time
        //will stop if parent is disabled
        //cannot be shut off once in progress
        public void Common_SetActiveAfterDelay(GameObject gameObject, bool enable, float seconds)
        {
            StartCoroutine(Helper_Common_SetActiveAfterDelay(gameObject, enable, seconds));
        }

        public void Common_SpawnTip(Transform follow, Vector2 offset, string message, INPUTFLAG button, bool wantTrackedInput)
        {
            TutorialTip.Create(follow, offset, message, button, wantTrackedInput, 5, -1);
        }

        /// <summary>
        /// Works like Common_SetActiveAfterDelay but waits in real time, so it still fires while
        /// timeScale is 0.
        /// </summary>
        public void Common_SetActiveAfterDelayRealtime(GameObject gameObject, bool enable, float seconds)
        {
            StartCoroutine(Helper_Common_SetActiveAfterDelayRealtime(gameObject, enable, seconds));
        }

        IEnumerator Helper_Common_SetActiveAfterDelay(GameObject gameObject, bool enable, float seconds)
        {
            // A zero or negative delay still waits one frame before the change, and the null check
            // covers objects destroyed during the wait.
            if (seconds <= 0)
            {
                yield return null;
            }
            else
            {
                yield return new WaitForSeconds(seconds);
            }   

            if (gameObject != null)
            {
                gameObject.SetActive(enable);
            }
        }

        IEnumerator Helper_Common_SetActiveAfterDelayRealtime(GameObject gameObject, bool enable, float seconds)
        {
            if (seconds <= 0)
            {
                yield return null;
            }
            else
            {
                yield return new WaitForSecondsRealtime(seconds);
            }

            if (gameObject != null)
            {
                gameObject.SetActive(enable);
            }
        }

        [System.Serializable]
        public struct CharacterDeathEvent
        {
            /// <summary>
            /// The character whose OnDeath fires Event; the subscription is made in Awake.
            /// </summary>
            public Character Target;
            public UnityEvent Event;
        }
    }
}
