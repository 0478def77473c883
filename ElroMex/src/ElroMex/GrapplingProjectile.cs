/*
 * Fires a grappling line that linecasts ahead to find what it hooks, scales itself to reach that
 * point, and freezes the owner's velocity until the pull starts. Fire records the chosen hit and
 * its origin, sizes the sprite, feeds the danger box and schedules destruction after one second.
 * On contact with a hitbox or a pickup, OnTriggerEnter2D starts a single coroutine: Yank pulls a
 * character toward the owner and may disarm or hit it, YankPickup makes the owner interact with
 * the pickup, and Breakable targets fling the owner instead. Disable turns the colliders off and
 * runs YankTerrain, which flings the owner toward the hit point if damage is still set. Each
 * coroutine first zeroes m_Damage and m_Strength, so only one pull happens per shot.
 */
using ElroMex.Interactables;
using FMODUnity;
using System.Collections;
using System.Linq;
using Unity.Mathematics;
using UnityEngine;

namespace ElroMex
{
    public class GrapplingProjectile : Projectile
    {
        public float m_MaxDistance = 5;

        public override bool m_UseLateUpdate => false;

        /// <summary>
        /// Shared across instances, because the coroutines only yield it to wait one physics step.
        /// </summary>
        private static WaitForFixedUpdate m_Wait = new WaitForFixedUpdate();
        private float m_GrabDistance;
        private bool m_GrabbedEnemy;
        private Character m_Target;
        private Coroutine m_Coroutine;
        private bool m_PausePhysics;
        /// <summary>
        /// Hit count from the most recent linecast; the valid entries in m_Raycasts are indices 0
        /// to m_NumRaycasts - 1.
        /// </summary>
        private int m_NumRaycasts;
        private RaycastHit2D m_RaycastResult;
        /// <summary>
        /// Start of the linecast that produced m_RaycastResult; FlingSelf aims from this point to
        /// the hit point.
        /// </summary>
        private Vector2 m_RaycastOrigin;
        private bool m_RayHit;

        private void Enable()
        {
            GetComponent<Collider2D>().enabled = true;
        }

        private void Disable()
        {
            foreach (var collider in GetComponentsInChildren<Collider2D>())
            {
                collider.enabled = false;
            }

            // YankTerrain runs on every Disable, but it flings the owner only if no earlier pull
            // has zeroed the damage.
            StartCoroutine(YankTerrain());
        }

        private void Destroy()
        {
            Destroy(gameObject);
        }

        public override void Fire(Character owner, Vector2 direction, int layer)
        {
            if (owner == null)
            {
                Destroy(gameObject);
                return;
            }

            // The mask covers hitbox and terrain layers, minus the shooter's own layer (layer +
            // 10), so the line cannot hook its own side.
            var mask = LayerMask.GetMask("Guard_Hitbox", "Neutral_Hitbox", "Monster_Hitbox", "Hunter_Hitbox", "Default", "Passable_Terrain");

            mask &= ~(1 << (layer + 10));

            Owner = owner;

            GetComponent<AssignPalette>()?.SetPalette(Owner.ActivePalette);
            gameObject.layer = layer + 10;

            // The global query settings are saved here and restored at the end of Fire, so that
            // only these linecasts see triggers and colliders they start inside.
            var startingRaycastHits = Physics2D.queriesHitTriggers;
            var startingInColliderStatus = Physics2D.queriesStartInColliders;

            Physics2D.queriesHitTriggers = true;
            Physics2D.queriesStartInColliders = true;

            Vector2 origin = transform.position;

            // Casts one line of length m_MaxDistance along the direction rotated by the given
            // amount, storing the origin and the hit count as side effects.
            int numberOfRaycasts(float rotation)
            {
                return m_NumRaycasts = Physics2D.LinecastNonAlloc(
                    m_RaycastOrigin = origin,
                    origin + m_MaxDistance * direction.Rotate(rotation),
                    m_Raycasts,
                    mask);
            }

            // Spread step for extra casts. When airborne it is 5; when grounded it is
            // |up·direction| × 8, capped at 5. A horizontal grounded shot gives 0, so no fan is
            // cast; a 45° shot gives about 5.66, capped to 5.
            var groundAngle = Owner.Grounded ? math.min(5, math.abs(math.dot((float2)Vector2.up, direction)) * 8) : 5;

            int r;

            // If the straight cast misses and the step is at least 1.5, up to six more casts
            // alternate +r and −r steps for r = 1 to 3, stopping at the first hit.
            if (!(m_RayHit = numberOfRaycasts(0) > 0) && groundAngle >= 1.5f)
            {
                for (r = 1; r < 4; r++)
                {
                    if (m_RayHit = numberOfRaycasts(r * groundAngle) > 0)
                    {
                        break;
                    }

                    if (m_RayHit = numberOfRaycasts(r * -groundAngle) > 0)
                    {
                        break;
                    }
                }
            }

            if (m_RayHit)
            {
                // Defaults to the last stored hit, then scans backward for the last entry whose
                // collider has a hitbox feeder that is neither DANGER nor HURT.
                m_RaycastResult = m_Raycasts[m_NumRaycasts - 1];

                for (int i = m_NumRaycasts - 1; i >= 0; i--)
                {
                    var feeder = m_Raycasts[i].collider.GetComponent<HitboxFeeder>();

                    if (feeder != null
                        && feeder.Type != HitboxManager.HitboxType.DANGER
                        && feeder.Type != HitboxManager.HitboxType.HURT)
                    {
                        m_RaycastResult = m_Raycasts[i];
                        break;
                    }
                }
            }

            // On a hit, the horizontal velocity of the hit body's parent Rigidbody2D times 0.34
            // leads the aim point; without a body or a hit it is 0.
            float knockupOffset = m_RayHit ? m_RaycastResult.transform.GetComponentInParent<Rigidbody2D>()?.velocity.x * 0.34f ?? 0 : 0;
            // A miss gives m_MaxDistance + 0.5. A hit gives the distance from owner to aim point
            // minus 2, floored at 0, plus 0.5. The x offset counts only when its sign matches the
            // shot's x sign, and y is shifted by direction.y. A hit 6 units away gives 4.5, so the
            // x scale below is 4.5 / 5 = 0.9.
            float length = Mathf.Max(0, !m_RayHit ? m_MaxDistance : Vector2.Distance(new Vector2(m_RaycastResult.point.x + (knockupOffset < 0 == direction.x < 0 ? knockupOffset : 0f), m_RaycastResult.point.y + direction.y), owner.Transform.position) - 2f) + 0.5f;

            // The y scale of −1 mirrors the sprite for leftward shots.
            transform.localScale = new Vector3(length / m_MaxDistance, (direction.x < 0) ? -1 : 1, 1);

            SetRotationByVelocity(direction);

            Invoke("Destroy", 1);

            if (m_DangerBox != null)
            {
                var box = m_DangerBox.Collider;
                m_DangerBox.Owner = owner;
                m_DangerBox.gameObject.layer = layer + 10;
                m_DangerBox.Feed(box.size, box.offset, GetUniqueProjectileId(), ProjectileAnimID, HitboxManager.HitboxType.DANGER, new() { attackflags = HitboxManager.AttackFlag.GUARD_BREAK | HitboxManager.AttackFlag.DISARM_SHIELD });
            }

            // Starts the owner freeze handled in FixedUpdateMe.
            m_PausePhysics = true;

            Physics2D.queriesHitTriggers = startingRaycastHits;
            Physics2D.queriesStartInColliders = startingInColliderStatus;
        }

        public override void FixedUpdateMe()
        {
            base.FixedUpdateMe();

            if (!m_PausePhysics)
            {
                return;
            }

            // While paused, the owner's velocity is zeroed each step; entering a Hurt animation
            // state ends the pause early.
            if (Character.State.Hurt.Contains(Owner.Animator.GetCurrentAnimatorStateInfo(0).shortNameHash))
            {
                m_PausePhysics = false;
            }
            else
            {
                Owner.RigidBody.velocity = Vector2.zero;
            }
        }

        public override void OnTriggerEnter2D(Collider2D collision)
        {
            Pickup leafPickup = null;

            // Contacts matter only while damage or strength is nonzero. Every yank coroutine
            // zeroes both before its first yield, and StartCoroutine runs it to that point at
            // once, so the first accepted contact wins.
            if (m_Damage > 0 || m_Strength > 0)
            {
                var layer = collision.gameObject.layer;

                // Colliders on layers 11 and 13 are ignored; 13 is also the layer this projectile
                // moves to once a pull resolves.
                if (layer == 11 || layer == 13)
                {
                    return;
                }

                if (collision.GetComponent<Projectile>())
                {
                    return;
                }
                
                var feeder = collision.GetComponent<HitboxFeeder>();

                // Among non-DANGER hitboxes, the one farthest in x from the owner becomes the
                // target; m_MinDistance starts at float.MinValue, so the first contact always
                // passes.
                if (feeder != null && feeder.Type != HitboxManager.HitboxType.DANGER)
                {
                    var distance = Mathf.Abs(feeder.Owner.Transform.position.x - Owner.Transform.position.x);

                    if (distance > m_MinDistance)
                    {
                        m_MinDistance = distance;
                        m_Target = feeder.Owner;

                        if (m_Coroutine == null)
                        {
                            m_Coroutine = StartCoroutine(Yank());
                        }
                    }
                }
                else if ((leafPickup = collision.GetComponentInParent<Pickup>()) != null)
                {
                    var distance = Mathf.Abs(collision.transform.position.x - Owner.Transform.position.x);

                    if (distance > m_MinDistance)
                    {
                        m_MinDistance = distance;

                        if (m_Coroutine == null)
                        {
                            m_Coroutine = StartCoroutine(YankPickup(leafPickup));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Despite its name, this holds the largest horizontal target distance seen so far.
        /// </summary>
        private float m_MinDistance = float.MinValue;
        /// <summary>
        /// Fixed buffer for LinecastNonAlloc; at most 16 hits are stored per cast.
        /// </summary>
        RaycastHit2D[] m_Raycasts = new RaycastHit2D[16];

        private IEnumerator Yank()
        {
            // Damage and strength are cached before zeroing, because zeroing blocks further grabs
            // while the hit still needs these values.
            var dmg = m_Damage;
            var str = m_Strength;

            m_Strength = m_Damage = 0;

            m_PausePhysics = false;
            // Two physics steps pass after the owner is released, before the pull is applied.
            yield return m_Wait;
            yield return m_Wait;

            var strength = 600f;

            if (m_Target is not Breakable)
            {
                // Not normalised, so the pull grows with the distance between owner and target.
                Vector2 direction = Owner.Transform.position - m_Target.Transform.position;

                // A target whose poise + 2 is below the strength is turned to face according to
                // Owner.FlipX and its Mirror flag, knocked up, and pulled with a quarter of the
                // force (150 instead of 600).
                if (m_Target.Poise + 2 < str)
                {
                    m_Target.FlipX = m_Target.Mirror ? !Owner.FlipX : Owner.FlipX;
                    strength /= 4;
                    m_Target.EVENT_KNOCKUP();
                }

                m_Target.RigidBody.velocity = Vector2.zero;
                m_Target.RigidBody.AddForce(direction * strength, ForceMode2D.Force);

                var cstateId = m_Target.CurrentAnimatorStateID();
                bool disarmed = false;

                // A disarm is tried when the target is in a guard state, and otherwise with a 20%
                // chance; a successful disarm replaces the hit and its audio.
                if (cstateId == Character.State.GuardStart
                    || cstateId == Character.State.GuardHit
                    || cstateId == Character.State.GuardEnd
                    || cstateId == Character.State.GuardWalk
                    || cstateId == Character.State.GuardHit
                    || UnityEngine.Random.Range(0f, 1f) < 0.2f)
                {
                    disarmed = m_Target.Disarm(direction * strength);
                }

                if (!disarmed)
                {
                    m_Target.OnHitReceived(dmg, str, Vector2.zero, Owner);
                    m_Target.EVENT_PLAY_AUDIO(m_OnHitAudioEvent);
                }
            }
            else
            {
                // Breakable targets are not pulled; the owner is flung toward the stored hit point
                // instead.
                FlingSelf();
            }

            gameObject.layer = 13;
        }

        private IEnumerator YankTerrain()
        {
            // Skipped when nothing was hit, damage is already zero (for example because a yank or
            // pickup pull ran), the hit object is gone, or it has an Enemy below it; the owner
            // freeze is still released.
            if (!m_RayHit || m_Damage == 0 || m_RaycastResult.transform == null || m_RaycastResult.transform.GetComponentInChildren<Enemy>() != null)
            {
                m_Damage = m_Strength = 0;
                m_PausePhysics = false;
                yield break;
            }

            m_Damage = m_Strength = 0;
            m_PausePhysics = false;
            yield return m_Wait;
            yield return m_Wait;

            FlingSelf();
        }

        private void FlingSelf()
        {
            if (Owner.Grounded)
            {
                Owner.EVENT_AIRBORNE();
            }

            // The fling aims from the linecast origin to its hit point.
            Vector2 direction = (m_RaycastResult.point - m_RaycastOrigin).normalized;

            // A vertical component below 0.1 in size is raised to ±0.1, and an exact 0 becomes
            // 0.1. The vector is not renormalised: (0.995, 0.05) becomes (0.995, 0.1) before being
            // scaled by 50.
            if (direction.y > 0 && direction.y < 0.1f)
            {
                direction.y = 0.1f;
            }
            else if (direction.y < 0 && direction.y > - 0.1f)
            {
                direction.y = -0.1f;
            }
            else if (direction.y == 0)
            {
                direction.y = 0.1f;
            }

            Owner.RigidBody.velocity = direction * 50;

            Owner.EVENT_PLAY_AUDIO(m_OnHitAudioEvent);
        }

        private IEnumerator YankPickup(Pickup pickup)
        {
            m_Strength = m_Damage = 0;

            m_PausePhysics = false;
            // Pickups wait only one physics step before the owner interacts with them.
            yield return m_Wait;

            gameObject.layer = 13;
            Owner.EVENT_PLAY_AUDIO(m_OnHitAudioEvent);
            pickup.Interact(Owner);
        }
    }
}
