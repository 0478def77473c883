/*
 * Makes a Character a one-time harvest source. A ready, non-monster actor plays a harvest
 * animation, and a coroutine waits for that actor's interact signal tagged with this UID. A valid
 * signal grants health, armor and a cooldown refund, then kills and hides the harvested character.
 * The death hook removes the interaction only if it is still this one.
 */
using System.Collections;
using System.Collections.Generic;
using ElroMex.Extensions;
using UnityEngine;
using UnityEngine.Events;

namespace ElroMex.Behaviours
{
    public class Harvestable : MonoBehaviour
    {
        Character Owner { get; set; }
        int UID { get; set; }
        void Awake()
        {
            Owner = GetComponent<Character>();
            Owner.OnDeath += _ =>
            {
                // Matching the label leaves alone any other interaction set on the character
                // later.
                if(_.Interaction.Label.Equals(m_Label))
                {
                    _.ClearInteraction();
                }
            };
            // Frame count plus instance ID, passed to the actor to tag this harvest's interact
            // signal.
            UID = Time.frameCount + GetInstanceID();
            Owner.SetInteraction(m_Label
                                , null
                                , delegate (Character self, Character actor)
                                {
                                    if (actor.CharacterID == CharacterID.MONSTER || !actor.IsReady())
                                    {
                                        return;
                                    }

                                    actor.IsDisguised = false;
                                    actor.ReplaceAnimation("Placeholder_Interact", m_PlayerHarvestAnimation);
                                    actor.Animator.Play(Character.State.Interact);
                                    self.StartCoroutine(_());
                                    IEnumerator _()
                                    {
                                        yield return actor.WaitForInteractSignal(UID);
                                        // An invalid signal grants nothing and leaves the
                                        // interaction set, so harvesting can be tried again.
                                        if (actor.IsInteractSignalValid(UID))
                                        {                                            
                                            // Zero values leave that stat untouched.
                                            if (m_HealthValue != 0)
                                            {
                                                actor.Health += m_HealthValue;
                                            }
                                            if (m_ArmorValue != 0)
                                            {
                                                actor.Armor += m_ArmorValue;
                                            }
                                            if(m_RefundCooldown != null)
                                            {
                                                // With LastCast at minus the cooldown, the time
                                                // elapsed since LastCast is at least CastCooldown at
                                                // any non-negative time.
                                                m_RefundCooldown.LastCast = -m_RefundCooldown.CastCooldown;
                                            }

                                            // After the payout, the harvested character loses its
                                            // interaction, takes a 999999-damage hit credited to
                                            // the actor, is queued for consumption and is marked
                                            // Indigestible and Invisible.
                                            self.ClearInteraction();
                                            self.OnHitReceived(999999, 0, Vector2.zero, actor);
                                            self.StartDelayedConsumption(1);
                                            self.AddEntityData(new Components.Indigestible());
                                            self.AddEntityData(new Components.Invisible());
                                        }
                                    }


                                }
                                , 1
                                );
        }
        [SerializeField]
        string m_Label = "Harvest";
        [SerializeField]
        UnityEngine.AnimationClip m_PlayerHarvestAnimation;
        [SerializeField]
        float m_HealthValue;
        [SerializeField]
        int m_ArmorValue;
        [SerializeField]
        AbilityData m_RefundCooldown;
    }
}
