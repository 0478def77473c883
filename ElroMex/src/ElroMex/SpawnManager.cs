/*
 * Spawns groups of enemies over time at spawn points the target can't currently see. Each
 * MobSpawner runs its own countdown and is queued in FixedUpdateMe when due. Each fixed step then
 * spawns at most one queued group, at one spawner chosen relative to the target. Visibility
 * callbacks, subscribed while the component is enabled, keep m_ActiveSpawners holding only
 * spawners that reported themselves not visible. Each spawned Enemy receives Berserk data and,
 * when there is a target, that target.
 */
using System.Collections.Generic;
using UnityEngine;
using System;

namespace ElroMex
{
    public class SpawnManager : MonoBehaviour, UpdaterInterface
    {
        [Flags] public enum SPAWN_OPTIONS
        {
            START_TIME          = 0x1,
            REPEAT_TIME         = 0x4,
            REFILL_UNIT         = 0x8,
            ON_TRANSFORM        = 0x10,
            HUMAN_FORM          = 0x20,
            MONSTER_FORM        = 0x40,
            ALERT_STATE         = 0x80,
            CONDITION           = 0x100,
        }

        [Serializable] public struct MobSpawner
        {
            public GameObject[]         enemies;
            public SPAWN_OPTIONS        options;
            public float                timeUntilStart;
            public float                repeatTime;
            public float                repeatDecay;

            private float               time;                       // Time Countdown
            private float               repeat;                     // Time Countdown
            private Character           target;
            private int                 lastLoadout;

            /// <summary>
            /// True when any bit of b is also set in a.
            /// </summary>
            private bool Flag(SPAWN_OPTIONS a, SPAWN_OPTIONS b)     => (a & b) > 0;

            /// <summary>
            /// Without START_TIME the countdown starts at 0.001, so the group fires on the first
            /// Evaluate call that passes the checks; repeat is reset to repeatTime.
            /// </summary>
            public void Start(Character target)
            {
                if(Flag(options, SPAWN_OPTIONS.START_TIME))  time = timeUntilStart;
                else time = 0.001f;
                repeat = repeatTime;
                this.target = target;
            }
            /// <summary>
            /// Returns true once, on the call where the countdown reaches zero. The form and
            /// enemy-limit checks come first, so the timers don't advance while those checks fail.
            /// Example: with limit 10, 8 enemies alive and a group of 3, 8 + 3 &gt; 10, so the
            /// group waits.
            /// </summary>
            public bool Evaluate(int limit, float deltaTime)
            {
                // Don't spawn anything if we are in the wrong form.
                if ( (Flag(options, SPAWN_OPTIONS.MONSTER_FORM) && target.CurrentLoadout == 0) || 
                    (Flag(options, SPAWN_OPTIONS.ON_TRANSFORM) && target.CurrentLoadout == 0))  return false;

                // MONSTER_FORM and ON_TRANSFORM both need a loadout other than 0, and HUMAN_FORM
                // needs loadout 0, so a spawner with flags from both sides never spawns.
                if ( Flag(options, SPAWN_OPTIONS.HUMAN_FORM) && target.CurrentLoadout != 0)     return false;

                // Check to see if we can spawn anything just to save memory
                if(Enemy.AliveCount + enemies.Length > limit)                       return false;

                // Check timers
                if(time > 0)
                {
                    time -= deltaTime;
                    if(time <= 0)    return true;
                }
                else
                {
                    // The repeat is rearmed on the call after a spawn, and each round shortens it
                    // by repeatDecay until it is no longer positive. Example: repeatTime 10 and
                    // repeatDecay 3 give waits of 10, 7, 4 and 1 seconds; then repeat becomes -2
                    // and the group stops.
                    if(Flag(options, SPAWN_OPTIONS.REPEAT_TIME) && repeat > 0)
                    {
                        time = repeat;
                        repeat -= repeatDecay;
                    }
                }

                return false;
            }
        }

        public int                              m_MaxLiveEnemies;
        public Character                        m_Target;
        public MobSpawner[]                     m_MobSpawner;
        public Spawner[]                        m_SpawnLocation;
        /// <summary>
        /// The queue holds copies of MobSpawner values; only their enemies arrays are read when
        /// spawning.
        /// </summary>
        private readonly Queue<MobSpawner>      m_SpawnQueue        = new Queue<MobSpawner>(8);
        private readonly List<Spawner>          m_ActiveSpawners    = new List<Spawner>(8);
        private readonly List<int>              m_SortedSpawnIndex  = new List<int>(8);

        /// <summary>
        /// Only the fixed-update flag is true, matching FixedUpdateMe as the only update method
        /// with a body.
        /// </summary>
        public bool                             m_UseUpdate         { get { return false; }}
        public bool                             m_UseFixedUpdate    { get { return true; }}
        public bool                             m_UseLateUpdate     { get { return false; }}

        private void OnEnable()
        {
            UpdateManager.AddItem(this);
            for (int i = 0; i < m_SpawnLocation.Length; i++)
            {
                m_SpawnLocation[i].Subscribe(OnUpdate);
            }
        }

        private void OnDisable()
        {
            UpdateManager.RemoveItem(this);
            for (int i = 0; i < m_SpawnLocation.Length; i++)
            {
                m_SpawnLocation[i].Unsubscribe(OnUpdate);
            }
        }

        /// <summary>
        /// Adds a spawner when it reports not visible and drops it when it reports visible; the
        /// Contains check prevents duplicates.
        /// </summary>
        private void OnUpdate(Spawner spawner, bool isVisible)
        {
            bool tracked = m_ActiveSpawners.Contains(spawner);
            if(!isVisible && !tracked)      m_ActiveSpawners.Add(spawner);
            if(isVisible && tracked)        m_ActiveSpawners.Remove(spawner);
        }

        private void Start()
        {
            // Each MobSpawner is started in place inside the array, so its countdown state carries
            // over to later Evaluate calls.
            for (int i = 0; i < m_MobSpawner.Length; i++)
            {
                m_MobSpawner[i].Start(m_Target);
            }
        }

        public void FixedUpdateMe()
        {
            float deltaTime = Time.fixedDeltaTime;

            for (int i = 0; i < m_MobSpawner.Length; i++)
            {
                if(m_MobSpawner[i].Evaluate(m_MaxLiveEnemies, deltaTime))
                {
                    // Due groups are queued even when no spawner is available, and they wait in
                    // the queue until one is.
                    m_SpawnQueue.Enqueue(m_MobSpawner[i]);
                }
            }

            if(m_SpawnQueue.Count > 0 && m_ActiveSpawners.Count > 0)
            {
                // Integer Random.Range excludes the upper bound, so dir is -1, 0 or 1. -1 picks a
                // random spawner at or left of the target, 0 picks the nearest spawner, and 1
                // picks a random spawner at or right of the target.
                int dir = UnityEngine.Random.Range(-1, 2);
                Spawner spawner = null;

                if (m_Target != null)
                switch (dir)
                {
                    case -1:
                        m_SortedSpawnIndex.Clear();
                        for (int i = 0; i < m_ActiveSpawners.Count; i++)
                        {
                            if(m_ActiveSpawners[i].Position.x <= m_Target.Transform.position.x)
                            {
                                m_SortedSpawnIndex.Add(i);
                            }
                        }

                        if(m_SortedSpawnIndex.Count > 0)
                        {
                            spawner = m_ActiveSpawners[ m_SortedSpawnIndex[ UnityEngine.Random.Range(0, m_SortedSpawnIndex.Count) ] ];
                        }
                        break;
                    
                    case 0:
                        float closest = float.MaxValue;
                        for (int i = 0; i < m_ActiveSpawners.Count; i++)
                        {
                            float dist = Vector2.Distance(m_ActiveSpawners[i].Position, m_Target.Transform.position);
                            if(dist < closest)
                            {
                                closest = dist;
                                spawner = m_ActiveSpawners[i];
                            }
                        }
                        break;
                    
                    case 1:
                        m_SortedSpawnIndex.Clear();
                        for (int i = 0; i < m_ActiveSpawners.Count; i++)
                        {
                            if(m_ActiveSpawners[i].Position.x >= m_Target.Transform.position.x)
                            {
                                m_SortedSpawnIndex.Add(i);
                            }
                        }

                        if(m_SortedSpawnIndex.Count > 0)
                        {
                            spawner = m_ActiveSpawners[ m_SortedSpawnIndex[ UnityEngine.Random.Range(0, m_SortedSpawnIndex.Count) ] ];
                        }
                        break;
                }

                // Falls back to any active spawner when there is no target or no spawner on the
                // chosen side.
                if(spawner == null)  spawner = m_ActiveSpawners[ UnityEngine.Random.Range(0, m_ActiveSpawners.Count) ];

                // Do the spawn
                var list = m_SpawnQueue.Dequeue();
                foreach (var enemy in list.enemies)
                {
                    // Each enemy prefab is placed at the spawner with no rotation, and the Enemy
                    // is looked up on the instance or its children.
                    var instance = Instantiate(enemy, spawner.transform.position, Quaternion.identity);
                    instance.GetComponentInChildren<Enemy>().UpdateEntityData<Berserk>(new Berserk());
                    
                    // Tell it to target player immediately
                    
                    if (m_Target != null)
                    {
                        instance.GetComponentInChildren<Enemy>().SetTarget(m_Target);
                    }
                }
            }
        }
        public void LateUpdateMe() { }
        public void UpdateMe() { }
    }
}
