/*
 * Shows an overhead bar for one character's suspicion of a single type and destroys itself when
 * that episode ends. SpawnEffect must run first. It caches the character's entity, EntityManager
 * and material, then registers the entity and type pair in a shared static list and with
 * UpdateManager. FixedUpdateMe only raises a flag, so LateUpdateMe reads ECS data at most once per
 * fixed step. A spotted player starts a second stage that holds a full bar before destruction.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;
using ElroMex.Components;
using Unity.Rendering;

namespace ElroMex
{
    public class SuspicionOverheadController : MonoBehaviour, IEffectComponent, UpdaterInterface
    {
        private static readonly int FillAmount = Shader.PropertyToID("_FillAmount");
        
        private static readonly int FillColor = Shader.PropertyToID("_FillColor");
        /// <summary>
        /// Shared by all instances with one entry per spawned overhead, so a pair can appear twice;
        /// Active stays true until every copy is removed.
        /// </summary>
        private static List<(Entity, SUSPICIONTYPE)> ActiveOverheads { get; } = new List<(Entity, SUSPICIONTYPE)>(128);
        private static readonly int Trigger = Animator.StringToHash("trigger");
        [HideInInspector]
        [SerializeField]
        private bool m_EndOfAnim;
        private (Entity, SUSPICIONTYPE) KeyValue;
        [SerializeField]
        private Vector2 m_MinMaxFillValue;
        [SerializeField]
        private SUSPICIONTYPE m_Type;
        private Entity Entity { get; set; } = Entity.Null;
        public Transform Anchor { get; set; }
        public Renderer Renderer { get; set; }

        [SerializeField]
        private Color m_FillColor = Color.red;
        public bool ReachedEndOfAnim { get => m_EndOfAnim; set => m_EndOfAnim = value; }
        /// <summary>
        /// True only after SpawnEffect found a Character; until then LateUpdateMe does nothing and
        /// OnDisable leaves the shared list alone.
        /// </summary>
        private bool Spawned { get; set; }

        private EntityManager Manager { get; set; }
        private Material Material { get; set; }
        private Character Owner { get; set; }
        private float TimeStarted { get; set; }
        private bool WantUpdate { get; set; }
        /// <summary>
        /// Once set, LateUpdateMe stops reading suspicion and only waits out the hold.
        /// </summary>
        private bool Stage2 { get; set; }
        

        public static bool Active(SUSPICIONTYPE type, Entity entity)
        {
            return ActiveOverheads.Contains((entity, type));
        }

        public void SpawnEffect()
        {
            // A null Anchor yields no character, and the effect then destroys itself without
            // registering.
            var character = Anchor?.GetComponentInChildren<Character>();
            Owner = character;
            if (character)
            {
                character.GetEntity(out var entity, out var manager);
                Spawned = true;
                // Renderer.material returns this object's own material instance, so fill changes
                // here do not reach other renderers.
                Material = GetComponent<Renderer>().material;
                Manager = manager;
                ActiveOverheads.Add(KeyValue = (Entity = entity, m_Type));
                Material.SetColor(FillColor, m_FillColor);
                UpdateManager.AddItem(this);
                TimeStarted = Time.time;
            } else Destroy(gameObject);
        }

        private IEnumerator UpdateOverhead(Material material, EntityManager manager, Entity entity)
        {
            yield return null;
            var time = Time.time;
            var sus = manager.GetComponentData<SuspicionData>(entity);
            var locked = false;
            if (locked = sus.Value >= 1.0f)
            {
                material.SetFloat(FillAmount, Mathf.Lerp(m_MinMaxFillValue.x, m_MinMaxFillValue.y, 1.0f));
            }
            else if (sus.Value <= 0.0f)
            {
                material.SetFloat(FillAmount, Mathf.Lerp(m_MinMaxFillValue.x, m_MinMaxFillValue.y, 0.0f));
            }

            while (sus.Value < 1.0f && !manager.HasComponent<Alerted>(entity) && !manager.HasComponent<TargetData>(entity) || ReachedEndOfAnim)
            {
                material.SetFloat(FillAmount, Mathf.Lerp(m_MinMaxFillValue.x, m_MinMaxFillValue.y, sus.Value));
                yield return null;
                sus = manager.GetComponentData<SuspicionData>(entity);
            }
            
            if (locked || (locked = sus.Value >= 1.0f || manager.HasComponent<Alerted>(entity)))
            {
                material.SetFloat(FillAmount, Mathf.Lerp(m_MinMaxFillValue.x, m_MinMaxFillValue.y, 1.0f));
            }
            else if (sus.Value <= 0.0f)
            {
                material.SetFloat(FillAmount, Mathf.Lerp(m_MinMaxFillValue.x, m_MinMaxFillValue.y, 0.0f));
            }
            
            while (!ReachedEndOfAnim)
            {
                yield return null;
            }

            while (!locked && sus.Value > 0.0f && sus.Value < 1.0f && !manager.HasComponent<Alerted>(entity) && !manager.HasComponent<TargetData>(entity))
            {
                material.SetFloat(FillAmount, Mathf.Lerp(m_MinMaxFillValue.x, m_MinMaxFillValue.y, sus.Value));
                yield return null;
                sus = manager.GetComponentData<SuspicionData>(entity);
            }
            
            yield return null;
            
            if (locked || sus.Value >= 1.0f || manager.HasComponent<Alerted>(entity) || manager.HasComponent<TargetData>(entity))
            {
                material.SetFloat(FillAmount, Mathf.Lerp(m_MinMaxFillValue.x, m_MinMaxFillValue.y, 1.0f));
            }
            else if (sus.Value <= 0.0f)
            {
                material.SetFloat(FillAmount, Mathf.Lerp(m_MinMaxFillValue.x, m_MinMaxFillValue.y, 0.0f));
            }
            yield return null;
            Destroy(gameObject);
        }

        private void OnDisable()
        {
            // Only spawned instances were added to the list; Remove drops a single matching entry.
            if (Spawned) ActiveOverheads.Remove(KeyValue);
            UpdateManager.RemoveItem(this);
        }

        public void DestroyGameObject()
        {
            // Only sets the flag; LateUpdateMe destroys the object once suspicion is zero or
            // below.
            ReachedEndOfAnim = true;
        }

        public bool m_UseUpdate { get; } = false;
        public bool m_UseFixedUpdate { get; } = true;
        public bool m_UseLateUpdate { get; } = true;
        public void UpdateMe()
        {
            
        }

        public void FixedUpdateMe()
        {
            // Several fixed steps before one late update still give a single LateUpdateMe run.
            WantUpdate = true;
        }
        
        public void LateUpdateMe()
        {
            if (!Spawned || !WantUpdate) return;
            WantUpdate = false;

            var manager = Manager;
            // The entity can vanish on the ECS side, and the buffer read below needs it to exist.
            if (!manager.Exists(Entity))
            {
                Destroy(gameObject);
                return;
            }
            else if (Stage2)
            {
                // The bar stays full for 0.5 seconds after the trigger, measured from the reset
                // TimeStarted.
                if (Time.time - TimeStarted > 0.5f)
                {
                    Destroy(gameObject);
                }
                return;
            }
            
            // Keeps the highest value of this type; entries of 0.3 and 0.7 give 0.7, and no match
            // leaves 0.
            var val = 0.0f;
            var list = manager.GetBuffer<Suspicion>(Entity);
            for (int i = 0, count = list.Length; i < count; i++)
            {
                var sus = list[i];
                if (sus.Type == m_Type && sus.Value > val) val = sus.Value;
            }
            var hasTarget  = manager.HasComponent<TargetData>(Entity);
            
            // For example, bounds (0.2, 0.8) and val 0.5 give 0.5; Clamp01 still bounds bad
            // settings.
            Material.SetFloat(FillAmount, Mathf.Clamp01(Mathf.Lerp(m_MinMaxFillValue.x, m_MinMaxFillValue.y, val)));
            if (hasTarget || Owner.Health <= 0.0f || (ReachedEndOfAnim && val <= 0.0f))
            {
                if (m_Type == SUSPICIONTYPE.PLAYER && hasTarget)
                {
                    // ^ player has spotted
                    var time = Time.time;
                    // A target found within 0.33 seconds of spawning destroys the overhead instead
                    // of starting the second stage.
                    if (time - TimeStarted > 0.33f)
                    {
                        // Only a target carrying PlayerController starts the second stage.
                        if (manager.HasComponent<PlayerController>(manager.GetComponentData<TargetData>(Entity).Value))
                        {
                            Material.SetFloat(FillAmount, 1.0f);
                            TimeStarted = time;
                            Stage2 = true;
                            GetComponent<Animator>().SetTrigger(Trigger);
                            return;
                        }
                    }
                }
                Destroy(gameObject);
            }
        }
    }
}
