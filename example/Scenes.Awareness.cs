using System;
using ElroMex.Components;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;

namespace ElroMex.Example
{
    public static partial class Scenes
    {
        // What the level's guards carry for sight, awareness, chatter, morale, patrol and close combat:
        // the patrolling guard's personality, move list and alarm duty, and a sentry holding its post
        // before the door (x 12, facing the patrol), inside a restricted area that only guards may enter.
        static void BuildAwareness(Enemy guard)
        {
            // The patrol leaves greeting to the sentry it passes.
            SetField(ArmGuard(guard), "m_DontGreet", true);
            guard.gameObject.AddComponent<AlarmBellUserComponent>();

            var sentry = NewGuard("Sentry", 12f, new PatrolData(new float2(12f, 1f), 0f, -1f));

            var area = new GameObject("RestrictedArea").AddComponent<RestrictedArea>();
            area.transform.position = new Vector3(13.5f, 2f, 0f);
            SetField(area, "m_RestrictedArea", new Bounds(Vector3.zero, new Vector3(3f, 4f, 1f)));
            SetField(area, "m_IssueWarningArea", new Bounds(new Vector3(-3f, 0f, 0f), new Vector3(3f, 4f, 1f)));
            SetField(area, "m_PermittedRanks", new[] { CharacterID.GUARD });
            SetField(area, "m_Guards", new[] { sentry });
        }

        // A guard as its prefab holds it: patrol, sight, personality and move list.
        public static Enemy NewGuard(string name, float x, PatrolData patrol)
        {
            var guard = NewCharacter<Enemy>(name, new Vector2(x, 0f), HunterLayer, TEAM.HUNTER, CharacterID.GUARD, new Type[0], NewLoadout("Guard", false));
            SetField(guard.gameObject.AddComponent<PatrolComponent>(), "m_SerializedData", patrol);
            SetField(guard.gameObject.AddComponent<SimpleLineOfSightComponent>(), "m_SerializedData", new SimpleLineOfSightData { angle = 60f, distance = 10f });
            ArmGuard(guard);
            return guard;
        }

        // A huntress as her prefab holds her: a guard with a sword and a crossbow loadout and her combat controller.
        public static Enemy NewHuntress(float x)
        {
            var huntress = NewGuard("Huntress", x, new PatrolData(new float2(x, 1f), 0f, -1f));
            SetField(huntress, "m_Loadouts", new[] { NewLoadout("Huntress_Sword", false), NewLoadout("Huntress_Crossbow", false) });
            var controller = huntress.gameObject.AddComponent<ElroMex.AI.HuntressCombatController>();
            SetField(controller, "m_SwordAbilities", new AbilityData[0]);
            SetField(controller, "m_CrossbowAbilities", new AbilityData[0]);
            return huntress;
        }

        static PersonalityComponent ArmGuard(Enemy guard)
        {
            var personality = guard.gameObject.AddComponent<PersonalityComponent>();
            SetField(personality, "m_Aggression", new Vector2(0.5f, 0.5f));
            SetField(personality, "m_Intelligence", new Vector2(0.5f, 0.5f));
            SetField(personality, "m_Bravery", new Vector2(0.6f, 0.6f));
            SetField(personality, "m_Paranoia", new Vector2(0.5f, 0.5f));
            SetField(personality, "m_ReactionTime", new Vector2(0.1f, 0.1f));

            // A quick strike up close and a heavy swing a little farther out.
            guard.gameObject.AddComponent<MovelistComponent>().Movelist = new MovelistData(new[]
            {
                new AttackData(INPUTFLAG.BASICATTACK, 0f, 1f, 1f, 2f) { attackDuration = 0.5f },
                new AttackData(INPUTFLAG.HEAVYATTACK, 1f, 2.5f, 3f, 5f) { attackDuration = 0.8f },
            });
            return personality;
        }
    }
}
