using System;
using System.Collections.Generic;
using System.Reflection;
using ElroMex.Localization;
using PlayfulSystems.ProgressBar;
using Unity.Mathematics;
using Unity.Rendering;
using Unity.Transforms;
using UnityEngine;
using UnityEngine.UI;

namespace ElroMex
{
    // The assets the game loads by path through Resources.Load, built in their plainest working
    // form (only the components and fields the code looks up; art is blank) and registered under
    // the paths the code asks for.
    static class GameResources
    {
        const string TIPS =
            "An unalerted enemy falls to a single strike from behind.\n" +
            "Guarding absorbs blows, but it drains your guard meter.\n" +
            "Out of sight is out of mind: break line of sight to lose pursuers.\n";

        static bool m_Registered;

        // Runs with the other AfterAssembliesLoaded hooks, before ProgressionSelections.LoadDicts
        // loads the abilities (the hooks of one load point run in the order of their type names).
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterAssembliesLoaded)]
        static void Register()
        {
            if (m_Registered) return;
            m_Registered = true;

            Resources.Register("Sprite_Pixel_Snap_Normal", NewMaterial("Sprite_Pixel_Snap_Normal"));
            Resources.Register("HaloLightConfig", NewHaloLightConfig("HaloLightConfig"));
            Resources.Register("ReticleConfig", NewHaloLightConfig("ReticleConfig"));
            Resources.Register("tips", new TextAsset(TIPS) { name = "tips" });

            // Key, English, Chinese: the keys the scenes (TranslateText) and the registered
            // abilities and passives (GetName, GetDescription) look up.
            Resources.Register("Localization/Translations", NewTranslationTable("Translations",
                "menu_quit", "Quit", "退出"));
            Resources.Register("Localization/Abilities", NewTranslationTable("Abilities",
                "Prisoner_Impale_name", "Impale", "穿刺",
                "Prisoner_Impale_desc", "Run an enemy through with a single thrust.", "一击刺穿敌人。",
                "Prisoner_Assimilate_name", "Assimilate", "同化",
                "Prisoner_Assimilate_desc", "Consume a body lying nearby.", "吞噬附近的一具尸体。",
                "Prisoner_Disguise_name", "Disguise", "伪装",
                "Prisoner_Disguise_desc", "Take on a guard's likeness and walk among the guards unnoticed.", "化作守卫的模样，混在守卫之中而不被察觉。",
                "Monster_Shove_name", "Shove", "推撞",
                "Monster_Shove_desc", "Shove enemies away with brute force.", "用蛮力把敌人推开。",
                "Prisoner_Vanish_name", "Vanish", "消失",
                "Prisoner_Vanish_desc", "Turn invisible for a few seconds.", "隐身数秒。"));
            Resources.Register("Localization/Passives", NewTranslationTable("Passives",
                "Prisoner_Combat_Tough_Skin_I_name", "Tough Skin", "坚韧皮肤",
                "Prisoner_Combat_Tough_Skin_I_desc", "Raises your maximum armor.", "提高护甲上限。",
                "Prisoner_Agility_RegenerativeArmor_name", "Regenerative Armor", "再生护甲",
                "Prisoner_Agility_RegenerativeArmor_desc", "Armor comes back after a few seconds without taking damage.", "一段时间未受伤害后，护甲会逐渐恢复。",
                "Monster_Combat_Unholy_Pact_III_name", "Unholy Pact", "邪恶契约",
                "Monster_Combat_Unholy_Pact_III_desc", "In monster form energy regenerates twice as fast, but you resist less damage.", "怪物形态下能量恢复速度翻倍，但伤害抗性降低。",
                "Monster_Combat_Murderous_Strength_II_name", "Murderous Strength", "杀戮之力",
                "Monster_Combat_Murderous_Strength_II_desc", "In monster form your attacks knock enemies farther back.", "怪物形态下，你的攻击能把敌人击退得更远。"));

            // The starting abilities (ProgressionSelections.Clear); LoadAll("Abilities") finds them too.
            RegisterAbility("Abilities/Prisoner", "Prisoner_Impale", "Impale");
            RegisterAbility("Abilities/Prisoner", "Prisoner_Assimilate", "Assimilate");
            RegisterAbility("Abilities/Prisoner", "Prisoner_Disguise", "Disguise");
            RegisterAbility("Abilities/Monster", "Monster_Shove", "Shove");
            // Sold in the skill tree.
            RegisterAbility("Abilities/Prisoner", "Prisoner_Vanish", "Vanish");

            // Passives sold in the skill tree; each asset name is a class in ElroMex.Passives (ApplyPassives).
            RegisterPassive("Prisoner_Combat_Tough_Skin_I", "Tough Skin", 2f);
            RegisterPassive("Prisoner_Agility_RegenerativeArmor", "Regenerative Armor", 5f, 1f);
            RegisterPassive("Monster_Combat_Unholy_Pact_III", "Unholy Pact", 2f, 0.25f);
            RegisterPassive("Monster_Combat_Murderous_Strength_II", "Murderous Strength", 1.5f);

            Resources.Register("UI/Lifebar", EngineLoop.BuildPrefab(NewLifebar).gameObject);
        }

        static Material NewMaterial(string name)
        {
            var material = new Material((Shader)null) { name = name };
            material.SetColor("_Color", Color.white);
            return material;
        }

        static Sprite NewSprite(string name)
        {
            return new Sprite { name = name };
        }

        static Sprite[] NewSprites(string name, int count)
        {
            var sprites = new Sprite[count];
            for (int i = 0; i < count; i++)
            {
                sprites[i] = NewSprite(name + "_" + i);
            }
            return sprites;
        }

        // The halo and reticle drawing settings: a mesh, its material and scale, and the material
        // of animated reticles.
        static HaloLightConfig NewHaloLightConfig(string name)
        {
            var config = ScriptableObject.CreateInstance<HaloLightConfig>();
            config.name = name;
            SetField(config, "m_Mesh", new RenderMesh
            {
                mesh = new Mesh { name = name + "_Mesh" },
                material = NewMaterial(name + "_Material"),
            });
            SetField(config, "m_Scale", new NonUniformScale { Value = new float3(1f, 1f, 1f) });
            SetField(config, "m_AltMaterial", NewMaterial(name + "_AltMaterial"));
            return config;
        }

        // A table with an English and a Chinese entry for each key (the Chinese variants share
        // one column). The entries are in place before Awake builds the lookup, as when the asset loads.
        static TranslationTableData NewTranslationTable(string name, params string[] entries)
        {
            TranslationTableData table = null;
            EngineLoop.Build(() =>
            {
                table = ScriptableObject.CreateInstance<TranslationTableData>();
                table.name = name;
                var translations = new List<TranslationTableData.SerializedTranslation>();
                for (int i = 0; i < entries.Length; i += 3)
                {
                    translations.Add(new TranslationTableData.SerializedTranslation(entries[i], SystemLanguage.English, entries[i + 1]));
                    translations.Add(new TranslationTableData.SerializedTranslation(entries[i], SystemLanguage.Chinese, entries[i + 2]));
                }
                SetField(table, "m_Translations", translations);
            });
            return table;
        }

        static void RegisterAbility(string folder, string name, string displayName)
        {
            var ability = ScriptableObject.CreateInstance<AbilityData>();
            ability.name = name;
            ability.DisplayName = displayName;
            ability.Animation = new AnimationClip { name = name };
            // Awake ran at creation, before DisplayName was set; it derives the ability's id from it.
            ability.Awake();
            Resources.Register(folder + "/" + name, ability);
        }

        static void RegisterPassive(string name, string displayName, params float[] parameters)
        {
            var passive = ScriptableObject.CreateInstance<PassiveData>();
            passive.name = name;
            passive.DisplayName = displayName;
            passive.FloatParameters = parameters;
            passive.ObjectParameters = new UnityEngine.Object[0];
            Resources.Register("Passives/" + name, passive);
        }

        // The player's HUD. Lifebar.Awake needs the red_splash child, a CanvasGroup, an Animator,
        // the ability petal, the guard colour and a portrait; the rest is what the HUD writes to.
        static Lifebar NewLifebar()
        {
            var root = new GameObject("Lifebar", typeof(RectTransform), typeof(Animator));
            var lifebar = root.AddComponent<Lifebar>();
            NewUI<Image>(root.transform, "red_splash");
            // The HUD part, which Die fades out through its CanvasGroup; the death screen and the
            // black fade sit beside it.
            var t = NewUI<CanvasGroup>(root.transform, "Group").transform;

            var petal = NewUI<AbilityPetal>(t, "AbilityPetal");
            var labels = new Text[4];
            for (int i = 0; i < labels.Length; i++)
            {
                labels[i] = NewUI<Text>(petal.transform, "Label" + i);
            }
            SetField(petal, "m_Labels", labels);

            // Energy segments are cloned from the inactive template under the meter.
            var energy = NewUI<RectTransform>(t, "EnergyMeter");
            var segment = NewUI<Image>(energy, "Segment");
            segment.gameObject.SetActive(false);
            SetField(lifebar, "m_EnergyMeter", new Lifebar.MeterSegment
            {
                Parent = energy,
                Template = segment.rectTransform,
                PartialColor = new Color(0.5f, 0.5f, 0.5f, 1f),
                FilledColor = Color.white,
            });

            lifebar.LifeMeter = NewUI<ProgressBarPro>(t, "LifeMeter");
            lifebar.ArmorMeter = NewUI<ProgressBarPro>(t, "ArmorMeter");
            lifebar.VolatileArmorMeter = NewUI<ProgressBarPro>(t, "VolatileArmorMeter");
            lifebar.MaxArmorMeter = NewUI<ProgressBarPro>(t, "MaxArmorMeter");
            lifebar.StaminaAnchors = NewUI<ViewSizeAnchors>(t, "StaminaAnchors");
            lifebar.GuardMeter = NewUI<ProgressBarPro>(t, "GuardMeter");
            lifebar.GuardColor = lifebar.GuardMeter.gameObject.AddComponent<ViewColor>();
            lifebar.m_GuardFadedColor = new Color(0.5f, 0.5f, 0.5f, 1f);

            lifebar.HUD = NewUI<Image>(t, "HUD");
            lifebar.XpBar = NewUI<Image>(t, "XpBar");
            lifebar.XpBar.fillAmount = 0f;
            lifebar.XpBar_Pulse = NewUI<Image>(t, "XpBar_Pulse");
            lifebar.Prisoner = NewUI<Image>(t, "Prisoner");
            lifebar.Prisoner_Progress = NewUI<Image>(t, "Prisoner_Progress");
            lifebar.Prisoner_Progress.fillAmount = 0f;
            lifebar.Monster_Pulse = NewUI<Image>(t, "Monster_Pulse");
            lifebar.KeyProgress = NewUI<Image>(t, "KeyProgress");
            lifebar.KeyCountSprites = NewSprites("Keys", 4);
            lifebar.SuspicionProgress = NewUI<Image>(t, "SuspicionProgress");
            lifebar.LOS_Indicator = NewUI<Image>(t, "LOS_Indicator");
            lifebar.LOS_SpriteStates = NewSprites("LineOfSight", 2);
            lifebar.Ability_Rose_Graphic = NewUI<Image>(t, "Ability_Rose");
            // Index 0 gamepad, 1 keyboard and mouse.
            lifebar.Ability_Rose_Sprites = NewSprites("AbilityRose", 2);
            lifebar.TimeLabel = NewUI<Text>(t, "TimeLabel");

            // One portrait that matches every loadout, with a sprite per VISIBILITY (NONE to FAR).
            lifebar.Portrait = NewUI<Image>(t, "Portrait");
            lifebar.Portraits = new[] { new Lifebar.PortraitData { Name = "", Visibility = NewSprites("Portrait", 4) } };

            lifebar.Death = NewUI<RectTransform>(root.transform, "Death").gameObject;
            // The death screen: a random tip and the way back to the title (BlackOut).
            NewUI<Text>(lifebar.Death.transform, "Tip").gameObject.AddComponent<DeathTip>();
            var returnButton = NewUI<Button>(lifebar.Death.transform, "Return");
            returnButton.onClick.AddListener(lifebar.BlackOut);
            SetField(lifebar.Death.AddComponent<DefaultMenuOption>(), "m_DefaultOption", returnButton);
            lifebar.Death.SetActive(false);
            lifebar.BlackFade = NewUI<Image>(root.transform, "BlackFade");
            lifebar.BlackFade.gameObject.SetActive(false);

            var prompt = NewUI<RectTransform>(t, "InteractablePrompt");
            lifebar.InteractablePrompt = prompt.gameObject;
            lifebar.InteractableLabel = NewUI<Text>(prompt, "Label");
            lifebar.InteractableIcon = NewUI<Image>(prompt, "Icon");
            lifebar.InteractableDefaultSprite = NewSprite("Interact");
            lifebar.InteractableDeviceSprites = NewSprites("Interact", 2);
            prompt.gameObject.SetActive(false);

            // Slots 0-3 show the stock moves, 4-11 the abilities on the shift buttons.
            lifebar.StockControls = NewControls(t, "Stock", INPUTFLAG.BASICATTACK, INPUTFLAG.HEAVYATTACK, INPUTFLAG.JUMP, INPUTFLAG.DODGE);
            lifebar.SpecialControls = NewControls(t, "Special",
                INPUTFLAG.ABILITY1, INPUTFLAG.ABILITY2, INPUTFLAG.ABILITY3, INPUTFLAG.ABILITY4,
                INPUTFLAG.ABILITY5, INPUTFLAG.ABILITY6, INPUTFLAG.ABILITY7, INPUTFLAG.ABILITY8);

            return lifebar;
        }

        static ControlHUD[] NewControls(Transform parent, string name, params INPUTFLAG[] controls)
        {
            var result = new ControlHUD[controls.Length];
            for (int i = 0; i < controls.Length; i++)
            {
                var control = NewUI<ControlHUD>(parent, name + i);
                SetField(control, "m_Control", controls[i]);
                SetField(control, "m_Label", NewUI<Text>(control.transform, "Label"));
                SetField(control, "m_Icon", NewUI<Text>(control.transform, "Icon"));
                result[i] = control;
            }
            return result;
        }

        // A UI child: a RectTransform object under the parent, with the component T.
        static T NewUI<T>(Transform parent, string name) where T : Component
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return go.GetComponent<T>() ?? go.AddComponent<T>();
        }

        // Fills a serialized field the way loading the asset would.
        static void SetField(object target, string field, object value)
        {
            var info = target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (info == null) throw new MissingFieldException(target.GetType().Name, field);
            info.SetValue(target, value);
        }
    }
}
