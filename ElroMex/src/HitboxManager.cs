using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using ElroMex;
using UnityEngine;

/// <summary>
/// Hit bookkeeping of one fighter. It owns the HitboxFeeder children, queues the contacts they
/// report and resolves them once per frame, and remembers which targets each attack already hit
/// so a single attack lands on a target only once.
/// </summary>
public class HitboxManager : MonoBehaviour, UpdaterInterface
{
    /// <summary>
    /// TRIGGER is a body box: it receives hits. Projectiles know the same box as ATTACK (a box that
    /// can be attacked), so the two names share one value. GUARD boxes receive hits too; the
    /// others deliver them. MOVEMENT_ONLY to BACKWARD_ONLY must stay at 3 to 5, the range
    /// HitboxFeeder tests for motion conditions. HitboxColor follows this order.
    /// </summary>
    public enum HitboxType
    {
        NONE = 0,
        TRIGGER = 1,
        ATTACK = TRIGGER,
        GUARD = 2,
        MOVEMENT_ONLY = 3,
        FORWARD_ONLY = 4,
        BACKWARD_ONLY = 5,
        DANGER = 6,
        BREAK = 7,
        HURT = 8
    }

    [Flags]
    public enum AttackFlag
    {
        NONE = 0,
        CRITICAL_HIT = 1,
        CRITICAL_FROM_BEHIND = 2,
        PARALYZE = 4,
        PAUSE_PHYSICS = 8,
        RESET_COOLDOWN = 16,
        ATTACH_TO_TARGET = 32,
        GUARD_BREAK = 64,
        DISARM_SHIELD = 128,
        EXCLUDES_DOORS = 256,
        ONLY_HIT_DOORS = 512
    }

    /// <summary>
    /// How a set of clips is played: ALL plays every clip, ANY one random clip, NONE nothing.
    /// </summary>
    public enum AudioState
    {
        NONE,
        ALL,
        ANY
    }

    [Serializable]
    public struct Vector2Pair
    {
        public Vector2 x;
        public Vector2 y;
    }

    /// <summary>
    /// The attack carried by a hitbox on one animation frame. force holds the magnitude range and
    /// direction the two directions the knockback is picked between.
    /// </summary>
    [Serializable]
    public struct InternalFrameData
    {
        public float damage;
        public float strength;
        public float apgain;
        public int hitfxuid;
        public Vector2 force;
        public Vector2Pair direction;
        public AttackFlag attackflags;
    }

    /// <summary>
    /// Mine receives Other. Two pairs are equal when they hold the same two hitboxes.
    /// </summary>
    public struct ContactPair : IEquatable<ContactPair>
    {
        public HitboxFeeder Mine;
        public HitboxFeeder Other;

        public ContactPair(HitboxFeeder mine, HitboxFeeder other)
        {
            Mine = mine;
            Other = other;
        }

        public bool Equals(ContactPair other)
        {
            return ReferenceEquals(Mine, other.Mine) && ReferenceEquals(Other, other.Other);
        }

        public override bool Equals(object obj)
        {
            return obj is ContactPair other && Equals(other);
        }

        public override int GetHashCode()
        {
            return RuntimeHelpers.GetHashCode(Mine) * 397 ^ RuntimeHelpers.GetHashCode(Other);
        }
    }

    /// <summary>
    /// Debug colours, indexed by HitboxType.
    /// </summary>
    public static Color[] HitboxColor =
    {
        new Color(0.5f, 0.5f, 0.5f, 1f),   // NONE
        new Color(0f, 1f, 0f, 1f),         // TRIGGER / ATTACK
        new Color(0f, 0.4f, 1f, 1f),       // GUARD
        new Color(1f, 0.5f, 0f, 1f),       // MOVEMENT_ONLY
        new Color(1f, 0.75f, 0f, 1f),      // FORWARD_ONLY
        new Color(1f, 0f, 1f, 1f),         // BACKWARD_ONLY
        new Color(1f, 1f, 0f, 1f),         // DANGER
        new Color(0f, 1f, 1f, 1f),         // BREAK
        new Color(1f, 0f, 0f, 1f),         // HURT
    };

    static int m_UIDCounter;

    [SerializeField] float m_PixelsPerUnit = 32f;

    HitboxFeeder[] m_Hitboxes;
    readonly List<ContactPair> m_Contacts = new List<ContactPair>(8);
    readonly List<ContactPair> m_Resolving = new List<ContactPair>(8);
    readonly HashSet<(int, int)> m_Hits = new HashSet<(int, int)>();
    uint[] m_SeenVersions;
    int m_LastAnimationID;
    int m_CurrentAnimationUID;

    /// <summary>
    /// Identifies this fighter as a hit target.
    /// </summary>
    public int UID { get; private set; }

    /// <summary>
    /// Changes each time the hitboxes are fed by a different animation than before.
    /// </summary>
    public int CurrentAnimationUID
    {
        get
        {
            CheckForNewAnimation();
            return m_CurrentAnimationUID;
        }
    }

    public float PixelsPerUnit => m_PixelsPerUnit;

    /// <summary>
    /// Every HitboxFeeder below this object, inactive ones included. Gathered again while none
    /// has been found, since feeders can be added after the manager.
    /// </summary>
    public HitboxFeeder[] Hitboxes
    {
        get
        {
            if (m_Hitboxes == null || m_Hitboxes.Length == 0)
            {
                m_Hitboxes = GetComponentsInChildren<HitboxFeeder>(true);
                m_SeenVersions = new uint[m_Hitboxes.Length];
            }
            return m_Hitboxes;
        }
    }

    public bool m_UseUpdate => false;
    public bool m_UseFixedUpdate => false;
    public bool m_UseLateUpdate => true;

    private void Awake()
    {
        UID = ++m_UIDCounter;
    }

    private void OnEnable()
    {
        UpdateManager.AddItem(this);
    }

    private void OnDisable()
    {
        UpdateManager.RemoveItem(this);
        m_Contacts.Clear();
    }

    /// <summary>
    /// Queues a contact in which pair.Mine, one of this manager's hitboxes, receives pair.Other.
    /// The same pair is queued once per frame however often it is reported.
    /// </summary>
    public void AddContact(ContactPair pair)
    {
        if (!m_Contacts.Contains(pair))
            m_Contacts.Add(pair);
    }

    /// <summary>
    /// Records that the attack fed as feederId has hit the fighter with the given UID.
    /// </summary>
    public void ReportHit(int feederId, int targetUID)
    {
        CheckForNewAnimation();
        m_Hits.Add((feederId, targetUID));
    }

    /// <summary>
    /// True while the attack fed as feederId has not yet hit the fighter with the given UID.
    /// </summary>
    public bool QueryHit(int feederId, int targetUID)
    {
        CheckForNewAnimation();
        return !m_Hits.Contains((feederId, targetUID));
    }

    public void ClearHits()
    {
        m_Hits.Clear();
    }

    /// <summary>
    /// Puts every hitbox back on its collision layer: the layer of its parent, or the layer of the
    /// given team when one is given.
    /// </summary>
    public void EnableCollisions(TEAM team)
    {
        var hitboxes = Hitboxes;
        for (int i = 0; i < hitboxes.Length; i++)
        {
            if (hitboxes[i] != null)
                hitboxes[i].UpdateLayer(team);
        }
    }

    /// <summary>
    /// Moves every hitbox to the no-collision layer, so nothing hits or is hit by them.
    /// </summary>
    public void DisableCollisions()
    {
        var hitboxes = Hitboxes;
        for (int i = 0; i < hitboxes.Length; i++)
        {
            if (hitboxes[i] != null)
                hitboxes[i].NoCollide();
        }
    }

    /// <summary>
    /// Animation events carry an origin as two signed 16-bit pixel offsets packed into one int (x
    /// in the low half, y in the high half) and a direction as an angle in degrees, counter-clockwise
    /// from facing right. For example 0x0020_FFF0 with 45 gives origin (-0.5, 1) at 32 pixels per
    /// unit and direction (0.707, 0.707).
    /// </summary>
    public void DecodeOriginAndDirection(int packed, float angle, out Vector2 origin, out Vector2 direction)
    {
        short x = (short)(packed & 0xFFFF);
        short y = (short)((packed >> 16) & 0xFFFF);
        origin = new Vector2(x, y) / m_PixelsPerUnit;

        float radians = angle * Mathf.Deg2Rad;
        direction = new Vector2(Mathf.Cos(radians), Mathf.Sin(radians));
    }

    public void UpdateMe() { }

    public void FixedUpdateMe() { }

    /// <summary>
    /// Resolves the contacts queued since the last frame. Guard boxes go first, so an attack that
    /// overlaps both the guard and the body of a fighter is blocked rather than landing.
    /// </summary>
    public void LateUpdateMe()
    {
        if (m_Contacts.Count == 0)
            return;

        // The queue is emptied first, so contacts reported while these resolve wait for the next
        // frame, and a contact that throws is not retried.
        m_Resolving.Clear();
        m_Resolving.AddRange(m_Contacts);
        m_Contacts.Clear();
        m_Resolving.Sort((a, b) => Priority(a).CompareTo(Priority(b)));

        for (int i = 0; i < m_Resolving.Count; i++)
        {
            var pair = m_Resolving[i];
            if (pair.Mine != null && pair.Other != null && pair.Mine.Collider.enabled && pair.Other.Collider.enabled)
                pair.Mine.HandleContact(pair.Other);
        }
    }

    static int Priority(ContactPair pair)
    {
        return pair.Mine != null && pair.Mine.Type == HitboxType.GUARD ? 0 : 1;
    }

    /// <summary>
    /// A feed from another animation starts a new attack: the animation UID moves on and the hits
    /// of the previous attack are forgotten.
    /// </summary>
    void CheckForNewAnimation()
    {
        var hitboxes = Hitboxes;
        for (int i = 0; i < hitboxes.Length; i++)
        {
            var hitbox = hitboxes[i];
            if (hitbox == null || hitbox.Version == m_SeenVersions[i])
                continue;

            m_SeenVersions[i] = hitbox.Version;
            if (hitbox.AnimationID != m_LastAnimationID)
            {
                m_LastAnimationID = hitbox.AnimationID;
                m_CurrentAnimationUID++;
                ClearHits();
            }
        }
    }
}
