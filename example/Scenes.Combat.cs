using ElroMex.Components;
using UnityEngine;
using UnityEngine.UI;

namespace ElroMex.Example
{
    public static partial class Scenes
    {
        // Hitbox ids of the boxes every fighter prefab holds under its sprite object (HitboxManager.Hitboxes order).
        public const int BodyBox = 0, GuardBox = 1, AttackBox = 2;

        // Every fighter prefab: the HitboxManager beside the character script, and the boxes its animation frames feed:
        // the body (TRIGGER), the guard and the attack box. All start disabled until fed.
        static void NewHitboxes(Character character)
        {
            character.gameObject.AddComponent<HitboxManager>();
            foreach (var name in new[] { "Hitbox_Body", "Hitbox_Guard", "Hitbox_Attack" })
                new GameObject(name, typeof(BoxCollider2D), typeof(HitboxFeeder)).transform.SetParent(character.transform, false);
        }

        // The level's combat pieces: the hit effects and the guard's bow.
        static void BuildCombat(Enemy guard)
        {
            // Project physics settings: hitboxes and projectiles (a team's layer + 10) and spent ones (13) pass through the
            // characters' bodies (8, 9, 10, 12 and 17 passing through platforms); a team's own hitboxes do not meet
            // (HitboxFeeder tests allies by hand).
            foreach (var hitbox in new[] { 13, 18, 19, 20, 22 })
                foreach (var body in new[] { 8, 9, 10, 12, 17 })
                    Physics2D.IgnoreLayerCollision(hitbox, body);
            foreach (var team in new[] { 18, 19, 20 })
                Physics2D.IgnoreLayerCollision(team, team);

            // EffectSpawner ids 0-15 (1 knight/breakable, 2 projectile hit, 5 guard, 6 lethal; 10/14/15 the suspicion
            // markers over a guard: player, ally, other); blank art.
            var effects = new GameObject[16];
            for (int i = 0; i < effects.Length; i++)
            {
                var id = i;
                effects[i] = EngineLoop.BuildPrefab(() =>
                {
                    var effect = new GameObject("Effect" + id, typeof(SpriteRenderer));
                    var type = id == 10 ? SUSPICIONTYPE.PLAYER : id == 14 ? SUSPICIONTYPE.ALLY : id == 15 ? SUSPICIONTYPE.OTHER : SUSPICIONTYPE.UNKNOWN;
                    if (type != SUSPICIONTYPE.UNKNOWN)
                    {
                        effect.GetComponent<SpriteRenderer>().sharedMaterial = new Material((Shader)null) { name = "SuspicionFill" };
                        effect.AddComponent<Animator>();
                        var marker = effect.AddComponent<SuspicionOverheadController>();
                        SetField(marker, "m_Type", type);
                        SetField(marker, "m_MinMaxFillValue", new Vector2(0f, 1f));
                    }
                    return effect;
                });
            }
            SetField(new GameObject("EffectSpawner").AddComponent<EffectSpawner>(), "m_Effects", effects);

            // The guard's loadout shoots arrows: a trigger box on a light-falling body, blank art with a texture for the
            // lodge fill; an arrow that falls off the map is removed.
            var arrow = EngineLoop.BuildPrefab(() =>
            {
                var go = new GameObject("Arrow", typeof(SpriteRenderer), typeof(Rigidbody2D), typeof(BoxCollider2D), typeof(DestroyOffMap));
                go.GetComponent<Rigidbody2D>().gravityScale = 0.1f;
                go.GetComponent<SpriteRenderer>().sprite = new Sprite { name = "Arrow", texture = new Texture2D(24, 4), rect = new Rect(0f, 0f, 24f, 4f), pixelsPerUnit = 32f };
                var box = go.GetComponent<BoxCollider2D>();
                box.size = new Vector2(0.75f, 0.125f);
                box.isTrigger = true;
                var projectile = go.AddComponent<Projectile>();
                projectile.m_RigidBody = go.GetComponent<Rigidbody2D>();
                projectile.m_Speed = 1800f;
                projectile.m_Damage = 3f;
                return projectile;
            });
            guard.m_Loadouts[0].Projectiles = new[] { arrow };
        }

        // ---- the skill tree in the skill screen (under the level-up menu) ----
        // Two trees (human, monster) of upgrade nodes with the assets they sell; the screen's own InputHistory hands its
        // input and device events to the tree, as the scene wires them.
        static void BuildSkillTree(Transform canvas)
        {
            canvas.gameObject.AddComponent<CanvasScaler>();
            var panel = NewUI<RectTransform>(canvas, "SkillTree");
            panel.gameObject.AddComponent<CanvasGroup>();

            var preview = NewUI<RectTransform>(panel, "Preview");
            NewUI<RectTransform>(preview, "Model").gameObject.AddComponent<Animator>().runtimeAnimatorController = Controller();

            var human = NewUI<RectTransform>(panel, "Human").gameObject;
            // A row of nodes above the "Next Level" button.
            NewUpgrade(human.transform, "Tough Skin", -100f, 0, 3, null, "Passives/Prisoner_Combat_Tough_Skin_I");
            NewUpgrade(human.transform, "Regenerative Armor", 0f, 0, 20, null, "Passives/Prisoner_Agility_RegenerativeArmor");
            NewUpgrade(human.transform, "Vanish", 100f, 0, 4, "Abilities/Prisoner/Prisoner_Vanish", null);
            var monster = NewUpgrade(NewUI<RectTransform>(panel, "Monster"), "Murderous Strength", -100f, 1, 4, null, "Passives/Monster_Combat_Murderous_Strength_II").transform.parent.gameObject;

            var tree = panel.gameObject.AddComponent<SkillTree>();
            SetField(tree, "m_Preview", preview);
            SetField(tree, "m_Trees", new[] { human, monster });
            foreach (var field in new[] { "m_SelectIcon", "m_CameraIcon", "m_InspectIcon", "m_CancelIcon", "m_ToggleViewIcon", "m_ToggleViewIcon2", "m_FocusIcons", "m_BindIcons", "m_DoneIcon",
                                          "m_TreeLabel", "m_Points", "m_Label", "m_Cost", "m_Description", "m_Line1", "m_Line2", "m_Line3", "m_Line4" })
                SetField(tree, field, NewUI<Text>(panel, field.Substring(2)));
            SetField(tree, "m_LeftBindLabels", NewTexts(panel, "LeftBind", 4));
            SetField(tree, "m_RightBindLabels", NewTexts(panel, "RightBind", 4));
            SetField(tree, "m_Symbol", NewUI<Image>(panel, "Symbol"));

            var input = new GameObject("SkillInput").AddComponent<InputHistory>();
            var events = new InputHistory.InputEvent();
            events.AddListener(tree.OnInputChange);
            var devices = new InputHistory.DeviceEvent();
            devices.AddListener(tree.OnDeviceChange);
            SetField(input, "m_InputEvents", events);
            SetField(input, "m_OnChange", new InputHistory.InputEvent());
            SetField(input, "m_OnDeviceChange", devices);
        }

        static UpgradeSelectionButton NewUpgrade(Transform tree, string name, float x, int loadout, int cost, string ability, string passive)
        {
            var node = NewUI<AdvancedButton>(tree, name);
            node.transform.localPosition = new Vector3(x, 100f, 0f);
            var upgrade = node.gameObject.AddComponent<UpgradeSelectionButton>();
            if (ability != null) SetField(upgrade, "m_Ability", Resources.Load<AbilityData>(ability));
            if (passive != null) SetField(upgrade, "m_Passive", Resources.Load<PassiveData>(passive));
            SetField(upgrade, "m_Loadout", loadout);
            SetField(upgrade, "m_Cost", cost);
            SetField(upgrade, "m_Graphic", node.gameObject.AddComponent<Image>());
            SetField(upgrade, "m_Highlight", NewUI<Image>(node.transform, "Highlight"));
            var purchased = NewUI<Text>(node.transform, "Purchased").gameObject;
            SetField(upgrade, "m_Toggles", new[] { purchased });
            return upgrade;
        }

        static Text[] NewTexts(Transform parent, string name, int count)
        {
            var texts = new Text[count];
            for (int i = 0; i < count; i++) texts[i] = NewUI<Text>(parent, name + i);
            return texts;
        }
    }
}
