/*
 * Drives a fired 2D projectile from launch to rest. Fire sets the owner, team, layer, launch
 * velocity and danger hitbox. FixedUpdateMe, driven through UpdateManager, tests overlap with the
 * owner's target hitboxes and sends hits into OnTriggerEnter2D, which resolves them as an attack,
 * a guard or a break on the struck character. Solid collisions can stick the projectile into a
 * surface with a shader fill effect, or split it into two pieces. DisableProjectile sets damage
 * and strength to zero, which turns off the hit logic and rotation tracking, and it starts a
 * coroutine that later destroys stray projectiles.
 */
using ElroMex.Behaviours;
using ElroMex.Components;
using ElroMex.Interactables;
using System.Collections;
using System.Collections.Generic;
using Unity.Mathematics;
using UnityEngine;
using static HitboxManager;
using Random = UnityEngine.Random;

#pragma warning disable 618
namespace ElroMex
{
    public class Projectile : MonoBehaviour, UpdaterInterface
    {
        public enum ONHITBEHAVIOR
        {
            NONE = 0,
            DESTROY_SELF,
            SHATTER
        }

        public enum STICKDIRECTION
        {
            NONE = 0,
            UP,
            DOWN,
            LEFT,
            RIGHT
        }

        public float m_Speed = 350f;
        public float m_Damage = 1f;
        public float m_Strength = 1f;
        public float m_APGainOnBreak = 0.2f;
        public float m_TimeToArm = 0.0f;
        public bool m_SetRotationByVelocity = true;
        public float m_MaxStuckInDepth = 1f;
        public float m_ProjectileLength = 1.5f;
        public float m_RotationOffset = 0f;
        public STICKDIRECTION m_StuckInDirection = STICKDIRECTION.RIGHT;
        public bool m_CanStick = false;
        public ONHITBEHAVIOR m_OnHitBehavior;
        public bool m_CanBreak = false;
        public UnityEngine.Object m_BrokenPieceA;
        public UnityEngine.Object m_BrokenPieceB;
        public int m_OnHitFX = 2;
        public int m_OnGuardFX = 5;
        public HitboxFeeder m_DangerBox;
        public FMODAudioEvent m_OnHitAudioEvent;

        protected static int   m_ProjectileId = 0;
        public    Rigidbody2D  m_RigidBody;

        private TEAM         m_Team = TEAM.INVALID;
        private SpriteRenderer         m_Renderer;
        private Optional<Animator>     m_Animator;
        private Optional<Collider2D>   m_Hitbox;
        private Optional<SpinAndSpiral> m_SpinController;
        private readonly Collider2D[]   m_Contacts = new Collider2D[1];

        private static                      int              m_WorldProjectileCount = 0;
        private static                      WaitForSeconds   m_OneSecond            = new WaitForSeconds(1.0f);
        private static                      WaitForSeconds   m_ThirtySeconds        = new WaitForSeconds(30f);
        private static                      float2           m_Epsilon              = new float2(0.01f, 0.01f);
        private static                      ContactFilter2D  m_Filter               = new() {useTriggers = false};
        /// <summary>
        /// Override controllers built by BreakProjectile, keyed by the hash of the clip name and
        /// shared by all projectiles.
        /// </summary>
        private static Dictionary<int, AnimatorOverrideController> CachedOverrides { get; } = new(8);
        public static int         ProjectileAnimID => 8675309;
        /// <summary>
        /// Decrements a static counter, so the ids handed out are -1, -2, -3 and so on, always
        /// negative.
        /// </summary>
        public static int         GetUniqueProjectileId() => m_ProjectileId -= 1;
        /// <summary>
        /// World-space direction the tip points, used to push a stuck projectile deeper; NONE falls
        /// back to transform.right.
        /// </summary>
        private Vector2 Forward => m_StuckInDirection switch
                                   {
                                       STICKDIRECTION.UP => transform.up,
                                       STICKDIRECTION.LEFT => -transform.right,
                                       STICKDIRECTION.RIGHT => transform.right,
                                       STICKDIRECTION.DOWN => -transform.up,
                                       _ => transform.right,
                                   };

        public Character Owner { get; protected set; }

        private void Awake()
        {
            m_Renderer      = GetComponent<SpriteRenderer>();
            m_Animator.Object = GetComponent<Animator>();
            m_SpinController.Object = GetComponent<SpinAndSpiral>();
            m_Hitbox.Object = GetComponent<Collider2D>();

            // Overrides any inspector value: sticking is enabled exactly when a stick direction is
            // chosen.
            m_CanStick = m_StuckInDirection != STICKDIRECTION.NONE;
            
            // Only a trigger collider counts as a hitbox; a solid collider is dropped here, so
            // FixedUpdateMe never runs the manual overlap test for it.
            if (m_Hitbox.IsSet && !m_Hitbox.Object.isTrigger)
                m_Hitbox.Object = null;
        }

        public FootstepTypeZone.GROUNDTYPE SurfaceType { get; set; }
        public void SetSurfaceType(FootstepTypeZone.GROUNDTYPE type)
        {
            SurfaceType = type;
        }
        
        #region UpdateManager

        public virtual bool m_UseUpdate      => false;
        public virtual bool m_UseFixedUpdate => true;
        public virtual bool m_UseLateUpdate  => true;

        private void OnEnable()
        {
            UpdateManager.AddItem( this );
            // The static count covers every enabled projectile and is what DisableWhenInactive
            // compares against 100.
            ++m_WorldProjectileCount;
        }

        private void OnDisable()
        {
            UpdateManager.RemoveItem( this );
            --m_WorldProjectileCount;
        }

        /// <summary>
        /// Destroys the object only after the 30-second wait, and only when the world holds at
        /// least 100 projectiles and this one is off camera (outside the bounds widened by 4). If
        /// the count drops below 100 once the projectile leaves view, the loop starts over and
        /// waits again.
        /// </summary>
        private IEnumerator DisableWhenInactive()
        {
            yield return m_ThirtySeconds; // Wait 30 seconds before ever thinking about this
            do
            {
                while (m_WorldProjectileCount < 100)
                    yield return m_OneSecond;

                while (CameraBounds.Instance.Contains(transform.position, 4f))
                    yield return m_OneSecond;
            } while (m_WorldProjectileCount < 100);

            Destroy(gameObject);
        }

        #endregion

        public virtual void Fire( Character owner, Vector2 direction, int layer )
        {
            Owner = owner;
            if (Owner)
                m_Team = Owner.GetEntityData<Team>().Value;

            // The physics layer is the caller's layer offset by ten, and the danger box gets the
            // same layer.
            gameObject.layer = layer + 10;
            m_RigidBody.AddForce( direction * m_Speed );

            if (m_SetRotationByVelocity)
                SetRotationByVelocity( direction );

            if (owner)
                m_Renderer.color = owner.DefaultColor;
            // This assignment replaces the velocity, scaled to one tenth of the direction vector;
            // the force added above is applied by the physics step afterwards.
            m_RigidBody.velocity = direction * 0.1f;

            if (m_DangerBox != null)
            {
                var                collider = m_DangerBox.Collider;
                m_DangerBox.Owner = owner;
                m_DangerBox.gameObject.layer = layer + 10;
                // The danger box takes its size and offset from its own collider and gets a fresh
                // negative id.
                m_DangerBox.Feed( collider.size, collider.offset, GetUniqueProjectileId(), ProjectileAnimID, HitboxType.DANGER, new() );
            }
        }

        public virtual void UpdateMe() { }

        public virtual void FixedUpdateMe()
        {
            // The arming timer counts down and stops at zero; e.g. 0.05 with a fixed step of 0.02
            // goes 0.03, 0.01, 0, and hits are ignored until it reaches zero.
            m_TimeToArm = math.max(0f, m_TimeToArm - Time.fixedDeltaTime);
            
            try
            {
                if (m_Hitbox.IsSet)
                {
                    if (m_Damage > 0.0f || m_Strength > 0.0f)
                    {
                        // Ugh... ok here's the jank check since we can't run OnTriggerEnter on FixedUpdate... 
                        if (m_Hitbox.Object.enabled && m_TimeToArm <= 0f && Owner && Owner.HasEntityData<TargetData>())
                        {
                            var aimTarget = Owner.GetEntityData<TargetData>();
                            // Tests the overlap only against the owner's current target, and only
                            // when that target is on another team than this projectile.
                            if (Owner.GetEntityData<Team>(aimTarget.Value).Value != m_Team && Owner.TryGetEntityComponent<HitboxManager>(aimTarget.Value, out var hitboxManager))
                            {
                                var targetHitboxes = hitboxManager.Hitboxes;
                                for (int i = 0, length = targetHitboxes.Length; i < length; i++)
                                {
                                    if (targetHitboxes[i].Collider.enabled)
                                    {
                                        // A plain bounds-box test, so a hit is reported as soon as
                                        // the axis-aligned boxes touch.
                                        if (targetHitboxes[i].Collider.bounds.Intersects(m_Hitbox.Object.bounds))
                                            OnTriggerEnter2D(targetHitboxes[i].Collider);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (System.Exception e)
            {
                // The exception is logged and swallowed, so the drag handling below still runs
                // this step.
                Debug.LogException(e);
            }


            // Runs only for an inert projectile (damage zero). It drags hard while touching
            // something; in flight it loses horizontal speed by a factor of 1 - 0.5·dt per step,
            // e.g. 0.99 at a fixed step of 0.02, and vertical speed is left alone.
            if (m_RigidBody && m_Damage == 0f)
            {
                int contacts = m_RigidBody.GetContacts( m_Filter, m_Contacts );
                if ( contacts > 0 )
                    m_RigidBody.drag = 3;
                else
                {
                    m_RigidBody.drag = 0;
                    m_RigidBody.velocity *= new Vector2( 1f - 0.5f * Time.fixedDeltaTime, 1 );
                }
            }
        }

        public virtual void LateUpdateMe()
        {
            // Once DisableProjectile sets damage to zero, the sprite stops turning to follow its
            // velocity.
            if (m_SetRotationByVelocity && m_Damage > 0f)
                SetRotationByVelocity( m_RigidBody.velocity );
        }

        protected void SetRotationByVelocity( Vector2 velocity )
        {
            // Atan2 gives the heading in radians; e.g. velocity (0, 1) gives 90°, which is added
            // to the offset and applied as a rotation about Z.
            float rad = Mathf.Atan2( velocity.y, velocity.x );
            float deg = rad * Mathf.Rad2Deg;

            transform.rotation = Quaternion.AngleAxis( deg + m_RotationOffset, Vector3.forward );
        }

        public virtual void OnTriggerEnter2D( Collider2D collision )
        {
            // The whole method does nothing once damage and strength are both zero, i.e. after the
            // projectile is disabled or broken.
            if (m_Damage > 0.0f || m_Strength > 0.0f)
            {
                // Any collider on these layers is ignored.
                switch (collision.gameObject.layer)
                {
                    case 11:
                    case 13:
                    case 15:
                    case 16:
                        return;
                }

                var footstep = collision.GetComponent<FootstepTypeZone>();
                if (footstep)
                {
                    // Walking through a footstep zone only records its surface, which AttemptStick
                    // later uses to decide between breaking and sticking.
                    SurfaceType = footstep.Type;
                    return;
                }
                
                if (collision.GetComponent<Projectile>())
                    return;

                HitboxFeeder hitbox = null;
                if (m_TimeToArm <= 0f)
                {
                    hitbox = collision.GetComponent<HitboxFeeder>();
                    // Hitboxes belonging to the projectile's own owner are skipped, and no hitbox
                    // is looked up until the projectile is armed.
                    if (hitbox && hitbox.Owner != Owner)
                    {
                        var owner = hitbox.Owner;
                        // A breakable with a threshold above this projectile's strength cannot be
                        // hurt, so the projectile lodges in it. It is parented to the breakable's
                        // sprite, and when the breakable dies it is released as a loose physics
                        // object on layer 13.
                        if (owner is Breakable breakable && breakable.StrengthThreshold > m_Strength)
                        {
                            transform.SetParent(breakable.SpriteTransform, true);
                            breakable.OnDeath += _ =>
                            {
                                gameObject.layer = 13;
                                transform.SetParent(null, true);

                                m_RigidBody.isKinematic = false;
                                m_RigidBody.simulated   = true;
                                if (m_RigidBody.collisionDetectionMode == CollisionDetectionMode2D.Continuous)
                                    m_RigidBody.collisionDetectionMode = CollisionDetectionMode2D.Discrete;
                                
                                GetComponent<Collider2D>().enabled = true;
                            };

                            StickItIn();
                            DisableProjectile();
                            return;
                        }

                        HitboxType hitboxType = hitbox.Type;

                        // This is usually when one would bring up their guard by pressing down on the defensive stick...
                        // This is an indirect result of barely pressing/hitting away from the stick apparently
                        if (hitboxType == HitboxType.ATTACK && owner.Stats.DefenseVsRanged.Multiplier > 0f &&
                            Random.Range(0f, 1f) < owner.Stats.DefenseVsRanged.Multiplier)
                        {
                            hitboxType = HitboxType.GUARD;
                        }

                        switch (hitboxType)
                        {
                            case HitboxType.ATTACK:
                                owner.OnHitReceived( m_Damage, m_Strength, default, Owner );
                                // The last argument is true when the projectile moves left or
                                // straight up or down (dot with right ≤ 0); the guard effect uses
                                // ≥ 0 instead.
                                EffectSpawner.QueueEffect(m_OnHitFX, transform.position, owner.SortingOrder + 1, Vector2.Dot(m_RigidBody.velocity, Vector2.right) <= 0);
                                owner.EVENT_PLAY_AUDIO(m_OnHitAudioEvent);
                                OnHit(owner, hitbox.Type);

                                // DESTROY_SELF still reaches DisableProjectile below in the same
                                // call, since Destroy takes effect later.
                                if (m_OnHitBehavior == ONHITBEHAVIOR.DESTROY_SELF)
                                    Destroy(gameObject);
                                else if (m_OnHitBehavior == ONHITBEHAVIOR.SHATTER)
                                    BreakProjectile((int)math.sign(m_RigidBody.velocity.x), default);

                                DisableProjectile();
                                return;

                            case HitboxType.GUARD:
                                owner.OnGuardReceived( transform.position, Vector2.zero, m_Strength );
                                EffectSpawner.QueueEffect(m_OnGuardFX, transform.position, owner.SortingOrder + 1, Vector2.Dot(m_RigidBody.velocity, Vector2.right) >= 0);
                                OnHit(owner, hitbox.Type);
                                // A guarded projectile bounces away in the defender's facing
                                // direction at 0.4 of its horizontal speed.
                                BreakProjectile( owner.Facing.Value, default, 0.4f );
                                return;

                            case HitboxType.BREAK:
                                if ((hitbox.Flags & AttackFlag.ONLY_HIT_DOORS) != 0)
                                    return;

                                // Breaking a projectile with a BREAK hitbox adds stamina to the
                                // defender and knocks the pieces away with that hitbox's force.
                                owner.Stamina += m_APGainOnBreak;
                                OnHit(owner, hitbox.Type);
                                BreakProjectile( owner.Facing.Value, hitbox.CalcForce() );
                                return;

                            default:
                                return;
                        }
                    }
                }

                // Reached when no usable hitbox was found. Triggers pass through; a solid collider
                // drops the sorting order, and an armed projectile is disabled.
                if (collision.isTrigger)
                    return;

                m_Renderer.sortingOrder  = 4;
                
                if (m_TimeToArm <= 0f)
                    DisableProjectile();
            }
        }

        /// <summary>
        /// Freezes the projectile in place and fakes penetration in the shader. The fill amount
        /// starts at 0.15–0.25 of the max depth, and on the next frame the random depth is added on
        /// top. The sorting order goes between 4 and 10 by that depth, and the body moves forward
        /// by depth × length; e.g. random 0.5 with a max depth of 1 gives order 7 and a move of
        /// 0.75 units.
        /// </summary>
        private void StickItIn()
        {
            m_RigidBody.isKinematic = true;
            m_RigidBody.simulated = false;
            GetComponent<Collider2D>().enabled = false;
            gameObject.layer = 14;

            if (m_Animator.IsSet)
                m_Animator.Object.enabled = false;
            
            float random = Random.Range( 0f, 1f ) * m_MaxStuckInDepth;
            float random1 = Random.Range( 0.15f, 0.25f ) * m_MaxStuckInDepth;
            var block = new MaterialPropertyBlock();
            m_Renderer.GetPropertyBlock(block);
            block.SetFloat("_FillAmount", random1);
            block.SetVector("_SpriteFillOffset", GetSpriteFillOffsets());
            m_Renderer.SetPropertyBlock(block);
            
            // The coroutine is a local function that closes over the block and both random values,
            // so the second-frame update reuses them.
            StartCoroutine( ChangeOrderInSeconds() );

            IEnumerator ChangeOrderInSeconds()
            {
                yield return null;
                block.SetFloat("_FillAmount", random1 + random);
                block.SetVector("_SpriteFillOffset", GetSpriteFillOffsets());
                m_Renderer.SetPropertyBlock(block);
                m_Renderer.sortingOrder = Mathf.RoundToInt(math.lerp(4f, 10f, random));

                transform.position += (Vector3)Forward * (random * m_ProjectileLength);
            }
        }

        /// <summary>
        /// Returns the sprite's rect as fractions of its texture size; e.g. a 32×32 rect at (64, 0)
        /// in a 256×128 texture gives (0.25, 0, 0.125, 0.25).
        /// </summary>
        private Vector4 GetSpriteFillOffsets()
        {
            var sprite = m_Renderer.sprite;
            var rect = sprite.rect;
            var textureSize = new Vector2(sprite.texture.width, sprite.texture.height);
            
            return new Vector4(rect.x / textureSize.x,rect.y / textureSize.y, rect.width / textureSize.x, rect.height / textureSize.y);
        }

        protected virtual void OnHit( Character target, HitboxType hitboxType )
        {
            // Reports the hit to the shooter at the projectile's strength; subclasses extend this.
            if (Owner)
                Owner.OnAttackHit( m_Strength, 0, target );
        }

        protected virtual void OnCollisionEnter2D( Collision2D collision )
        {
            // When the projectile does not stick and it hits a surface whose normal points mostly
            // up (dot above 0.5, within 60° of up), it bounces: horizontal speed keeps 75% and
            // vertical speed is reversed.
            if (!AttemptStick( collision.GetContact( 0 ) ) )
            {
                if (Vector2.Dot( collision.GetContact( 0 ).normal, Vector2.up ) > 0.5)
                    m_RigidBody.velocity *= new Vector2( 0.75f, -1f );
            }
        }

        /// <summary>
        /// Called by ProjectileWorldCollider. The projectile is disabled before the stick attempt,
        /// so it stays inert whether or not it sticks.
        /// </summary>
        public virtual void ReportPhysicalCollision( ContactPoint2D contact )
        {
            DisableProjectile();
            AttemptStick( contact );
        }

        /// <summary>
        /// Turns the projectile into a harmless solid prop: a non-trigger collider, layer 13,
        /// damage and strength zero, discrete collision, light drag and a disabled danger box. It
        /// then starts the cleanup coroutine.
        /// </summary>
        public virtual void DisableProjectile()
        {
            m_Renderer.sortingOrder = 4;
            GetComponent<Collider2D>().isTrigger = false;
            gameObject.layer = 13;
            m_Strength = m_Damage = 0.0f;
            m_SetRotationByVelocity = false;

            if (m_RigidBody.collisionDetectionMode == CollisionDetectionMode2D.Continuous)
                m_RigidBody.collisionDetectionMode = CollisionDetectionMode2D.Discrete;

            m_RigidBody.drag = 0.5f;
            
            if (m_DangerBox != null)
            {
                m_DangerBox.GetComponent<Rigidbody2D>().simulated = false;
                m_DangerBox.Collider.enabled = false;
            }
            
            StartCoroutine(DisableWhenInactive());
        }
        
        bool AttemptStick( ContactPoint2D contact )
        {
            // Sticking needs the stick flag and a contact impulse of at least 5.
            if (!m_CanStick || contact.normalImpulse < 5)
                return false;

            // Stone never takes a stuck projectile. A breakable projectile shatters half the time;
            // false lets the caller bounce it.
            if (SurfaceType == FootstepTypeZone.GROUNDTYPE.STONE)
            {
                if (m_CanBreak && Random.Range(0f, 1f) < 0.5f)
                {
                    BreakProjectile(1, Vector2.one);
                    return true;
                }
                return false;
            }
            
            // A Breakable anywhere under the struck collider holds the projectile, using the same
            // release-on-death handling as OnTriggerEnter2D.
            if (contact.collider.GetComponentInChildren<Breakable>() is var breakable && breakable)
            {
                transform.SetParent(breakable.SpriteTransform, true);
                breakable.OnDeath += _ =>
                {
                    gameObject.layer = 13;
                    transform.SetParent(null, true);

                    m_RigidBody.isKinematic = false;
                    m_RigidBody.simulated   = true;
                    if (m_RigidBody.collisionDetectionMode == CollisionDetectionMode2D.Continuous)
                        m_RigidBody.collisionDetectionMode = CollisionDetectionMode2D.Discrete;

                    GetComponent<Collider2D>().enabled = true;
                };
            }

            StickItIn();

            return true;
        }

        /// <summary>
        /// An unbreakable projectile only tumbles: its X velocity is scaled by direction × speedMul
        /// and it gets a random vertical speed and spin. A breakable one is split into itself and a
        /// clone, each showing one broken piece.
        /// </summary>
        public virtual void BreakProjectile(int direction = 1, Vector2 force = default, float speedMul = 0.75f)
        {
            // The cache is keyed only by clip name, so the base controller comes from whichever
            // animator first used that clip.
            static void PlaceAnimationInOverride(Animator animator, AnimationClip clip)
            {
                int hash = clip.name.GetHashCode();
                if (!CachedOverrides.TryGetValue(hash, out var controller))
                {
                    controller = new AnimatorOverrideController(animator.runtimeAnimatorController)
                                     {
                                         ["projectile_footman_sword_spin"]   = clip,
                                         ["projectile_footman_sword_spiral"] = clip
                                     };
                    CachedOverrides[hash] = controller;
                }
                
                animator.runtimeAnimatorController = controller;
            }

            // One random value in [-1, 1] pushes the two pieces in opposite vertical directions
            // and decides which one draws on top.
            float randomUpDown = Random.Range(-1f, 1f);
            GetComponent<Collider2D>().isTrigger = false;
            gameObject.layer = 13;
            m_Strength = m_Damage = 0.0f;
            m_SetRotationByVelocity = false;
            
            if (!m_CanBreak)
            {
                if (m_SpinController.IsSet)
                    m_SpinController.Object.Spin( direction * Random.Range( 1f, 2f ) );
                
                // e.g. velocity.x 10, direction -1 and speedMul 0.4 give -4; vertical speed is a
                // fresh random value in [-6, 6].
                m_RigidBody.velocity = new Vector2( direction * m_RigidBody.velocity.x * speedMul, Random.Range( -6f, 6f ) );
                m_RigidBody.AddForce(new Vector2(force.x * direction, force.y) / 4f);

                m_RigidBody.angularVelocity = Random.Range( -720f, 720f );

                return;
            }

            ScriptedInteractable interactable = GetComponent<ScriptedInteractable>();
            if (interactable)
            {
                interactable.ClearInteraction();
                Destroy(interactable);
            }

            // The clone is made after damage, strength and layer are reset above, so it starts
            // inert as well.
            Projectile copy = Instantiate( gameObject ).GetComponent<Projectile>();

            if (m_BrokenPieceA is Sprite a_sprite)
            {
                GetComponent<SpriteRenderer>().sprite = a_sprite;
            }
            else if (m_Animator.IsSet && m_BrokenPieceA is AnimatorOverrideController a_controller)
            {
                m_Animator.Object.runtimeAnimatorController = a_controller;
            }
            else if (m_Animator.IsSet && m_BrokenPieceA is AnimationClip a_clip)
            {
                PlaceAnimationInOverride(m_Animator.Object, a_clip);
            }

            if (m_SpinController.IsSet) 
                m_SpinController.Object.Spin( direction * Random.Range( 0f, 1.25f ) * speedMul );

            // Both pieces share the halved velocity, then get opposite forces and torques.
            Vector2 dampenedVelocity = m_RigidBody.velocity = m_RigidBody.velocity / 2f;
            m_RigidBody.AddForce( (Vector2.up * 300 * randomUpDown));
            m_RigidBody.AddTorque( randomUpDown * 3 );
            
            if (m_BrokenPieceB is Sprite b_sprite)
            {
                copy.GetComponent<SpriteRenderer>().sprite = b_sprite;
            }
            else if (copy.m_Animator.IsSet && m_BrokenPieceB is AnimatorOverrideController b_controller)
            {
                copy.m_Animator.Object.runtimeAnimatorController = b_controller;
            }
            else if (copy.m_Animator.IsSet && m_BrokenPieceB is AnimationClip b_clip)
            {
                PlaceAnimationInOverride(copy.m_Animator.Object, b_clip);
            }
            
            if (copy.m_SpinController.IsSet) 
                copy.m_SpinController.Object.Spin( -direction * Random.Range( 0f, 1.25f ) * speedMul );

            // Syncs the clone's new transform with physics before its rigidbody values are set.
            Physics2D.SyncTransforms();
            copy.m_RigidBody.drag = m_RigidBody.drag                      = 0;
            copy.m_RigidBody.angularDrag = m_RigidBody.angularDrag        = 2f;
            copy.m_RigidBody.gravityScale = m_RigidBody.gravityScale      = 1f;
            copy.m_RigidBody.velocity     = dampenedVelocity;
            copy.m_RigidBody.AddForce(( Vector2.down * 100 * randomUpDown));
            copy.m_RigidBody.AddTorque( -randomUpDown * 3f );
            
            // Set here on both pieces because the clone's Awake recomputes m_CanStick from the
            // stick direction.
            copy.m_CanBreak = copy.m_CanStick = m_CanBreak = m_CanStick = false;

            // Each piece moves by half its own sprite width, in opposite directions, so the halves
            // do not overlap.
            m_RigidBody.position += new Vector2( m_Renderer.bounds.extents.x, 0 );
            copy.m_RigidBody.position += new Vector2( -copy.m_Renderer.bounds.extents.x, 0 );

            // The copy draws on top when randomUpDown is positive, and this piece draws on top
            // otherwise.
            if (randomUpDown > 0)
                copy.m_Renderer.sortingOrder = 6;
            else
                m_Renderer.sortingOrder  = 6;
        }
    }
}
