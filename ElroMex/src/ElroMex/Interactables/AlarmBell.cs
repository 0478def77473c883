/*
 * Makes a bell an interactable entity with a ring cooldown. Start adds the bell's entity
 * components and caches its position. Activate plays the ring, schedules the guards to be woken
 * and alerted 0.5 s later, fires extra events, and records the ring time, which is also shared
 * with MoraleSystem. Interact forces a ring after 3 s, so players face a 3 s gap while unforced
 * calls face 10 s.
 */
using System;
using ElroMex.Components;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Events;

namespace ElroMex.Interactables
{
    [RequireComponent(typeof(GameObjectEntity))]
    public class AlarmBell : MonoBehaviour, IInteractable
    {
        GameObjectEntity m_GameObjectEntity;
        [SerializeField]
        Animator m_Animator;
        [SerializeField]
        WaveManager m_GuardsToAnswerAlarm;
        [SerializeField]
        UnityEvent2 m_AdditionalOnRingEvents;

        void Start()
        {
            m_GameObjectEntity = GetComponent<GameObjectEntity>();
            m_GameObjectEntity.EntityManager.AddComponentData(m_GameObjectEntity.Entity, new AlarmBellData());
            m_GameObjectEntity.EntityManager.AddComponentData(m_GameObjectEntity.Entity, new Components.Interactable
            {
                Range = 1.5f
            });
            m_GameObjectEntity.EntityManager.AddComponentData(m_GameObjectEntity.Entity, new Components.Location(-1, -1));
            // Cached once; AlertGuards reuses it for every alert.
            Position = m_GameObjectEntity.EntityManager.GetComponentData<Unity.Entities.Position>(m_GameObjectEntity.Entity).Value.xy;
        }
        float m_MinimumTimeBetweenSounds = 10f;
        /// <summary>
        /// Starts at -10 so an unforced ring at time 0 already clears the 10 s gap.
        /// </summary>
        float m_LastSounded = -10f;
        public void Activate(bool force = false)
        {
            float time = Time.time;
            if (force || time - m_LastSounded >= m_MinimumTimeBetweenSounds)
            {
                m_Animator?.SetTrigger("trigger");
                if (m_GuardsToAnswerAlarm != null)
                {
                    // Scheduled only when a WaveManager is assigned, since ActivateGuards uses it
                    // without a null check.
                    Invoke("ActivateGuards", 0.5f);
                }
                Invoke("AlertGuards", 0.5f);
                // Listener exceptions are logged so the ring time below is still recorded.
                try
                {
                    m_AdditionalOnRingEvents?.Invoke();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
                MoraleSystem.m_LastAlarmSounded = m_LastSounded = time;
            }
        }
        void ActivateGuards()
        {
            if(!m_GuardsToAnswerAlarm.gameObject.activeSelf)
            {
                m_GuardsToAnswerAlarm.gameObject.SetActive(true);
            }
            if (!m_GuardsToAnswerAlarm.enabled)
            {
                m_GuardsToAnswerAlarm.enabled = true;
            }
            // Begin is called with an explicit objective at the bell only when the wave does not
            // start on wake by itself.
            if(!m_GuardsToAnswerAlarm.StartOnWake)
            {
                m_GuardsToAnswerAlarm.Begin(new Objective()
                {
                    Distance = 5f,
                    Position = (Vector2)transform.position,
                    Location = m_GameObjectEntity.EntityManager.GetComponentData<Components.Location>(m_GameObjectEntity.Entity),
                    Type = OBJECTIVETYPE.GOTO | OBJECTIVETYPE.PATROL_POSITION | OBJECTIVETYPE.BREAK_IF_AGGRO | OBJECTIVETYPE.SEARCH_AREA | OBJECTIVETYPE.BECOME_RESPONDER
                });
            }
        }
        void AlertGuards()
        {
            // Each alert is a new entity holding AlarmBellAlert, CooldownData(2), and the bell's
            // position and Location.
            var entity = m_GameObjectEntity.EntityManager.CreateEntity(typeof(AlarmBellAlert), typeof(CooldownData), typeof(Unity.Entities.Position), typeof(Components.Location));
            m_GameObjectEntity.EntityManager.SetComponentData(entity, new CooldownData(2));
            m_GameObjectEntity.EntityManager.SetComponentData(entity, new Unity.Entities.Position(Position));
            m_GameObjectEntity.EntityManager.SetComponentData<Components.Location>(entity, m_GameObjectEntity.EntityManager.GetComponentData<Components.Location>(m_GameObjectEntity.Entity));
        }

        public string Label => "Ring Bell";

        public UnityEngine.Sprite Icon => null;

        public float2 Position { get; private set; }

        public void Interact(Character character)
        {
            // After a ring at 20, a press at 24 forces another ring, while a press at 22 fails
            // both checks and does nothing.
            Activate(Time.time - m_LastSounded >= 3f);
        }
    }
}
