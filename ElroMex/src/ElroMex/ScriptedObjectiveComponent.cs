/*
 * Writes a configured objective onto this GameObject's entity, either once at startup or each time
 * the entity gains a target. Start takes the entity and its manager from the GameObjectEntity, so
 * that component must be present before Start runs. The trigger bits are independent, so spawn and
 * spot triggers can both fire. The spot coroutine polls every frame for TargetData, writes the
 * objective when it appears, waits for it to go away, then repeats unless ONLY_ONCE is set.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Unity.Entities;
using Unity.Collections;
using Unity.Transforms;
using ElroMex.Components;
using ElroMex.Ticks;

namespace ElroMex
{
    public class ScriptedObjectiveComponent : MonoBehaviour
    {
        /// <summary>
        /// Flags combine as bits; for example ON_SPAWN | ONLY_ONCE is stored as 9, and HasFlag
        /// tests each bit separately.
        /// </summary>
        [System.Flags]
        enum TRIGGER
        {
            NONE = 0,
            ON_SPAWN = 1,
            ON_ENTER_CAMERA_VIEW = 2,
            ON_SPOT_ENEMY = 4,
            ONLY_ONCE = 8
        }

        EntityManager manager;
        Entity entity;

        [SerializeField] TRIGGER m_ObjectiveTrigger;

        [SerializeField] UnitObjective m_Objective;

        void Start()
        {
            GameObjectEntity gameEntity = GetComponent<GameObjectEntity>();
            manager                     = gameEntity.EntityManager;
            entity                      = gameEntity.Entity;

            if(m_ObjectiveTrigger.HasFlag(TRIGGER.ON_SPAWN))
            {
                if(manager.HasComponent<Objective>(entity))
                {
                    manager.SetComponentData<Objective>(entity, m_Objective.GetData());
                }
                else
                {
                    // AddComponent gives the component a default value, so the SetComponentData
                    // call after it writes the real objective.
                    manager.AddComponent<Objective>(entity);
                    manager.SetComponentData<Objective>(entity, m_Objective.GetData());
                }
            }

            if(m_ObjectiveTrigger.HasFlag(TRIGGER.ON_SPOT_ENEMY))
            {
                StartCoroutine(WaitForSpot());
            }

        }

        bool UntilHasTarget()
        {
            return manager.HasComponent<TargetData>(entity);
        }

        IEnumerator WaitForSpot()
        {
            m_Objective.GetData();

            while(true)
            {
                if(!manager.HasComponent<TargetData>(entity))
                {
                    yield return null;
                    continue;
                }

                if(manager.HasComponent<Objective>(entity))
                {
                    manager.SetComponentData<Objective>(entity, m_Objective.GetData());
                }
                else
                {
                    manager.AddComponent<Objective>(entity);
                    manager.SetComponentData<Objective>(entity, m_Objective.GetData());
                }

                // Waiting for TargetData to be removed stops the objective being rewritten every
                // frame while the same target stays.
                while(manager.HasComponent<TargetData>(entity))
                    yield return null;

                if(m_ObjectiveTrigger.HasFlag(TRIGGER.ONLY_ONCE))
                    break;
            }
        }
    }
}
