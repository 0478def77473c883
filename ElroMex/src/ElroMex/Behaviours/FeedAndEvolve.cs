/*
 * Lets a Character gather XP and summon an evolution when a threshold is reached. XP comes from
 * ConsumeCharacter and from a Feed interaction whose coroutine drains a player's XP. Every gain
 * passes through the Xp setter, which does the threshold check. A negative m_XpToEvolve disables
 * both the Feed interaction and the death hook.
 */
using System.Collections;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using Entity = Unity.Entities.Entity;
using EntityManager = Unity.Entities.EntityManager;

namespace ElroMex.Behaviours
{
    public class FeedAndEvolve : MonoBehaviour
    {
        Character Owner { get; set; }
        public float XpToEvolve => m_XpToEvolve;
        public float Xp
        {
            get => m_Xp;
            private set
            {
                m_Xp = value;
                // A threshold of zero or less never evolves. Each set evolves at most once and
                // keeps the remainder: with threshold 10, setting 13 summons and leaves 3, while
                // setting 25 summons once and leaves 15.
                if (m_XpToEvolve > 0 && m_Xp >= m_XpToEvolve)
                {
                    // The int Random.Range excludes its upper bound, so 1 to 3 copies are
                    // summoned.
                    Owner.Summon(m_Evolution, Random.Range(1, 4));
                    m_Xp = value - m_XpToEvolve;
                }
            }
        }
        [SerializeField]
        AnimationClip m_PlayerFeedAnimation;
        [SerializeField]
        GameObject m_SpawnOnConsume;
        void Awake()
        {
            Owner = GetComponent<Character>();
            ApplyFeedInteraction();

            if (m_XpToEvolve < 0) return;
            Owner.OnDeath += _ => _.ClearInteraction();
        }
        IEnumerator SiphonXp(PlayerController player)
        {
            // actor as PlayerController gives null for non-player actors, which stop here.
            if (player == null) { yield break; }

            // Waits 0.75 s, then drains up to 30 XP per second for 1.5 s, never more than the
            // player holds, which is at most about 45 XP per feed.
            float time = 0.75f;
            while ((time -= Time.deltaTime) > 0)
            {
                yield return null;
            }
            time = 1.5f;
            while (time > 0)
            {
                float delta = Time.deltaTime;
                time -= delta;
                float siphon = Unity.Mathematics.math.min(player.CurrentXP, delta * 30);
                player.CurrentXP -= siphon;
                // Each frame's share goes through the setter, so evolution can trigger mid-siphon.
                Xp += siphon;
                yield return null;
            }
        }
        void ApplyFeedInteraction()
        {
            if (m_XpToEvolve < 0) return;
            StartCoroutine(_());
            IEnumerator _()
            {
                Owner.ClearInteraction();
                yield return null;
                yield return null;
                Owner.SetInteraction("Feed", null, delegate (Character self, Character actor)
                {
                    int actorState = actor.CurrentAnimatorStateID();
                    // Feeding only starts from a ready animator state; otherwise the press does
                    // nothing.
                    if (Character.State.Ready.Contains(actorState))
                    {
                        // Feed
                        actor.ReplaceAnimation("Placeholder_Interact", m_PlayerFeedAnimation);
                        actor.Animator.Play(Character.State.Interact);
                        // The siphon runs on the actor's coroutines, not this component's.
                        actor.StartCoroutine(SiphonXp(actor as PlayerController));
                    }
                }, 1);
            }
        }
        void ApplyEvolveInteraction()
        {
            if (m_XpToEvolve < 0) return;
            StartCoroutine(_());
            IEnumerator _()
            {
                Owner.ClearInteraction();
                yield return null;
                yield return null;
                Owner.SetInteraction("Evolve", null, delegate (Character self, Character actor)
                {
                    actor.Summon(m_Evolution);
                    Xp = 0;
                }, 1);
            }
        }
        [SerializeField]
        UnityEngine.GameObject m_Evolution;
        [SerializeField]
        float m_XpToEvolve;
        float m_Xp;
        public void ConsumeCharacter(Character character, bool mustDispose = true)
        {
            if (character == null) return;
            Xp += character.m_BaseXP;
            if (m_SpawnOnConsume != null)
            {
                character.Summon(m_SpawnOnConsume, 1, 0f, null, delegate (Character summon)
                {
                    // Rechecked because destroyed Unity objects compare equal to null, and the
                    // consumed character may be gone by the time the callback runs.
                    if(summon != null && character != null)
                    {
                        summon.ForceFooting(character.Footing);
                        // A summon set to inherit its master's palette gets this owner's palette
                        // instead, with the inheriting component disabled first.
                        if (summon.GetEntity(out Entity entity, out EntityManager manager) && manager.HasComponent<InheritPaletteFromMaster>(entity))
                        {
                            summon.GetComponent<InheritPaletteFromMaster>().enabled = false;
                            summon.SetPalette(Owner.ActivePalette);
                        }
                    }
                });
            }
        }
    }
}
