using System;
using ElroMex.Behaviours;
using ElroMex.Interactables;
using Unity.Entities;
using UnityEngine;

namespace ElroMex.Example
{
    public static partial class Scenes
    {
        // The clips every loadout's override controller swaps in for abilities, morphs and interactions.
        static readonly string[] PlaceholderClips =
        {
            "Placeholder_Special_01", "Placeholder_Special_02", "Placeholder_Special_03", "Placeholder_Special_04",
            "Placeholder_Special_05", "Placeholder_Special_06", "Placeholder_Special_07", "Placeholder_Special_08",
            "Placeholder_Special_Intro", "Placeholder_Special_Outro", "Placeholder_Special_Velocity", "Placeholder_Interact",
        };

        // The characters' controller: its states' clips, the placeholder clips, and the behaviour on every state.
        static RuntimeAnimatorController NewController(AnimationClip[] clips)
        {
            var all = new AnimationClip[clips.Length + PlaceholderClips.Length];
            clips.CopyTo(all, 0);
            for (int i = 0; i < PlaceholderClips.Length; i++) all[clips.Length + i] = Blank<AnimationClip>(PlaceholderClips[i]);
            return new RuntimeAnimatorController(all, ScriptableObject.CreateInstance<CharacterAnimatorBehavior>());
        }

        const int NeutralLayer = (int)Layer.Neutral;

        // The player's part of the level: a ladder (x 1) up to a pass-through platform (x -5.5..1.5,
        // top y 4) that holds a harvestable prisoner (x -4.5) and a creature that feeds and evolves
        // (x -2), and a hiding spot below (x -2). The player prefab starts in Idle and its loadouts
        // carry the lick effect its absorb events spawn (Projectiles[1] and [2]).
        static void BuildPlayerParts(PlayerController player)
        {
            // Project physics settings: a character passing through platforms (layer 17) ignores them.
            Physics2D.IgnoreLayerCollision(17, LayerMask.NameToLayer("Passable_Terrain"));
            Physics2D.IgnoreLayerCollision(17, LayerMask.NameToLayer("Passable_Foreground"));
            // Characters' bodies (Monster 8, Hunter 9, Neutral 12) pass each other, those of their own layer too.
            var characterLayers = new[] { MonsterLayer, HunterLayer, NeutralLayer };
            foreach (var a in characterLayers)
                foreach (var b in characterLayers)
                    Physics2D.IgnoreLayerCollision(a, b);

            SetField(player, "m_SkipIntroOnSpawn", true);
            // The lick effect: an effect that deals nothing, whose clip calls InvokeAction.
            var lick = EngineLoop.BuildPrefab(() => new GameObject("Lick", typeof(SpriteRenderer), typeof(ScriptableAnimationAction)).AddComponent<Projectile>());
            lick.m_Damage = 0f;
            foreach (var loadout in player.m_Loadouts)
            {
                var projectiles = loadout.Projectiles ?? new Projectile[0];
                if (projectiles.Length < 3) Array.Resize(ref projectiles, 3);
                projectiles[1] = projectiles[2] = lick;
                loadout.Projectiles = projectiles;
            }

            var platform = new GameObject("Platform", typeof(BoxCollider2D)) { layer = LayerMask.NameToLayer("Passable_Terrain") };
            platform.transform.position = new Vector3(-2f, 3.75f, 0f);
            platform.GetComponent<BoxCollider2D>().size = new Vector2(7f, 0.5f);

            var ladder = new GameObject("Ladder", typeof(BoxCollider2D));
            ladder.transform.position = new Vector3(1f, 2.25f, 0f);
            ladder.GetComponent<BoxCollider2D>().size = new Vector2(0.5f, 4.5f);
            ladder.AddComponent<Ladder>().Height = 4.5f;

            var hidingSpot = new GameObject("HidingSpot", typeof(SpriteRenderer), typeof(GameObjectEntity));
            hidingSpot.transform.position = new Vector3(-2f, 0f, 0f);
            AddPosition(hidingSpot);
            SetField(hidingSpot.AddComponent<HidingSpot>(), "m_Label", "Hide");

            var prisoner = NewCharacter<Character>("Prisoner", new Vector2(-4.5f, 4f), NeutralLayer, TEAM.NEUTRAL, CharacterID.PRISONER, new Type[0], NewLoadout("Captive", false));
            var harvest = prisoner.gameObject.AddComponent<Harvestable>();
            SetField(harvest, "m_PlayerHarvestAnimation", Blank<AnimationClip>("Prisoner_Harvest"));
            SetField(harvest, "m_HealthValue", 5f);
            SetField(harvest, "m_ArmorValue", 2);

            var creature = NewCharacter<Character>("Creature", new Vector2(-2f, 4f), NeutralLayer, TEAM.NEUTRAL, CharacterID.MONSTER, new Type[0], NewLoadout("Creature", false));
            var feed = creature.gameObject.AddComponent<FeedAndEvolve>();
            SetField(feed, "m_PlayerFeedAnimation", Blank<AnimationClip>("Prisoner_Feed"));
            SetField(feed, "m_Evolution", NewMinionPrefab("Evolution"));
            SetField(feed, "m_XpToEvolve", 30f);
        }

        // The asset a disguise clip's event carries: the identity taken on, with its loadout, morph clip and palette.
        public static DisguiseConfigData NewDisguise(string name, TEAM team, CharacterID id)
        {
            var disguise = ScriptableObject.CreateInstance<DisguiseConfigData>();
            disguise.name = name;
            disguise.Team = team;
            disguise.CharacterID = id;
            disguise.Loadout = new[] { NewLoadout(name, false) };
            disguise.MorphAnimation = Blank<AnimationClip>(name + "_Morph");
            disguise.Palette = ScriptableObject.CreateInstance<SpritePalette>();
            disguise.Palette.name = disguise.Palette.Name = name + "_Palette";
            disguise.Palette.Colors = new[] { new Color(0f, 0f, 0f, 0f), Color.black, new Color(0f, 0f, 1f, 1f), Color.white };
            disguise.Awake(); // as loading the asset does, with its loadouts in place
            return disguise;
        }

        // An AI fighter as its prefab holds it: a summoned creature's body with a move list, a preset ability
        // ("Pounce": cooldown 1-2 s, reach 0-3, 0.5 s long, forced when ready), a taunt and a special clip.
        public static GameObject NewPresetFighterPrefab()
        {
            return EngineLoop.BuildPrefab(() =>
            {
                var go = new GameObject("Fighter", typeof(Rigidbody2D), typeof(CapsuleCollider2D), typeof(SpriteRenderer), typeof(Animator), typeof(GameObjectEntity), typeof(TeamComponent)) { layer = MonsterLayer };
                var loadout = NewLoadout("Fighter", false);
                go.GetComponent<CapsuleCollider2D>().size = loadout.BodySize;
                go.GetComponent<Animator>().runtimeAnimatorController = loadout.AnimatorOverride.runtimeAnimatorController;
                SetField(go.GetComponent<TeamComponent>(), "m_SerializedData", new Team { Value = TEAM.MONSTER });
                go.AddComponent<MovelistComponent>().Movelist = new MovelistData(new[] { new AttackData(INPUTFLAG.BASICATTACK, 0f, 1f, 1f, 2f) });
                var presetType = typeof(PresetAbilities).GetNestedType("PresetAbilityData", System.Reflection.BindingFlags.NonPublic);
                var preset = Activator.CreateInstance(presetType);
                foreach (var (field, value) in new (string, object)[] { ("Ability", NewAbility("Fighter_Pounce", "Pounce")), ("Cooldown", new Vector2(1f, 2f)), ("Distance", new Vector2(0f, 3f)), ("Duration", 0.5f), ("AlwaysActivateWhenReady", true) })
                    presetType.GetField(field).SetValue(preset, value);
                var presets = Array.CreateInstance(presetType, 1);
                presets.SetValue(preset, 0);
                SetField(go.AddComponent<PresetAbilities>(), "m_Presets", presets);
                SetField(go.AddComponent<TauntComponent>(), "m_TauntAnimation", Blank<AnimationClip>("Fighter_Taunt"));
                SetField(go.AddComponent<SpecialAttackComponent>(), "m_SpecialAnimation", new[] { Blank<AnimationClip>("Fighter_Special") });
                var character = go.AddComponent<Character>();
                SetField(character, "m_Loadouts", new[] { loadout });
                SetField(character, "m_GroundLayer", (LayerMask)GroundMask);
                return go;
            });
        }

        // A summoned creature as its prefab holds it: one object with the body, the sprite and the character.
        public static GameObject NewMinionPrefab(string name)
        {
            return EngineLoop.BuildPrefab(() =>
            {
                var go = new GameObject(name, typeof(Rigidbody2D), typeof(CapsuleCollider2D), typeof(SpriteRenderer), typeof(Animator), typeof(GameObjectEntity), typeof(TeamComponent)) { layer = MonsterLayer };
                var loadout = NewLoadout(name, false);
                go.GetComponent<CapsuleCollider2D>().size = loadout.BodySize;
                go.GetComponent<Animator>().runtimeAnimatorController = loadout.AnimatorOverride.runtimeAnimatorController;
                SetField(go.GetComponent<TeamComponent>(), "m_SerializedData", new Team { Value = TEAM.MONSTER });
                var character = go.AddComponent<Character>();
                SetField(character, "m_Loadouts", new[] { loadout });
                SetField(character, "m_GroundLayer", (LayerMask)GroundMask);
                return go;
            });
        }
    }
}
