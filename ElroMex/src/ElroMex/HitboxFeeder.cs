/*
 * Turns one animation frame's hitbox data into a trigger box and resolves contacts between such
 * boxes. Feed sizes and enables the collider and stores the frame data. Contacts reach the parent
 * HitboxManager either from OnTriggerStay2D or from manual bounds tests in FixedUpdateMe. Those
 * manual tests cover the owner's same-team target and its sworn enemies. HandleContact treats this
 * box as the receiver and its argument as the attacker: it checks movement conditions and repeat
 * hits, then hands a ContactData with randomized force and hit point to the owning Character. A
 * landed hit flags the attacking box so it is ignored for a few LateUpdate calls.
 */
using ElroMex;
using ElroMex.Components;
using Unity.Mathematics;
using UnityEngine;
using Random = UnityEngine.Random;

namespace ElroMex
{
    [RequireComponent(typeof(BoxCollider2D))]
    public class HitboxFeeder : MonoBehaviour, UpdaterInterface
    {
        /// <summary>
        /// The properties forward to fields of Data, so setting Force or Damage replaces the
        /// matching field inside Data.
        /// </summary>
        public struct ContactData
        {
            public HitboxFeeder MyHitbox;
            public HitboxFeeder TheirHitbox;
            public HitboxManager.InternalFrameData Data;
            public Vector2 Point;

            public float Damage { get => Data.damage; set => Data.damage = value; }
            public float PoiseDamage { get => Data.strength; set => Data.strength = value; }
            public int fxID { get => Data.hitfxuid; set => Data.hitfxuid = value; }

            public Vector2 Force { get => Data.force; set => Data.force = value; }
        }
        Character m_Owner;
        /// <summary>
        /// The setter keeps the cached HasOwner flag in step, and FixedUpdateMe and
        /// TurnOnAlliedCollisionChecks test that flag.
        /// </summary>
        public Character Owner
        {
            get => m_Owner;
            set
            {
                m_Owner = value;
                HasOwner = m_Owner != null;
            }
        }

        public FMODAudioEvent OnHitEvent { get; private set; }
        public Projectile Projectile { get; private set; }
        public BoxCollider2D Collider { get; private set; }

        private bool HasOwner { get;  set; }
        private bool DoSwornEnemyTest { get; set; }
        private bool DoFriendlyFireTest { get; set; }
        private HitboxManager m_Manager;

        private int m_Id;
        private HitboxManager.InternalFrameData m_Data;
        private HitboxManager.HitboxType m_Type;
        private bool m_DidHit;

        /// <summary>
        /// This getter/setter pair is used to track when we need to update collisions
        /// </summary>
        public uint Version { get; private set; }

        public int Id => m_Id;

        /// <summary>
        /// The id of the animation that spawned this hurtbox
        /// </summary>
        public int AnimationID { get; private set; }

        /// <summary>
        /// 1 when the owner is not flipped, -1 when flipped; needs a non-null Owner.
        /// </summary>
        public int Direction => (Owner.FlipX == false) ? 1 : -1;
        /// <summary>
        /// bounds.min (bottom-left corner) for Direction 1, bounds.max (top-right corner) for -1.
        /// </summary>
        public Vector2 Bounds => (Direction == 1 ? Collider.bounds.min : Collider.bounds.max);
        public HitboxManager.HitboxType Type => m_Type;
        public HitboxManager.AttackFlag Flags { get; private set; }

        public bool IsProjectile { get; private set; }

        private void Awake()
        {
            Init();
        }

        /// <summary>
        /// Caches the collider, the nearest HitboxManager and Character up the hierarchy, and any
        /// parent Projectile. Needs a parent transform for the tag and layer copy. The collider
        /// starts disabled, so nothing collides until Feed.
        /// </summary>
        public void Init()
        {
            Collider = GetComponent<BoxCollider2D>();
            m_Manager = GetComponentInParent<HitboxManager>();
            Owner = GetComponentInParent<Character>();

            IsProjectile = (Projectile = GetComponentInParent<Projectile>()) != null;

            gameObject.tag = transform.parent.tag;

            // initial value
            UpdateLayer();

            Collider.enabled = false;
        }

        /// <summary>
        /// Without a team the layer is the parent's layer plus 10; with one it is
        /// Character.GetLayerFromTeam(team) plus 10. For example, parent layer 8 gives 18.
        /// </summary>
        public void UpdateLayer(TEAM team = TEAM.INVALID)
        {
            gameObject.layer = (team == TEAM.INVALID) ?  
                transform.parent.gameObject.layer + 10 :
                Character.GetLayerFromTeam(team) + 10;
        }

        /// <summary>
        /// Set the layer of this hitbox to 'no collision'
        /// </summary>
        public void NoCollide()
        {
            gameObject.layer = 13;
        }

        /// <summary>
        /// Set only by TurnOnAlliedCollisionChecks and cleared on turn-off or disable; it records
        /// whether this box was registered for FixedUpdateMe.
        /// </summary>
        public bool m_UseFixedUpdate { get; set; }

        /// <summary>
        /// With these flags only LateUpdateMe, plus FixedUpdateMe when registered, does any work.
        /// </summary>
        public bool m_UseUpdate => false;
        public bool m_UseLateUpdate => true;

        private void OnEnable()
        {
            UpdateManager.AddItem(this);
        }

        private void OnDisable()
        {
            UpdateManager.RemoveItem(this);

            // Clears the ally-test flags, so a reused box has none until the next Feed recomputes
            // them.
            m_UseFixedUpdate = false;
            DoFriendlyFireTest = false;
            DoSwornEnemyTest = false;
        }

        /// <summary>
        /// Loads one frame's hitbox and enables it. m_DidHit is reset so the new attack can land,
        /// and the ally checks are recomputed from the owner's current target and sworn enemies.
        /// Collider must already be cached by Init.
        /// </summary>
        public void Feed(Vector2 boxSize, Vector2 boxOffset, int ID, int AnimID, HitboxManager.HitboxType type, HitboxManager.InternalFrameData data, FMODAudioEvent onHitEvent = null)
        {
            Flags = data.attackflags;
            m_Type = type;
            m_Data = data;
            Collider.size = boxSize;
            Collider.offset = boxOffset;
            Collider.isTrigger = true;
            m_Id = ID;
            AnimationID = AnimID;
            m_DidHit = false;
            OnHitEvent = onHitEvent;
            Collider.enabled = true;

            Version++;

            TurnOnAlliedCollisionChecks();
        }

        /// <summary>
        /// Friendly fire is tested only when the owner has TargetData whose entity shares the
        /// owner's Team value. Sworn-enemy tests run when the owner has SwornEnemy data. Either one
        /// registers this box for FixedUpdateMe; with no owner both are switched off.
        /// </summary>
        void TurnOnAlliedCollisionChecks()
        {
            if (HasOwner == false)
            {
                TurnOffAlliedCollisionChecks();

                return;
            }

           TargetData data;
           DoFriendlyFireTest = Owner.TryGetEntityData(out data) && Owner.GetEntityData<Team>(data.Value).Value == Owner.GetEntityData<Team>().Value;
           DoSwornEnemyTest = Owner.HasEntityData<SwornEnemy>();

           if (DoFriendlyFireTest || DoSwornEnemyTest)
           {
               m_UseFixedUpdate = true;
               UpdateManager.AddFixedItem(this);
           }
        }

        void TurnOffAlliedCollisionChecks()
        {
            // Removes only when registered, so the fixed list is never asked to drop an item it
            // was not given.
            if (m_UseFixedUpdate)
            {
                UpdateManager.RemoveFixedItem(this);
                m_UseFixedUpdate = false;
            }
            DoFriendlyFireTest = false;
            DoSwornEnemyTest = false;
        }

        public void Enable()
        {
            // Unity's null check covers calls made before Init or after the collider is destroyed.
            if (Collider)
            {
                Collider.enabled = true;
            }
        }

        public void Disable()
        {
            if (Collider)
            {
                Collider.enabled = false;
            }
        }

        /// <summary>
        /// ReportHit and QueryHit key the manager's hit record by this box's id and the target
        /// manager's UID; HandleContact calls them on the attacking box.
        /// </summary>
        void ReportHit(int target)
        {
            m_Manager.ReportHit(m_Id, target);
        }

        bool QueryHit(int target)
        {
            return m_Manager.QueryHit(m_Id, target);
        }

        int tick = 0;
        public void LateUpdateMe()
        {
            if (m_DidHit)
            {
                // tick++ compares the old value, so the checks at tick 0 through 3 fail. The fifth
                // call after a hit (tick 4) clears m_DidHit and resets tick.
                if (tick++ > 3)
                {
                    m_DidHit = false;
                    tick = 0;
                }
            }
        }

        private bool GetFeederFromCollision(Collider2D collision, out HitboxFeeder feeder)
        {
            // Unity's implicit bool is false when the collider has no HitboxFeeder, and the
            // validity test is then skipped.
            return (feeder = collision.GetComponent<HitboxFeeder>()) && IsFeederCollisionValid(feeder);
        }

        /// <summary>
        /// Accepts only pairs where this box receives (RECV or BOTH) and the other box has not just
        /// landed a hit.
        /// </summary>
        private bool IsFeederCollisionValid(HitboxFeeder other)
        {
            if (other.m_DidHit)
                return false;

            var result = HitboxCollisionMatrix.TestPair(m_Type, other.m_Type);
            return result == HitboxCollisionMatrix.EVENT.RECV || result == HitboxCollisionMatrix.EVENT.BOTH;
        }

        /// <summary>
        /// Applies the same m_DidHit filter but returns the full event, so TestHitboxPair can also
        /// route SEND.
        /// </summary>
        HitboxCollisionMatrix.EVENT FeederCollisionResult(HitboxFeeder other)
        {
            if (other.m_DidHit)
               return HitboxCollisionMatrix.EVENT.NONE;

            return HitboxCollisionMatrix.TestPair(m_Type, other.m_Type);
        }

        /// <summary>
        /// Physics path: while the trigger overlap lasts, a pair with this box as receiver is
        /// queued on our own manager at each stay callback.
        /// </summary>
        private void OnTriggerStay2D(Collider2D collision)
        {
            if (GetFeederFromCollision(collision, out var target))
            {
                m_Manager.AddContact(new HitboxManager.ContactPair(this, target));
            }
        }

        /// <summary>
        /// Manual path used by FixedUpdateMe. It needs both colliders enabled and their bounds
        /// overlapping. Each ContactPair lists the receiver first and goes to the receiver's
        /// manager.
        /// </summary>
        private void TestHitboxPair(HitboxFeeder other)
        {
            if (other.Collider.enabled == false || Collider.enabled == false)
                return;


            if (Collider.bounds.Intersects(other.Collider.bounds) == false)
                return;

            switch (FeederCollisionResult(other))
            {
                case HitboxCollisionMatrix.EVENT.NONE:
                    // No interaction
                    break;
                case HitboxCollisionMatrix.EVENT.BOTH:
                    // Mutual interaction
                    m_Manager.AddContact(new HitboxManager.ContactPair(this, other));
                    other.m_Manager.AddContact(new HitboxManager.ContactPair(other, this));
                    break;
                case HitboxCollisionMatrix.EVENT.SEND:
                    // Other receives us
                    other.m_Manager.AddContact(new HitboxManager.ContactPair(other, this));
                    break;
                case HitboxCollisionMatrix.EVENT.RECV:
                    // We receive other
                    m_Manager.AddContact(new HitboxManager.ContactPair(this, other));
                    break;
            }
        }

        /// <summary>
        /// Returns whether the receiving Character accepted the hit from the attacking box passed
        /// as feeder.
        /// </summary>
        public bool HandleContact(HitboxFeeder feeder)
        {
            if (feeder == null)
            {
                return false;
            }

            // If the velocity of us and them don't match the required feeder attack conditions, don't do anything, this wasn't a real hit
            if (MovementCollisionTest(this, feeder.Owner) == false || MovementCollisionTest(feeder, Owner) == false)
            {
                return false;
            }

            // we need to make sure the defending character doesn't take two hits from a single attack
            if(feeder.Type != HitboxManager.HitboxType.DANGER && feeder.QueryHit(m_Manager.UID) == false)
            {
                return false;
            }

            // Get reference bounds for both colliders
            var TheirBounds = feeder.Collider.bounds;
            var MyBounds = Collider.bounds;

            // calculate force    
            Vector2 force = feeder.CalcForce();

            // flip force if we need to
            if (feeder.Owner != null && feeder.Owner.FlipX == true)
            {
                // The force is built facing right, so a flipped attacker mirrors x; for example
                // (3,1) becomes (-3,1).
                force.x *= -1;
            }


            // calculate hit point
            Vector2 point;


            // first use bounds of their hitbox
            point = feeder.Collider.bounds.ClosestPoint(Collider.bounds.center);


            // snap it to our height
            float myTop = math.min(MyBounds.center.y + MyBounds.extents.y/2.0f, TheirBounds.center.y + TheirBounds.extents.y);
            float myBottom = math.max(MyBounds.center.y - (MyBounds.extents.y/2.0f), TheirBounds.center.y - TheirBounds.extents.y);
            // Our band is half our vertical extent around our center, clipped to their box. With
            // our center y at 0 and extents.y 2 the band is -1 to 1. Against their span of 0.5 to
            // 3, y is picked between 0.5 and 1.
            point.y = Mathf.Lerp(myTop, myBottom, Random.Range(0.0f, 1.0f));

            // Data is assigned before Force in the initializer, so the randomized, flipped force
            // replaces the force in Data. Without an Owner the hit counts as missed.
            feeder.m_DidHit = Owner != null ? Owner.HitboxContact(new ContactData() { MyHitbox = this, TheirHitbox = feeder, Data = feeder.m_Data, Force = force, Point = point}) : false;
            if (feeder.m_DidHit)
            {
                // Recording the hit under our manager's UID makes the attacker's QueryHit fail for
                // later boxes of this attack, and m_DidHit makes other boxes ignore the attacker
                // until LateUpdateMe clears it.
                feeder.ReportHit(m_Manager.UID);
            }
            return feeder.m_DidHit;
        }

        /// <summary>
        /// The direction is a random blend of the vectors direction.x and direction.y, scaled by a
        /// random magnitude between force.x and force.y. For example, force (2,4) with ry 0.5 gives
        /// magnitude 3.
        /// </summary>
        public Vector2 CalcForce()
        {
            var rx = Random.Range(0.0f, 1.0f);
            var ry = Random.Range(0.0f, 1.0f);

            return Vector2.Lerp(m_Data.direction.x, m_Data.direction.y, rx) * Mathf.Lerp(m_Data.force.x, m_Data.force.y, ry);
        }

        private bool MovementCollisionTest(HitboxFeeder feeder, Character receiver)
        {
            // Only types from MOVEMENT_ONLY up to value 5 carry a movement condition; any other
            // type passes.
            if (feeder.Type < HitboxManager.HitboxType.MOVEMENT_ONLY || (int)feeder.Type > 5)
               return true;

            float2 velo = receiver.RigidBody.velocity;
            // The vector points from the receiver to the feeder's owner, so a positive dot means
            // the receiver moves toward that owner. For example, a receiver at (0,0) with velocity
            // (2,0) and the owner at (5,0) gives dot 2, so FORWARD_ONLY passes and BACKWARD_ONLY
            // fails.
            var direction = math.normalize(feeder.Owner.Transform.position - receiver.Transform.position).xy;

            var dot = math.dot(velo, direction);

            switch (feeder.Type)
            {
                case HitboxManager.HitboxType.MOVEMENT_ONLY:
                    // Checks each component's magnitude separately, so only a small speed on both
                    // axes counts as "not moving".
                    if (math.all(math.abs(velo) < 0.1f))
                        return false;
                    break;

                case HitboxManager.HitboxType.FORWARD_ONLY:
                    if (dot <= 0.0f)
                        return false;
                    break;
                case HitboxManager.HitboxType.BACKWARD_ONLY:
                    if (dot >= 0.0f)
                        return false;
                    break;
            }

            return true;
        }

        public void UpdateMe()
        {
        }

        public void FixedUpdateMe()
        {
            // Manual tests run only for an owned, enabled box registered by
            // TurnOnAlliedCollisionChecks.
            if (HasOwner == false)
            {
                return;
            }

            if (Collider.enabled == false)
                return;

            ElroMex.Components.TargetData data = default;
            // data stays default when the friendly test is off; the sworn loop then never compares
            // it, because !DoFriendlyFireTest short-circuits.
            if (DoFriendlyFireTest == true && Owner.TryGetEntityData(out data))
            {
                if (Owner.TryGetEntityComponent<HitboxManager>(data.Value, out var friendlyHitbox))
                {
                    var hitboxes = friendlyHitbox.Hitboxes;

                    for (int i = 0, c = hitboxes.Length; i < c; ++i)
                    {
                        TestHitboxPair(hitboxes[i]);
                    }

                }
            }

            if (DoSwornEnemyTest == false)
                return;

            var sworn = Owner.GetEntityBuffer<SwornEnemy>();

            for(int i = 0, c = sworn.Length; i < c; ++i)
            {
                // Skips a sworn enemy that is also the friendly target, so its hitboxes are not
                // tested twice in one step.
                if (Owner.TryGetEntityComponent<HitboxManager>(sworn[i].Target.Value, out var swornHitbox) 
                    && (!DoFriendlyFireTest || data.Value != sworn[i].Target.Value))
                {
                    var hitboxes = swornHitbox.Hitboxes;

                    for (int j = 0, e = hitboxes.Length; j < e; ++j)
                    {
                        TestHitboxPair(hitboxes[j]);
                    }
                }
            }
        }
    }
}
