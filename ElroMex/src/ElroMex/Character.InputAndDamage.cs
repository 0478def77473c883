using System;
using System.Collections;
using System.Collections.Generic;
using BeardedManStudios.Forge.Networking;
using BeardedManStudios.Forge.Networking.Unity;
using ElroMex.Components;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ElroMex
{
    public partial class Character : MonoBehaviour, UpdaterInterface, Interactables.IInteractable
    {
        /// <summary>
        /// Remote calls a character sends to its copies on the other peers.
        /// </summary>
        public enum RPCAction
        {
            OnHit,
            OnGuard,
            OnAttack
        }

        /// <summary>
        /// A hit whose poise damage beats poise by this much throws the character back; a smaller
        /// margin only staggers it.
        /// </summary>
        const float KNOCKBACK_POISE_MARGIN = 3f;

        bool m_NetworkFlipX;

        /// <summary>
        /// Every enabled character, by unique id.
        /// </summary>
        public static IReadOnlyDictionary<uint, Character> Instances => m_ActiveCharacters;

        public Entity Entity => m_Entity != null ? m_Entity.Entity : Entity.Null;
        public EntityManager EntityManager => m_Entity != null ? m_Entity.EntityManager : default;

        /// <summary>
        /// Set some seconds after death. An inactive body no longer reacts to hitboxes.
        /// </summary>
        public bool Inactive { get; protected set; }

        public T AddComponent<T>() where T : Component
        {
            return gameObject.AddComponent<T>();
        }

        /// <summary>
        /// Backs the Grounded property. The Grounded entity tag and the landing and take-off hooks
        /// follow each change.
        /// </summary>
        void SetGrounded(bool grounded)
        {
            if (m_Grounded == grounded)
                return;

            m_Grounded = grounded;
            if (grounded)
            {
                this.UpdateEntityData(new Components.Grounded());
                Hooks.OnGrounded?.Invoke();
            }
            else
            {
                this.RemoveEntityData<Components.Grounded>();
                Hooks.OnBecomeAirborne?.Invoke();
            }
        }

        /// <summary>
        /// Gives another renderer, such as a ghost image, the normal and emission maps this
        /// character shows now.
        /// </summary>
        public void UpdateLightingData(SpriteRenderer renderer)
        {
            UpdateLightingData(renderer, m_NormalMap, m_EmissionMap);
        }

        /// <summary>
        /// True when this character sees the other entity as one of its own team. With useDisguise
        /// a disguised entity shows the team of its disguise.
        /// </summary>
        public bool PerceivedAsSameTeam(Entity other, bool useDisguise)
        {
            if (!GetEntity(out var self, out var manager) || !manager.Exists(other))
                return false;

            TEAM team = GetEntityData<Team>(manager, self).Value;
            TEAM perceived = useDisguise && manager.HasComponent<DisguiseData>(other)
                ? manager.GetComponentData<DisguiseData>(other).Team
                : GetEntityData<Team>(manager, other).Value;

            return team == perceived;
        }

        #region Input
        /// <summary>
        /// Receives pressed buttons, and released ones with the NEGATIVE bit set, and turns them
        /// into actions: animator triggers for attacks, dodges and jumps, guard, ladder and ledge
        /// handling, interaction, loadout changes and abilities (a face button with a shift held).
        /// </summary>
        public virtual void InputListener(INPUTFLAG input)
        {
            if ((input & INPUTFLAG.NEGATIVE) != 0)
            {
                if (checkflag(input, INPUTFLAG.GUARD))
                    IsGuarding = false;
                return;
            }

            if (m_Health <= 0f || Inactive)
                return;

            if (checkflag(input, INPUTFLAG.TRANSFORM))
            {
                InputLoadoutSwitch();
                return;
            }

            // A shift pressed now or still held turns the face buttons into ability slots.
            INPUTFLAG shifts = (input | InputState) & INPUTFLAG.TRANSFORM;
            if (shifts != 0)
            {
                int slot = AbilitySlot(input, shifts);
                if (slot >= 0)
                {
                    if (CanCastAbility(slot))
                    {
                        IsGuarding = false;
                        m_LastActionTime = Time.time;
                        CastAbility(slot);
                    }
                    return;
                }
            }

            if (checkflag(input, INPUTFLAG.DPAD_UP))
                Interact();

            if ((checkflag(input, INPUTFLAG.UP) || checkflag(input, INPUTFLAG.DOWN)) && m_IsNearLadder && !IsClimbing && !LedgeCaught)
                IsClimbing = true;

            if (LedgeCaught && m_LedgeDetachDirection != 0 && checkflag(input, m_LedgeDetachDirection))
                LedgeCaught = false;

            if (checkflag(input, INPUTFLAG.GUARD))
            {
                IsGuarding = true;
                m_LastActionTime = Time.time;
            }

            if (checkflag(input, INPUTFLAG.JUMP))
            {
                // Down and jump together slide; without a slide it is an ordinary jump.
                if (!(checkstate(input, INPUTFLAG.DOWN) && !IsClimbing && !LedgeCaught && AttemptSlide()))
                {
                    if (IsClimbing)
                        IsClimbing = false;
                    else if (LedgeCaught)
                        LedgeCaught = false;

                    IsGuarding = false;
                    m_Animator.SetTrigger(Property.Event.Jump);
                }
            }

            if (checkflag(input, INPUTFLAG.DODGE) && CanDodge && m_GuardMeter >= m_MaxGuardMeter * STAMINA_ACTION_COST)
            {
                IsGuarding = false;
                m_LastActionTime = Time.time;
                m_Animator.SetTrigger(Property.Event.Dodge);
            }

            // Attacks keep a disguise on: a disguised attacker strikes harder (HitboxContact).
            if (checkflag(input, INPUTFLAG.BASICATTACK) || checkflag(input, INPUTFLAG.HEAVYATTACK))
            {
                IsGuarding = false;
                m_LastActionTime = Time.time;
                m_Animator.SetTrigger(checkflag(input, INPUTFLAG.HEAVYATTACK) ? Property.Event.HeavyAttack : Property.Event.Attack);
            }
        }

        /// <summary>
        /// Receives the buttons held now. Letting go of guard lowers it.
        /// </summary>
        public virtual void InputChanged(INPUTFLAG state)
        {
            InputState = state;

            if (IsGuarding && !checkflag(state, INPUTFLAG.GUARD))
                IsGuarding = false;
        }

        /// <summary>
        /// Left shift picks slots 0-3, right shift slots 4-7; the face button picks the slot in
        /// the set: basic attack, heavy attack, jump, dodge. -1 when no face button is pressed.
        /// </summary>
        static int AbilitySlot(INPUTFLAG input, INPUTFLAG shifts)
        {
            int set = (shifts & INPUTFLAG.LSHIFT) != 0 ? 0 : 4;

            if ((input & INPUTFLAG.BASICATTACK) != 0) return set;
            if ((input & INPUTFLAG.HEAVYATTACK) != 0) return set + 1;
            if ((input & INPUTFLAG.JUMP) != 0) return set + 2;
            if ((input & INPUTFLAG.DODGE) != 0) return set + 3;
            return -1;
        }
        #endregion

        #region Networking
        /// <summary>
        /// Hit handler: damage, poise damage, force and the network id of the attacker, in that
        /// order. Damage goes through the damage hooks, damage resistance and armor before it
        /// reaches health; poise decides between flinching, staggering and being thrown back.
        /// </summary>
        public void onhit(RpcArgs args)
        {
            var damage   = args.GetNext<float>();
            var strength = args.GetNext<float>();
            var force    = args.GetNext<Vector2>();
            var sender   = args.GetNext<uint>();

            MainThreadManager.Run(() =>
            {
                m_ActiveCharacters.TryGetValue(sender, out var attacker);
                ReceiveHit(damage, strength, force, attacker);
            });
        }

        /// <summary>
        /// Attack-landed handler: the energy gained and the network id of the character hit. The
        /// attacker gains the energy, opens its attack-hit cancel, and freezes once per attack.
        /// </summary>
        public void onattack(RpcArgs args)
        {
            var apgain   = args.GetNext<float>();
            var receiver = args.GetNext<uint>();

            MainThreadManager.Run(() =>
            {
                m_ActiveCharacters.TryGetValue(receiver, out var target);

                Stamina += apgain;
                AttackHit = true;
                m_LastActionTime = Time.time;

                if (m_HitboxManager != null)
                    PlayHitStop();

                Hooks.OnAttackHit?.Invoke(target);
            });
        }

        /// <summary>
        /// There is no Forge transport in this build, so a call meant for every peer, or for the
        /// owner, is delivered to this peer's own handler.
        /// </summary>
        void SendRPC(RPCAction action, Receivers receivers, params object[] args)
        {
            if (receivers != Receivers.All && receivers != Receivers.Owner)
                return;

            var rpc = new RpcArgs(args, default(RPCInfo));
            switch (action)
            {
                case RPCAction.OnHit:
                    onhit(rpc);
                    break;
                case RPCAction.OnGuard:
                    onguard(rpc);
                    break;
                case RPCAction.OnAttack:
                    onattack(rpc);
                    break;
            }
        }

        /// <summary>
        /// The owner simulates its character. A copy on another peer takes the owner's flags from
        /// the network object and returns true, so it skips the local simulation.
        /// </summary>
        bool NetworkUpdate()
        {
            if (networkObject.IsOwner)
                return false;

            if (m_IsGuarding != networkObject.guard)
                m_Animator.SetBool(Property.Boolean.Guarding, m_IsGuarding = networkObject.guard);

            if (IsClimbing != networkObject.climbing)
                IsClimbing = networkObject.climbing;

            if (LedgeCaught != networkObject.ledge)
                LedgeCaught = networkObject.ledge;

            if (m_NetworkFlipX != networkObject.flipx)
                FlipX = m_NetworkFlipX = networkObject.flipx;

            UpAction = networkObject.upaction;
            DownAction = networkObject.downaction;
            return true;
        }
        #endregion

        #region Hits and death
        void ReceiveHit(float damage, float strength, Vector2 force, Character attacker)
        {
            bool wasAlive = m_Health > 0f;

            if (wasAlive)
            {
                Hooks.OnReceivingDamage?.Invoke(attacker, ref damage);

                damage *= math.max(0f, Stats.DamageResistance.Multiplier);
                if (damage > 0f)
                    damage = AbsorbWithArmor(damage);

                Health = m_Health - damage;

                if (attacker != null && attacker != this)
                    SwearEnemy(attacker);
            }

            force *= Stats.ForceResistance.Multiplier;

            if (damage > 0f)
                HitFlash();

            if (m_Health <= 0f)
            {
                if (wasAlive)
                    Die();

                // A body is still thrown about by hits until it turns inactive.
                if (force != Vector2.zero)
                {
                    KnockedBack = true;
                    StartCoroutine(HitstopNowForce(force));
                }
                return;
            }

            if (SuperPoise || strength <= Poise)
            {
                // Poise holds: the hit only shakes the sprite.
                StartCoroutine(HitShake(0.2f, 0.25f));
                return;
            }

            IsGuarding = false;
            if (LedgeCaught)
                LedgeCaught = false;
            if (IsClimbing)
                IsClimbing = false;

            if (strength >= Poise + KNOCKBACK_POISE_MARGIN)
            {
                KnockedBack = true;
                StartCoroutine(HitstopNowForce(force));
            }
            else
            {
                m_Animator.SetTrigger(Property.Event.Stagger);
                StartCoroutine(HitstopNow());
                StartCoroutine(HitShake(0.2f, 0.25f, m_HitStopDuration));
                StartCoroutine(ApplyForceAfterTime(force * 0.5f));
            }
        }

        /// <summary>
        /// Volatile armor soaks damage first, then armor, one point for each point of damage (a
        /// started point counts whole). Returns the damage left for health. For example 7.5 damage
        /// against 2 volatile armor and 3 armor uses both up and leaves 2.5.
        /// </summary>
        float AbsorbWithArmor(float damage)
        {
            int soak = math.min(VolatileArmor, (int)math.ceil(damage));
            if (soak > 0)
            {
                VolatileArmor -= soak;
                damage -= soak;
            }

            soak = math.min(Armor, (int)math.ceil(damage));
            if (soak > 0)
            {
                Armor -= soak;
                damage -= soak;
            }

            return math.max(0f, damage);
        }

        /// <summary>
        /// A teammate that strikes this character becomes its sworn enemy, whom it may fight back
        /// despite the shared team.
        /// </summary>
        void SwearEnemy(Character attacker)
        {
            if (!GetEntity(out var self, out var manager) || !attacker.GetEntity(out var other, out _) || !manager.Exists(other))
                return;

            if (GetEntityData<Team>(manager, self).Value != GetEntityData<Team>(manager, other).Value)
                return;

            var sworn = manager.HasComponent<SwornEnemy>(self) ? manager.GetBuffer<SwornEnemy>(self) : manager.AddBuffer<SwornEnemy>(self);
            if (SwornEnemy.IndexOf(ref sworn, other) < 0)
                sworn.Add(new SwornEnemy { Target = new TargetData(other), ID = attacker.CharacterID });
        }

        void Die()
        {
            // EntityUpdater stops copying an enemy's stats once it is Dead, so the copy that the
            // AI reads (a dead ally, a dead target) gets its last health here.
            if (GetEntity(out var self, out var manager) && manager.HasComponent<CharacterData>(self))
            {
                var data = manager.GetComponentData<CharacterData>(self);
                data.health = m_Health;
                manager.SetComponentData(self, data);
            }
            this.UpdateEntityData(new Dead());
            // The death frightens the allies who see it.
            CastMoraleEvent(-20, Components.MoraleEvent.CONDITION.NEED_LOS | Components.MoraleEvent.CONDITION.SHARE_TEAM | Components.MoraleEvent.CONDITION.TRIGGER_TEST | Components.MoraleEvent.CONDITION.DEATH, 20);

            IsGuarding = false;
            if (LedgeCaught)
                LedgeCaught = false;
            if (IsClimbing)
                IsClimbing = false;

            m_Animator.SetTrigger(Property.Event.Die);

            OnDeath?.Invoke(this);

            // The player's summons die with it.
            if (this is PlayerController)
                MessageBus.Publish();

            m_BleedRoutine = StartCoroutine(Bleed());
            StartCoroutine(BecomeInactive());
        }

        /// <summary>
        /// Runs once the character has died: after it lies on the ground for a moment a pool of
        /// blood spreads under it.
        /// </summary>
        protected virtual IEnumerator Bleed(bool waitForGround = true)
        {
            if (waitForGround)
                yield return YieldUntilGrounded;

            yield return m_BleedTimer;

            if (m_BloodPool == null)
            {
                m_BloodPool = new GameObject(name + " blood");
                m_BloodPool.layer = gameObject.layer;
                m_BloodPool.transform.position = m_Transform.position;

                var pool = m_BloodPool.AddComponent<SpriteRenderer>();
                pool.color = new Color(0.45f, 0f, 0f, 1f);
                pool.sortingOrder = SortingOrder - 1;
            }

            m_BleedRoutine = null;
        }

        IEnumerator BecomeInactive()
        {
            yield return m_InactiveTimer;

            if (m_Health > 0f)
                yield break;

            Inactive = true;
            if (m_HitboxManager != null)
                m_HitboxManager.DisableCollisions();
        }

        /// <summary>
        /// Pushes the body once the hit-stop freeze is over.
        /// </summary>
        IEnumerator ApplyForceAfterTime(Vector2 force)
        {
            yield return m_HitStopDuration;

            PhysicsActionStack.Enqueue(() => m_RigidBody.AddForce(force));
        }

        /// <summary>
        /// The body is eaten after the delay: it fades away with its blood. It is marked at once,
        /// so nothing else starts eating it meanwhile.
        /// </summary>
        public void StartDelayedConsumption(float delay)
        {
            if (GetEntity(out var entity, out var manager) && !manager.HasComponent<AssimilateTarget>(entity))
                manager.AddComponentData(entity, new AssimilateTarget());

            StartCoroutine(DelayedConsumption(delay));
        }

        IEnumerator DelayedConsumption(float delay)
        {
            yield return new WaitForSeconds(delay);

            CleanupBlood();
            StartCoroutine(CleanupBody(this));
        }
        #endregion

        #region Movement
        /// <summary>
        /// With the jump held, a jump hangs for a tenth of a second at the top of its arc.
        /// </summary>
        IEnumerator stallair()
        {
            yield return FixedYield;

            while (checkflag(InputState, INPUTFLAG.JUMP) && m_RigidBody.velocity.y > 0f && !LedgeCaught)
                yield return FixedYield;

            float hang = 0.1f;
            while (hang > 0f && checkflag(InputState, INPUTFLAG.JUMP) && !Grounded && !LedgeCaught && !KnockedBack)
            {
                var velocity = m_RigidBody.velocity;
                velocity.y = math.max(velocity.y, 0f);
                m_RigidBody.velocity = velocity;

                hang -= Time.fixedDeltaTime;
                yield return FixedYield;
            }
        }
        #endregion

        #region Angled attacks
        /// <summary>
        /// While the angled attack state plays, the override slot shows the clip of the set that
        /// matches the aim; the clips run from the upper angle to the lower one.
        /// </summary>
        IEnumerator OverridenClipSet(int stateHash, AttackAngleData angle)
        {
            var cleanup = m_AngleActionCleanup;
            var clips = angle.Clips;
            int shown = -1;

            while (CurrentAnimationState().shortNameHash == stateHash)
            {
                float upper = math.min(angle.UpperAngle, angle.LowerAngle);
                float lower = math.max(angle.UpperAngle, angle.LowerAngle);
                int index = Mathf.RoundToInt(Mathf.InverseLerp(upper, lower, AimAngle(angle)) * (clips.Length - 1));

                if (index != shown && clips[index] != null)
                {
                    AnimatorOverrides[angle.OverrideSlot] = clips[index];
                    shown = index;
                }
                yield return null;
            }

            EndAngledAction(cleanup);
        }

        /// <summary>
        /// The controller's own angled clips blend on the vertical aim, 1 straight up to -1
        /// straight down, which is written while the angled attack state plays.
        /// </summary>
        IEnumerator UnityClipSet(int stateHash, AttackAngleData angle)
        {
            var cleanup = m_AngleActionCleanup;

            while (CurrentAnimationState().shortNameHash == stateHash)
            {
                m_Animator.SetFloat(Property.Float.VelocityY, -(Mathf.InverseLerp(-90f, 90f, AimAngle(angle)) - 0.5f) * 2f);
                yield return null;
            }

            EndAngledAction(cleanup);
        }

        /// <summary>
        /// The aim from up, in [-90, 90] degrees, kept within the attack's angles. Players on
        /// mouse and keyboard aim with the mouse.
        /// </summary>
        float AimAngle(AttackAngleData angle)
        {
            Vector2 direction = m_JoystickInput;
            if (this is PlayerController player && player.InputDevice != null && player.InputDevice.ActiveInputDevice == InputHistory.INPUTTYPE.KBM)
                direction = player.InputDevice.Camera * new float2(0f, -1f);

            return math.clamp(direction.IndicateAngle(new float2(0f, 1f)),
                math.min(angle.UpperAngle, angle.LowerAngle),
                math.max(angle.UpperAngle, angle.LowerAngle));
        }

        /// <summary>
        /// An angled state left without its end event still removes its reticle. Nothing is done
        /// when the end event already ran or a newer angled attack set up its own cleanup.
        /// </summary>
        void EndAngledAction(Action<bool> cleanup)
        {
            if (cleanup == null || m_AngleActionCleanup != cleanup)
                return;

            if (HasEntityData<ActiveReticle>())
                cleanup(true);

            m_AngleActionCleanup = null;
        }
        #endregion

        /// <summary>
        /// Level telemetry of the player. Nothing is reported while Unity analytics is switched
        /// off.
        /// </summary>
        public static class Analytics
        {
            static string m_Level;
            static float m_StartTime;

            public static void PlayerStartLevel(Character player)
            {
                m_Level = SceneManager.GetActiveScene().name;
                m_StartTime = Time.unscaledTime;
            }

            public static void PlayerCompleteLevel(Character player)
            {
                if (!global::UnityEngine.Analytics.Analytics.enabled)
                    return;

                Debug.Log($"Level \"{m_Level}\" complete in {Time.unscaledTime - m_StartTime:0.0} s with {player.Health:0.#}/{player.MaxHealth:0.#} health");
            }
        }
    }
}
