/*
 * Spawns enemies in a sequence of waves and reports progress through UnityEvents. SpawnWaves runs
 * each Wave's Spawn coroutine in turn, so a wave starts only after the previous wave's enemies
 * that count toward completion are dead. It then waits on every wave's Complete until all spawned
 * enemies are gone before raising OnAllWavesComplete. Each unit picks a spawner hidden from the
 * player, at random preferring one behind, level with or ahead of the target, and gives its
 * enemies alert, target-location and objective data.
 */
using System.Collections;
using System.Collections.Generic;
using ElroMex.Components;
using Unity.Entities;
using UnityEngine;
using UnityEngine.Events;

namespace ElroMex {
  public class WaveManager : MonoBehaviour
  {
    [SerializeField] private bool m_AllowPopIns;
    [SerializeField] private Character m_Target;
    [SerializeField] private bool m_SpawnsKnowTargetLocation;
    [SerializeField] private Spawner[] m_SpawnLocation;
    [SerializeField] private Wave[] m_Waves;
    [SerializeField] private WaveCompleteEvent m_OnWaveComplete;
    [SerializeField] private CompleteEvent m_OnAllWavesComplete;
    [SerializeField] private bool m_StartImmedietely = true;
    [SerializeField] private bool m_TrackOnHUD;

    public bool TrackOnHUD => m_TrackOnHUD;
    public bool StartOnWake => m_StartImmedietely;
    public WaveCompleteEvent OnWaveComplete => m_OnWaveComplete;
    public CompleteEvent OnAllWavesComplete => m_OnAllWavesComplete;

    /// <summary>
    /// Holds every enabled manager. The list is static, so it spans scenes and depends on OnDisable
    /// for removal.
    /// </summary>
    public static List<WaveManager> Instances { get; private set; } = new List<WaveManager>(2);

    Queue<Wave> m_SpawnQueue = new Queue<Wave>(8);
    List<Spawner> m_ActiveSpawners = new List<Spawner>(8);

    /// <summary>
    /// Scratch list of spawner indices handed to every Wave.Spawn. Each side search clears it
    /// before use.
    /// </summary>
    List<int> m_SortedSpawnIndex = new List<int>(8);

    void OnEnable()
    {
      Instances.Add(this);
    }

    void OnDisable()
    {
      Instances.Remove(this);
    }

    /// <summary>
    /// Keeps each spawner reported hidden in m_ActiveSpawners and drops it once it is reported
    /// visible. The Contains check keeps each spawner in the list at most once.
    /// </summary>
    void OnUpdate(Spawner spawner, bool isVisible)
    {
      bool isActive = m_ActiveSpawners.Contains(spawner);

      if (!isVisible && !isActive)
      {
        m_ActiveSpawners.Add(spawner);
      }

      if(isVisible && isActive)
      {
        m_ActiveSpawners.Remove(spawner);
      }
    }

    void Start()
    {
      if (StartOnWake && Application.isPlaying)
        Begin();
    }

    public void Begin()
    {
      StartCoroutine(SpawnWaves());
    }

    public void Begin(Objective objective)
    {
      // The setter also marks each wave as having an objective. That objective then outranks the
      // target-location objective for units without their own.
      for (int i = 0; i < m_Waves.Length; i++)
        m_Waves[i].Objective = objective;

      Begin();
    }

    IEnumerator SpawnWaves()
    {
      // The first call passes 0 and each later one the number of finished waves, so three waves
      // report 0, 1, 2 and 3.
      m_OnWaveComplete?.Invoke(0);
      for (int i = 0; i < m_Waves.Length; i++)
      {
        yield return m_Waves[i].Spawn(m_Target, m_SpawnLocation, m_SortedSpawnIndex, m_SpawnsKnowTargetLocation, m_AllowPopIns);
        m_OnWaveComplete?.Invoke(i + 1);
      }

      // This second pass waits for enemies not counted toward completion, which the first pass
      // never waited for.
      for (int i = 0; i < m_Waves.Length; i++)
      {
        yield return m_Waves[i].Complete();
      }

      m_OnAllWavesComplete?.Invoke();
    }

    [System.Serializable] public class WaveCompleteEvent : UnityEvent<int> { }
    [System.Serializable] public class CompleteEvent : UnityEvent { }

    [System.Serializable]
    public class Wave
    {
      public Unit[] units;
      Objective objective;
      bool hasObjective;
      /// <summary>
      /// minimumCount tracks live enemies that must die before Spawn returns, and totalCount tracks
      /// all live enemies. Both rise as units spawn and fall on death, or at once when a prefab has
      /// no Enemy.
      /// </summary>
      int minimumCount, totalCount;

      public Objective Objective { get => objective; set { objective = value; hasObjective = true; } }

      public IEnumerator Spawn(
        Character target, 
        Spawner[] spawnLocation, 
        List<int> sorter,
        bool useTargetLocation = false,
        bool allowPopins = false)
      {
        for (int i = 0; i < units.Length; i++)
        {
          // Delays run one after another, so each is counted from when the previous unit finished
          // spawning.
          if (units[i].delayInSeconds > 0f)
            yield return new WaitForSeconds(units[i].delayInSeconds);

          /*
           * To keep things interesting, randomly select whether to spawn this unit behind,
           * at or in front of the target. If no hidden spawner is found on that side, the
           * hidden spawner closest to the target is chosen. If every spawner is visible then
           * either select one at random or wait for a spawner to be clear
           */
          int where = Random.Range(-1, 2);
          Spawner spawner = null;

          // The integer overload of Random.Range excludes its maximum, so where is -1, 0 or 1 with
          // equal odds. With no target the switch is skipped and the fallback below picks the
          // spawner.
          if (target != null)
          switch(where)
          {
            default:
            case -1: //Spawn Behind
              sorter.Clear();
              for(int j = 0; j < spawnLocation.Length; j++)
              {
                // A spawner whose x equals the target's counts as both behind and ahead.
                if (spawnLocation[j].Position.x <= target.Transform.position.x && !spawnLocation[j].IsVisible)
                  sorter.Add(j);
              }

              // The nearest candidate wins.
              if(sorter.Count > 1)
              {
                float closest = float.MaxValue;
                for (int j = 0; j < sorter.Count; j++)
                {
                  float dist = Vector2.Distance(spawnLocation[sorter[j]].Position, target.Transform.position);
                  if (dist < closest)
                  {
                    closest = dist;
                    spawner = spawnLocation[sorter[j]];
                  }
                }
              } else
              {
                if (sorter.Count > 0)
                  spawner = spawnLocation[sorter[0]];
              }

              if (spawner == null)
              {
                //If there is no hidden spawner behind the player
                //then select the hidden spawner closest to the player
                float closest = float.MaxValue;
                for (int j = 0; j < spawnLocation.Length; j++)
                {
                  if (!spawnLocation[j].IsVisible)
                  {
                    float dist = Vector2.Distance(spawnLocation[j].Position, target.Transform.position);
                    if(dist < closest)
                    {
                      closest = dist;
                      spawner = spawnLocation[j];
                    }
                  }
                }
              }

              break;
            case 0: //Spawn At
              if (spawner == null)
              {
                //Select the hidden spawner closest to the player
                float closest = float.MaxValue;
                for (int j = 0; j < spawnLocation.Length; j++)
                {
                  if (!spawnLocation[j].IsVisible)
                  {
                    float dist = Vector2.Distance(spawnLocation[j].Position, target.Transform.position);
                    if (dist < closest)
                    {
                      closest = dist;
                      spawner = spawnLocation[j];
                    }
                  }
                }
              }
              break;
            case 1: //Spawn In-Front          
              sorter.Clear();
              for (int j = 0; j < spawnLocation.Length; j++)
              {
                if (spawnLocation[j].Position.x >= target.Transform.position.x && !spawnLocation[j].IsVisible)
                  sorter.Add(j);
              }

              // Distance is measured in 2D, so height counts too. For example, with the target at
              // x 10 and hidden spawners at x 4, 12 and 18, this picks 12.
              if (sorter.Count > 1)
              {
                float closest = float.MaxValue;
                for (int j = 0; j < sorter.Count; j++)
                {
                  float dist = Vector2.Distance(spawnLocation[sorter[j]].Position, target.Transform.position);
                  if (dist < closest)
                  {
                    closest = dist;
                    spawner = spawnLocation[sorter[j]];
                  }
                }
              }
              else
              {
                if (sorter.Count > 0)
                  spawner = spawnLocation[sorter[0]];
              }

              if (spawner == null)
              {
                //If there is no hidden spawner in front of the player
                //then select the hidden spawner closest to the player
                float closest = float.MaxValue;
                for (int j = 0; j < spawnLocation.Length; j++)
                {
                  if (!spawnLocation[j].IsVisible)
                  {
                    float dist = Vector2.Distance(spawnLocation[j].Position, target.Transform.position);
                    if (dist < closest)
                    {
                      closest = dist;
                      spawner = spawnLocation[j];
                    }
                  }
                }
              }

              break;
          }

          // Reached when there is no target or every spawner is visible.
          if (spawner == null)
          {
            if(allowPopins)
            {
              Debug.LogWarning("No preferred spawn location found, choosing at random.");
              // Pop-ins may place enemies at a spawner the player can see.
              spawner = spawnLocation[Random.Range(0, spawnLocation.Length)];
            }
            else
            {
              // Otherwise the unit waits, checking every fourth frame, and takes the first hidden
              // spawner in array order rather than the nearest.
              do
              {
                yield return null;
                yield return null;
                yield return null;
                yield return null;

                foreach (var s in spawnLocation)
                {
                  //Select the first spawner hidden from the player
                  if (!s.IsVisible)
                  {
                    spawner = s;
                    break;
                  }
                }

              } while (spawner == null);
            }
          }

          // Counts grow by the whole unit up front. Each character then lowers them on death, or
          // at once if it has no Enemy.
          if(units[i].countedTowardsWaveCompletion)
          {
            minimumCount += units[i].characters.Length;
          }

          totalCount += units[i].characters.Length;

          // Built once per unit, so all characters of the unit share the same objective data.
          var unitObjective = units[i].unitObjective.GetData();
          for (int j = 0; j < units[i].characters.Length; j++)
          {
            var unit = units[i];
            // Enemy is looked up in children, so the prefab's root need not carry it.
            var enemy = Object.Instantiate(units[i].characters[j], spawner.transform.position, Quaternion.identity).GetComponentInChildren<Enemy>();
            var nullTarget = target == null;

            if (enemy != null)
            {
              if(unit.alert > 0f)
                enemy.UpdateEntityData(new Alerted { Duration = unit.alert });

              if (useTargetLocation && !nullTarget)
              {
                enemy.UpdateEntityData(new LastKnownTargetLocationData { 
                  Direction = target.Velocity.normalized, 
                  Location = target.GetEntityData<Location>(), 
                  Position = (Vector2)target.Transform.position
                });
              }
              enemy.UpdateEntityData(default(WitnessedDead));

              // Objective priority is the unit's own, then the wave's from Begin(objective), then
              // a go-to toward the target's current tile that breaks off on aggro.
              if (unitObjective.Type != OBJECTIVETYPE.NONE)
              {
                enemy.UpdateEntityData(unitObjective);
              }
              else if(hasObjective)
                enemy.UpdateEntityData(Objective);
              else if(useTargetLocation && !nullTarget)
              {
                var location = target.GetEntityData<Location>();
                // Skipped when either id is negative; otherwise the go-to point sits one unit
                // above the target's tile.
                if (location.platformId >= 0 && location.tileId >= 0)
                {
                  enemy.UpdateEntityData(new Objective
                  {
                    Distance = 5f,
                    Location = location,
                    Position = NavigationDataGenerator.instance.GetTile(location).point + Vector2.up,
                    Type = OBJECTIVETYPE.GOTO | OBJECTIVETYPE.BREAK_IF_AGGRO
                  });
                }
              }

              if(unit.countedTowardsWaveCompletion)
              {
                enemy.OnDeath += (c) => minimumCount--;
              }

              enemy.OnDeath += (c) => totalCount--;
            } else
            {
              // A prefab without an Enemy never fires OnDeath, so its counts drop at once and the
              // wave does not wait on it.
              if (unit.countedTowardsWaveCompletion)
                minimumCount--;
              totalCount--;
            }

            // At most one character spawns per frame.
            yield return null;
          }

          spawner = null;
        }

        // The wave ends once its counted enemies are dead. Units with countedTowardsWaveCompletion
        // off may still be alive.
        yield return new WaitUntil(() => minimumCount <= 0);
      }

      public IEnumerator Complete()
      {
        // A wave with nothing alive still yields one frame.
        if (totalCount <= 0)
        {
          yield return null;
        }
        else
        {
          yield return new WaitUntil(() => totalCount <= 0);
        }
      }

      [System.Serializable]
      public struct Unit
      {
        public GameObject[] characters;
        [Tooltip("If this unit should be alert, how long should they be alert for? (in seconds)")] public float alert;
        [Tooltip("How many seconds should we wait after the wave starts before we spawn this unit?")] public float delayInSeconds;
        [Tooltip("Do the enemies in this unit have to be killed for wave completion?")] public bool countedTowardsWaveCompletion;
        [Tooltip("What should this unit do after it spawns?")] public UnitObjective unitObjective;
      }
    }
  }

  [System.Serializable]
  public class UnitObjective
  {
    public OBJECTIVETYPE type;
    public Character target;
    public Transform location;
    public float distance;
    public float duration;
    public float floatValue;
    public int intValue;
    public INPUTFLAG pressOnComplete;

    /// <summary>
    /// An unset target or location leaves Entity.Null, a zero position and Location.Null in the
    /// result. A set location is turned into a navigation Location from its world position.
    /// </summary>
    public Objective GetData()
    {
      var e = Entity.Null;
      var v = Vector2.zero;
      Location l = Location.Null;

      if(target != null)
      {
        target.GetEntity(out e, out var em);
      }

      if(location != null)
      {
        v = location.position;
        l = NavigationDataGenerator.instance.GetLocation(v, l);
      }

      return new Objective { Entity = e, Position = v, Location = l, Type = type, 
        Distance = distance, FloatValue = floatValue, IntValue = intValue, Duration = duration,
        Inputs = pressOnComplete
      };
    }
  }
}
