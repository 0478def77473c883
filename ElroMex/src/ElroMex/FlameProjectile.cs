/*
 * Holds guard-type characters in place and damages them each physics step while the projectile's
 * damage is above zero. Fire mirrors the sprite and collider for leftward shots and, if the
 * collider is already enabled, disintegrates dead enemy entities inside it. OnTriggerEnter2D adds
 * each newly touched guard, other than the owner, to m_Target, freezes its animation and starts a
 * scream. FixedUpdateMe then either routes damage through the target's guard absorption or applies
 * it directly, shaking the sprite and pushing the body. Disable releases every held target and
 * zeroes the damage, which ends the per-step damage.
 */
using System.Collections.Generic;
using System.Linq;
using ElroMex.Components;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;

namespace ElroMex
{
    public class FlameProjectile : Projectile
    {
        /// <summary>
        /// Short-name hashes of guard animator states, compared in FixedUpdateMe against each
        /// target's current state to decide whether its guard absorption applies.
        /// </summary>
        private static int m_GuardIdleHash = Animator.StringToHash("Guard Idle");
        private static int m_GuardStartHash = Animator.StringToHash("Guard Start");
        private static int m_GuardEndHash = Animator.StringToHash("Guard End");
        private static int m_GuardHitHash = Animator.StringToHash("Guard Hit");

        public override bool m_UseLateUpdate => false;
        public override bool m_UseFixedUpdate => true;

        /// <summary>
        /// Kept parallel with m_Screams: OnTriggerEnter2D appends to both lists together, so
        /// m_Screams[i] is the scream started for m_Target[i], and Disable relies on that pairing.
        /// </summary>
        private List<Character> m_Target = new List<Character>(8);
        private Vector2 m_Direction;

        private List<FMOD.Studio.EventInstance> m_Screams = new List<FMOD.Studio.EventInstance>(8);

        private void Enable()
        {
            GetComponent<Collider2D>().enabled = true;
        }

        private void EliminateDead()
        {
            // Scans ECS entities that have Dead, Position and Enemy, and starts Disintegrate on
            // each one whose xy position lies inside the collider's world-space axis-aligned
            // bounds, edges included.
            var collider = GetComponent<Collider2D>();
            var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
            var scanningQuery = entityManager.CreateEntityQuery(typeof(Dead), typeof(Position), typeof(Enemy));
            int numberOfEnemies = scanningQuery.CalculateEntityCount();
            var entities = scanningQuery.ToEntityArray(Allocator.TempJob);
            var positions = scanningQuery.ToComponentDataArray<Position>(Allocator.TempJob);
            var enemies = scanningQuery.ToComponentArray<Enemy>();

            for (int i = 0; i < numberOfEnemies; i++)
            {
                var pos = positions[i].Value.xy;
                var bounds = collider.bounds;

                if (math.all(pos >= (float2)(Vector2)bounds.min
                    & pos <= (float2)(Vector2)bounds.max))
                {
                    StartCoroutine(enemies[i].Disintegrate());
                }
            }

            // The Allocator.TempJob arrays must be disposed here; the Enemy array from
            // ToComponentArray is a managed array and has no Dispose.
            entities.Dispose();
            positions.Dispose();
        }

        private void Disable()
        {
            // Releases every held target: it clears IsHeld, restores PlaybackSpeed to 1 and
            // recentres the sprite, undoing the freeze from OnTriggerEnter2D and the jitter from
            // FixedUpdateMe.
            GetComponent<Collider2D>().enabled = false;

            for (int i = 0; i < m_Target.Count; i++)
            {
                m_Target[i].IsHeld = false;
                m_Target[i].PlaybackSpeed = 1;
                m_Target[i].SpriteTransform.localPosition = Vector3.zero;

                // Fades out the paired scream only for targets that are still alive.
                if (m_Target[i].Health > 0)
                {
                    m_Screams[i].stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
                }
            }

            // Zeroing the damage stops FixedUpdateMe from hurting targets on later steps.
            m_Damage = 0;
        }

        public override void Fire(Character owner, Vector2 direction, int layer)
        {
            Owner = owner;

            // Moves the projectile one unit along local z.
            transform.localPosition += Vector3.forward;

            // For leftward shots, flips the sprite and mirrors the collider offset and the first
            // child's local x, so the flame and its hit area extend to the left.
            if (direction.x < 0)
            {
                GetComponent<SpriteRenderer>().flipX = true;
                GetComponent<Collider2D>().offset *= new Vector2(-1, 1);
                var child = transform.GetChild(0);
                child.localPosition = Vector3.Scale(child.localPosition, new Vector3(-1, 1, 1));
            }

            m_Direction = direction;

            // Dead enemies are cleared only if the collider is already enabled when fired.
            if (GetComponent<Collider2D>()?.enabled == true)
            {
                EliminateDead();
            }
        }

        public void Destroy()
        {
            Destroy(gameObject);
        }

        public override void OnTriggerEnter2D(Collider2D collision)
        {
            var feeder = collision.GetComponent<HitboxFeeder>();

            if (feeder != null && feeder.Type == HitboxManager.HitboxType.GUARD)
            {
                var newTarget = feeder.Owner;

                // Each character is held at most once, and the owner is never held by its own
                // flame.
                if (!m_Target.Contains(newTarget) && newTarget != Owner)
                {
                    m_Target.Add(newTarget);

                    m_Screams.Add(newTarget.EVENT_PLAY_AUDIO(new FMODAudioEvent.Data()
                    {
                        attached = true,
                        alertType = FMODAudioEvent.Data.AlertSourceType.STATIC_RANGE,
                        audioCategory = FMODAudioEvent.Data.AudioCategory.SPEECH,
                        audioPriority = 99,
                        estimatedDuration = 3,
                        isSuspicious = true,
                        willAlert = true,
                        staticAlertRange = 50,
                        eventName = "event:/NPC/Speech/FireScream"
                    }));

                    // Freezes the target: IsHeld is set and the animation is paused until Disable
                    // restores both.
                    newTarget.IsHeld = true;
                    newTarget.PlaybackSpeed = 0;
                }
            }
        }

        public override void FixedUpdateMe()
        {
            // Damage is scaled by the fixed step, so it is a rate per second: m_Damage 30 with a
            // 0.02 s step deals 0.6 per step.
            if (m_Damage > 0)
            {
                for (int i = 0; i < m_Target.Count; i++)
                {
                    if (m_Target[i].Health > 0)
                    {
                        var currentState = m_Target[i].CurrentAnimationState();
                        bool applyDirectDamage = true;

                        if (m_Target[i].GuardDamageAbsorption != null)
                        {
                            // Guard absorption is used only in the Guard Idle or Guard Start
                            // state. Its first argument is this step's damage and its second is
                            // the direction scaled by 300; the returned amount is applied as a hit
                            // whose strength is at least the target's poise.
                            if (currentState.shortNameHash == m_GuardIdleHash
                                || currentState.shortNameHash == m_GuardStartHash)
                            {
                                var blocked = m_Target[i].GuardDamageAbsorption.Invoke(m_Damage * Time.fixedDeltaTime, m_Direction * 300);

                                if (blocked > 0)
                                {
                                    m_Target[i].OnHitReceived(blocked, Mathf.Max(m_Target[i].Poise, m_Strength), default, Owner);

                                    // Both states that pass the check above are in this list, so
                                    // any positive blocked amount also staggers the target.
                                    if (currentState.shortNameHash == m_GuardStartHash
                                        || currentState.shortNameHash == m_GuardIdleHash
                                        || currentState.shortNameHash == m_GuardHitHash
                                        || currentState.shortNameHash == m_GuardEndHash)
                                    {
                                        m_Target[i].Stagger();
                                    }
                                }

                                // A guarding target takes no direct damage this step, even when
                                // nothing was blocked.
                                applyDirectDamage = false;
                            }
                        }

                        if (applyDirectDamage)
                        {
                            m_Target[i].MovementModifier = 0;
                            m_Target[i].OnHitReceived(m_Damage * Time.fixedDeltaTime, m_Strength, default, Owner);
                        }

                        // Random horizontal shake of the sprite within ±3/32 = ±0.09375 units;
                        // Disable resets it to zero.
                        m_Target[i].SpriteTransform.localPosition = new Vector3(UnityEngine.Random.Range(-3f, 3f) * (1f / 32f), 0, 0);
                        // Horizontal push divided by poise, which is floored at 1: with
                        // direction.x 1 and poise 5 the force is 50 / 5 = 10 per step.
                        m_Target[i].RigidBody.AddForce(new Vector2(m_Direction.x, 0) * 50f / Mathf.Max(1, m_Target[i].Poise));
                    }
                }
            }
        }
    }
}
