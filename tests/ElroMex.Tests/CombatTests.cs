using System.Linq;
using ElroMex;
using ElroMex.Components;
using ElroMex.Example;
using FMODUnity;
using Unity.Entities;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;
using static HitboxManager;

namespace ElroMex.Tests
{
    // Combat, death, HUD and progression (J13-J18, J20). The stand-in Animator fires no animation
    // events, so the tests feed the hitboxes (HitboxFeeder.Feed) and call the EVENT_* methods as the clips would.
    public class CombatTests : System.IDisposable
    {
        // The progression is static, as in the game: what a test bought or bound does not outlive it.
        public void Dispose() => ProgressionSelections.Clear();

        static readonly int PlaybackSpeed = Animator.StringToHash("playbackspeed");
        static int s_Animation = 100;

        static PlayerController Player => PlayerController.Instance;
        static Enemy Guard => Object.FindObjectsOfType<Enemy>().First(e => e.transform.parent.name == "Guard");
        static HitboxFeeder Box(Character c, int index) => c.GetComponent<HitboxManager>().Hitboxes[index];

        // The level as a new game starts it (the main menu resets the progression to the starting kit).
        static void BootLevel()
        {
            ProgressionSelections.Clear();
            Harness.Boot(Scenes.GameScene);
            Harness.Frames(5);
        }

        // What the clips' frame data feed: the target's body (or guard) box, and the attacker's attack box over it.
        static void Strike(Character attacker, Character target, InternalFrameData data, int targetBox = Scenes.BodyBox)
        {
            var type = targetBox == Scenes.GuardBox ? HitboxType.GUARD : HitboxType.TRIGGER;
            var receiver = Box(target, targetBox);
            receiver.Feed(new Vector2(1f, 2.5f), new Vector2(0f, 1.25f), targetBox, ++s_Animation, type, default);
            var attack = Box(attacker, Scenes.AttackBox);
            Vector2 offset = attack.transform.InverseTransformPoint(receiver.transform.TransformPoint(new Vector3(0f, 1.25f, 0f)));
            attack.Feed(new Vector2(1.5f, 1.5f), offset, Scenes.AttackBox, ++s_Animation, HitboxType.HURT, data);
        }

        static InternalFrameData Blow(float damage, float strength, AttackFlag flags = AttackFlag.NONE) => new InternalFrameData
        {
            damage = damage,
            strength = strength,
            apgain = 0.25f,
            hitfxuid = 3,
            force = new Vector2(300f, 300f),
            direction = new Vector2Pair { x = new Vector2(1f, 0.5f), y = new Vector2(1f, 0.5f) },
            attackflags = flags,
        };

        // Long waits run at 10 frames a second (the fixed steps stay the same).
        static void Seconds(float seconds)
        {
            EngineLoop.FrameDeltaTime = 0.1f;
            try { Harness.Frames((int)(seconds * 10f)); }
            finally { EngineLoop.FrameDeltaTime = 1f / 60f; }
        }

        // Active and not under a CanvasGroup faded out.
        static bool Shown(GameObject go)
        {
            var group = go.GetComponentInParent<CanvasGroup>();
            return go.activeInHierarchy && (group == null || group.alpha > 0f);
        }

        static string[] Labels(Lifebar lifebar) => Harness.Field<Text[]>(lifebar.GetComponentInChildren<AbilityPetal>(), "m_Labels").Select(t => t.text).ToArray();

        static bool EffectShown(int id) => Object.FindObjectsOfType<SpriteRenderer>().Any(r => r.name == "Effect" + id + "(Clone)");

        [Fact]
        public void J13_AStrikeLandsThroughTheHitboxesAndFreezesTheTarget()
        {
            BootLevel();
            var guard = Guard;
            float health = guard.Health, stamina = Player.Stamina;

            Strike(Player, guard, Blow(5f, 5f, AttackFlag.PARALYZE));
            float struck = Time.time;
            Harness.Frames(3);

            Assert.True(guard.Health < health, "the guard took the blow");
            Assert.True(guard.KnockedBack);
            Assert.Equal(0f, guard.Animator.GetFloat(PlaybackSpeed));
            Assert.True(EffectShown(3), "the hitbox's effect was queued and spawned");
            Assert.True(Player.Stamina > stamina, "the attacker gained the blow's energy");
            Harness.Frames(12);
            Assert.Equal(1f, guard.Animator.GetFloat(PlaybackSpeed));
            Assert.True(guard.RigidBody.velocity.y > 0.5f, "thrown up by the blow's force once the freeze ends");
            // The paralysis: as its stagger clip (1 s) ends, the target's animation stands still for 3 s.
            Assert.True(Harness.Until(60, () => guard.Animator.speed == 0f));
            Assert.InRange(Time.time - struck, 0.9f, 1.05f);
            float frozen = Time.time;
            Assert.True(Harness.Until(240, () => guard.Animator.speed == 1f));
            Assert.InRange(Time.time - frozen, 2.95f, 3.05f);
        }

        [Fact]
        public void J13_AHitWithoutAnAttackerStillLands()
        {
            BootLevel();
            var guard = Guard;
            float health = guard.Health;
            guard.OnHitReceived(5f, 0f, Vector2.zero);       // as an ownerless projectile passes it on
            Harness.Frames(3);
            Assert.True(guard.Health < health);
        }

        // The knock-back bounce: the body's collision reaches the character on its child, so a knocked-back guard
        // spiked into the ground at 20 or more rebounds.
        [Fact]
        public void J06_AKnockedBackGuardSpikedIntoTheGroundBounces()
        {
            BootLevel();
            var guard = Guard;
            Player.Transform.position = guard.Transform.position - new Vector3(1f, 0f, 0f);
            Harness.Frames(2);
            var up = Blow(1f, 5f);
            up.force = new Vector2(1200f, 1200f);
            up.direction = new Vector2Pair { x = Vector2.up, y = Vector2.up };
            Strike(Player, guard, up);
            Assert.True(Harness.Until(30, () => guard.Transform.position.y > 1.5f));
            guard.Animator.Play(Character.State.KnockbackLoop);   // where the knockback trigger leads
            var down = up;
            down.direction = new Vector2Pair { x = Vector2.down, y = Vector2.down };
            Strike(Player, guard, down);
            Assert.True(Harness.Until(30, () => guard.CurrentAnimatorStateID() == Character.State.KnockbackBounce));
            Assert.True(guard.RigidBody.velocity.y > 20f, "thrown back up");
        }

        // The guard path: a blow on the guard box is blocked (no damage, the guard meter drops, guardhit), while a
        // guard-breaking blow gets through at half damage.
        [Fact]
        public void J13_AGuardAbsorbsABlowButAGuardBreakGetsThrough()
        {
            BootLevel();
            Seconds(5.2f);   // a guard in the first 5 s of the clock costs nothing (onguard's cost resets after 5 s)
            var guard = Guard;
            float health = guard.Health, meter = guard.GuardMeter;

            Strike(Player, guard, Blow(4f, 2f), Scenes.GuardBox);
            Harness.Frames(3);
            Assert.Equal(health, guard.Health);
            Assert.True(guard.GuardMeter < meter, "blocking costs guard meter");
            Assert.True(guard.Animator.GetBool(Character.Property.Event.GuardHit));
            Assert.True(EffectShown(5), "the guard effect");

            Strike(Player, guard, Blow(4f, 2f, AttackFlag.GUARD_BREAK), Scenes.GuardBox);
            Harness.Frames(3);
            Assert.InRange(health - guard.Health, 0.1f, 2f);
        }

        // A critical on an unalerted target kills outright and silences it; on an alerted one it only doubles.
        [Fact]
        public void J13_ACriticalKillsAnUnalertedTargetAndDoublesOnAnAlertedOne()
        {
            BootLevel();
            var guard = Guard;
            var sentry = Object.FindObjectsOfType<Enemy>().First(e => e != guard);
            sentry.AddEntityData(new Alerted { Duration = 30f });
            float sentryHealth = sentry.Health;

            Strike(Player, guard, Blow(2f, 0.5f, AttackFlag.CRITICAL_HIT));
            Harness.Frames(3);
            Strike(Player, sentry, Blow(2f, 0.5f, AttackFlag.CRITICAL_HIT));
            Harness.Frames(3);

            Assert.True(guard.Health <= 0f);
            Assert.True(guard.HasEntityData<Silent>());
            Assert.True(guard.HasEntityData<Dead>());
            Assert.True(EffectShown(6), "the lethal effect");
            Assert.InRange(sentryHealth - sentry.Health, 3f, 4f);
            Assert.False(sentry.HasEntityData<Dead>());
        }

        // EVENT_PROJECTILE_1's parameters: the origin in pixels packed x low, y high, and the angle; aimed left or right,
        // from a unit beside the shooter on that side.
        static AnimationEvent Shot(Character shooter, bool leftwards)
        {
            int facing = shooter.Facing.Value;
            int x = leftwards ? -32 * facing : 32 * facing;
            return new AnimationEvent { intParameter = (48 << 16) | (x & 0xFFFF), floatParameter = leftwards == (facing < 0) ? 0f : 180f };
        }

        [Fact]
        public void J14_AnArrowFliesOnItsTeamsLayerHitsTheTargetAndIsDisarmed()
        {
            BootLevel();
            var player = Player;
            Box(player, Scenes.BodyBox).Feed(new Vector2(1f, 2.5f), new Vector2(0f, 1.25f), Scenes.BodyBox, ++s_Animation, HitboxType.TRIGGER, default);
            float health = player.Health;

            Guard.EVENT_PROJECTILE_1(Shot(Guard, true));
            var arrow = Object.FindObjectOfType<Projectile>();
            Assert.Equal(9 + 10, arrow.gameObject.layer);   // the hunters' layer + 10
            for (int i = 0; i < 90 && player.Health == health; i++) Harness.Frames(1);

            Assert.True(player.Health < health, "the arrow hit the player");
            Assert.Equal(13, arrow.gameObject.layer);
            Assert.Equal(0f, arrow.m_Damage);
            Assert.True(EffectShown(2), "the projectile's hit effect");

            // Shot the other way, an arrow flies into the shut door (x 14.75), turns solid there and lodges in it.
            Guard.EVENT_PROJECTILE_1(Shot(Guard, false));
            var lodged = Object.FindObjectsOfType<Projectile>().Single(p => p != arrow);
            Assert.True(Harness.Until(90, () => lodged.gameObject.layer == 14));
            Assert.False(lodged.m_RigidBody.simulated);
            Assert.InRange(lodged.transform.position.x, 13.5f, 15.25f);
        }

        // An arrow that meets its owner's target before it arms gets no second trigger: once armed, the overlap
        // check against the target, on another team, lands the hit.
        [Fact]
        public void J14_AnArrowThatArmsInsideItsOwnersTargetHitsIt()
        {
            BootLevel();
            var player = Player;
            var body = Box(player, Scenes.BodyBox);
            body.Feed(new Vector2(1f, 2.5f), new Vector2(0f, 1.25f), Scenes.BodyBox, ++s_Animation, HitboxType.TRIGGER, default);
            float health = player.Health;
            Guard.UpdateEntityData(new TargetData { Value = player.Entity });

            Guard.EVENT_PROJECTILE_1(Shot(Guard, true));
            var arrow = Object.FindObjectOfType<Projectile>();
            arrow.m_TimeToArm = 0.1f;
            arrow.m_RigidBody.isKinematic = true;
            arrow.transform.position = body.Collider.bounds.center;
            Harness.Frames(20);
            Assert.True(player.Health < health, "the armed arrow hit the player");
        }

        // Spent arrows stay; 30 s after landing, an arrow out of view is removed while 100 or more are about.
        [Fact]
        public void J14_SpentArrowsOutOfViewAreCleanedUpPastAHundred()
        {
            BootLevel();
            for (int i = 0; i < 100; i++)
            {
                Guard.EVENT_PROJECTILE_1(Shot(Guard, false));
                Harness.Frames(1);
            }
            Harness.Frames(30);
            Assert.Equal(100, Object.FindObjectsOfType<Projectile>().Count(p => p.m_Damage == 0f));
            Seconds(31f);
            // The oldest (those whose 30 s ended in that frame) went; the rest wait while fewer than 100 are about.
            Assert.InRange(Object.FindObjectsOfType<Projectile>().Length, 90, 99);
        }

        [Fact]
        public void J15_ThePlayersDeathShowsATipFadesToBlackAndReturnsToTheTitle()
        {
            BootLevel();
            var player = Player;
            var lifebar = player.Lifebar;
            Strike(Guard, player, Blow(100f, 5f));
            Harness.Frames(3);
            Assert.True(player.HasEntityData<Dead>());

            Seconds(2.5f);   // on the ground, the bleed, then the death screen after half a second
            Assert.Equal(1f, MusicManager.Parameters.PlayerDead);
            Assert.True(Shown(lifebar.Death), "the death screen shows");
            Assert.False(Shown(lifebar.LifeMeter.gameObject), "the HUD faded out");
            var tip = lifebar.Death.GetComponentInChildren<Text>().text;
            Assert.Contains(tip, ((TextAsset)Resources.Load("tips")).text.Split('\n'));
            Seconds(6.5f);
            Assert.Equal(1f, lifebar.BlackFade.color.a);
            Assert.True(Shown(lifebar.BlackFade.gameObject));
            Assert.True(System.IO.File.Exists(System.IO.Path.Combine(Application.persistentDataPath, "playerprefs.json")), "PlayerPrefs saved");

            // Return is selected: Enter presses it and the fade to the title starts over. Enter's release also opens
            // the pause menu (the dead player's inputs stay live), which holds the fade until Escape closes it.
            Harness.Press(Key.Enter, 1, settle: 1);
            Assert.True(lifebar.BlackFade.color.a < 0.01f);
            Harness.Press(Key.Escape, 1, settle: 1);
            Seconds(13.5f);
            Assert.Equal(Scenes.MainMenuScene, SceneManager.GetActiveScene().buildIndex);
        }

        // Falling off the map: a character below y -15 dies, an object below y -50 is removed.
        [Fact]
        public void J15_WhatFallsOffTheMapDiesOrIsRemoved()
        {
            BootLevel();
            Guard.EVENT_PROJECTILE_1(Shot(Guard, false));
            var arrow = Object.FindObjectOfType<Projectile>();
            arrow.transform.position = new Vector3(0f, -60f, 0f);
            Player.transform.parent.position = new Vector3(-12f, -20f, 0f);
            Harness.Frames(12);
            Assert.True(arrow == null, "the arrow was destroyed");
            Assert.True(Player.HasEntityData<Dead>());
        }

        [Fact]
        public void J16_TheHudFollowsThePlayer()
        {
            BootLevel();
            var player = Player;
            var lifebar = Lifebar.Instance;
            Harness.Frames(15);   // the petal checks one slot a frame
            Assert.Contains("Basic Attack", Labels(lifebar)[0]);
            Assert.Contains("Impale", Labels(lifebar)[0]);
            var special = lifebar.SpecialControls[0];
            Assert.Contains("Impale", Harness.Field<Text>(special, "m_Label").text);
            Assert.NotEqual("", Harness.Field<Text>(special, "m_Icon").text);
            Assert.Same(lifebar.Portraits[0].Visibility[(int)player.GetEntityData<Visibility>().Value], lifebar.Portrait.sprite);
            Assert.Equal(0f, lifebar.XpBar.fillAmount);   // XP 0 of 100

            Strike(Guard, player, Blow(4f, 0.5f));
            Harness.Frames(30);
            Assert.True(lifebar.LifeMeter.Value < 1f, "the life meter dropped");
            Assert.True(lifebar.XpBar.fillAmount > 0f, "hits taken fill the morph bar");
        }

        // Walking up to the guards: a guard's suspicion of the player shows as a marker over it, filled as far as the suspicion.
        [Fact]
        public void J16_AGuardsOverheadMarkerFillsWithItsSuspicion()
        {
            BootLevel();
            Keyboard.current.Press(Key.D);
            SuspicionOverheadController marker = null;
            for (int i = 0; i < 300 && marker == null; i++)
            {
                Harness.Frames(1);
                marker = Object.FindObjectOfType<SuspicionOverheadController>();
            }
            Assert.NotNull(marker);
            var guard = Object.FindObjectsOfType<Enemy>().Single(e => e.Transform == marker.transform.parent);
            Harness.Frames(20);
            Keyboard.current.Release(Key.D);

            float fill = marker.GetComponent<Renderer>().material.GetFloat(Shader.PropertyToID("_FillAmount"));
            var suspicion = World.DefaultGameObjectInjectionWorld.EntityManager.GetBuffer<Suspicion>(guard.Entity);
            float most = 0f;
            for (int i = 0; i < suspicion.Length; i++)
                if (suspicion[i].Type == SUSPICIONTYPE.PLAYER) most = Mathf.Max(most, suspicion[i].Value);
            Assert.True(fill > 0.05f);
            Assert.InRange(fill, most - 0.05f, most + 0.05f);
        }

        // The skill screen's nodes, by name. Selecting a node inspects it; a click on the inspected node buys it.
        static UpgradeSelectionButton Node(string name) =>
            Object.FindObjectsOfType<UpgradeSelectionButton>().First(n => n.name == name);

        static void Click(UpgradeSelectionButton node)
        {
            EventSystem.current.SetSelectedGameObject(node.gameObject);
            node.GetComponent<AdvancedButton>().onClick.Invoke();
            Harness.Frames(1);
        }

        static string SaveFile => System.IO.Path.Combine(Application.persistentDataPath, "save.dat");

        [Fact]
        public void J17_TheSkillTreeSellsAndBindsUpgradesWhileTimeStandsStill()
        {
            ProgressionSelections.Clear();
            Harness.Boot(Scenes.SkillScreenScene);
            Harness.Frames(3);
            Assert.Equal(0f, Time.timeScale);
            Assert.Equal(12, ProgressionSelections.Points);
            var vanish = Node("Vanish").Ability;

            Click(Node("Tough Skin"));
            Click(Node("Vanish"));
            Assert.Equal(12 - 3 - 4, ProgressionSelections.Points);
            Assert.Contains(Node("Tough Skin").Passive, ProgressionSelections.Passives);
            Assert.Contains(vanish, ProgressionSelections.PurchasedAbilities);
            Assert.Equal("5", GameObject.Find("LevelUpCanvas/SkillTree/Points").GetComponent<Text>().text);
            Assert.Contains(RuntimeManager.PlayedOneShots, shot => shot.Path == "event:/UI/UI_Purchase");

            // "1" (ability 1: the left shift set) starts binding the left slots, "1" again binds slot 0; Impale moves out.
            var impale = ProgressionSelections.Abilities[0][0];
            Harness.Press(Key.Digit1, 2, settle: 2);
            Harness.Press(Key.Digit1, 2, settle: 2);
            Assert.Same(vanish, ProgressionSelections.Abilities[0][0]);
            Assert.Same(impale, ProgressionSelections.Abilities[0][2]);
            Assert.Equal("Vanish", GameObject.Find("LevelUpCanvas/SkillTree/LeftBind0").GetComponent<Text>().text);

            Harness.Press(Key.Escape, 2, settle: 2);   // done: on to the next level; the tree saves as it closes
            Harness.Frames(120);
            Assert.Equal(1f, Time.timeScale);
            Assert.Contains("\"SkillPoints\":5", System.IO.File.ReadAllText(SaveFile));
        }

        // An upgrade that costs more than the points left is refused with the invalid-purchase sound.
        [Fact]
        public void J17_AnUnaffordableUpgradeIsRefused()
        {
            ProgressionSelections.Clear();
            Harness.Boot(Scenes.SkillScreenScene);
            Harness.Frames(3);
            var armor = Node("Regenerative Armor");

            Click(armor);

            Assert.Equal(12, ProgressionSelections.Points);
            Assert.DoesNotContain(armor.Passive, ProgressionSelections.Passives);
            Assert.Contains(RuntimeManager.PlayedOneShots, shot => shot.Path == "event:/UI/UI_InvalidPurchase");
        }

        [Fact]
        public void J18_TheLevelsEndLeadsThroughTheSkillScreenToTheNextLevel()
        {
            BootLevel();
            var oldPlayer = Player;
            var oldEntity = oldPlayer.Entity;
            var exit = Object.FindObjectsOfType<CutsceneTriggers>().First(t => t.name == "Exit Cutscene");
            Harness.Field<CutsceneTriggers.EnterZoneEvent>(exit, "m_OnPlayerEnterZone").Event.Invoke();   // the player walks into the way out
            Assert.Equal(1f, MusicManager.Parameters.LevelComplete);
            Assert.True(oldPlayer.AnalyticsStatsSubmitted);   // the player's completion ran

            Harness.Frames(6 * 60 + 10);   // held for six (unscaled) seconds, then the skill screen comes up over the level
            Assert.NotNull(Object.FindObjectOfType<LevelUpMenu>());
            Assert.Equal(12, ProgressionSelections.Points);
            Assert.Equal(2f, MusicManager.Parameters.InMenu);

            Harness.Press(Key.Escape, 2, settle: 2);
            Harness.Frames(120);
            Assert.Equal(9, ProgressionSelections.Scene);
            Assert.Equal("Level9", SceneManager.GetActiveScene().name);
            Assert.Null(Object.FindObjectOfType<LevelUpMenu>());
            Assert.False(World.DefaultGameObjectInjectionWorld.EntityManager.Exists(oldEntity), "the old level's entities are gone");
            Assert.NotSame(oldPlayer, Player);
            Assert.Equal(1f, Time.timeScale);
        }

        [Fact]
        public void J20_BoughtPassivesChangeThePlayerAsEachSays()
        {
            // Bought on the skill screen (as the tree or a loaded save holds them); the next level's player takes them on.
            ProgressionSelections.Clear();
            Harness.Boot(Scenes.SkillScreenScene);
            foreach (var name in new[] { "Prisoner_Combat_Tough_Skin_I", "Monster_Combat_Murderous_Strength_II", "Monster_Combat_Unholy_Pact_III" })
                ProgressionSelections.Passives.Add(Resources.Load<PassiveData>("Passives/" + name));
            Harness.Press(Key.Escape, 2, settle: 2);
            Harness.Frames(90);
            var player = Player;

            Assert.Equal(2, player.m_MaxArmor);   // Tough Skin I: +2
            Assert.Equal(1f, player.Stats.AttackKnockbackBonus.Multiplier);
            Assert.Equal(1f, player.Stats.EnergyRegenerationBonus.Multiplier);

            player.EVENT_SET_LOADOUT(new AnimationEvent { intParameter = 1 });   // the morph's form change
            Assert.Equal(1.5f, player.Stats.AttackKnockbackBonus.Multiplier, 3);   // Murderous Strength II in the monster form
            Assert.Equal(2f, player.Stats.EnergyRegenerationBonus.Multiplier, 3);   // Unholy Pact III doubles energy regeneration

            player.EVENT_SET_LOADOUT(new AnimationEvent { intParameter = 0 });
            Assert.Equal(1f, player.Stats.AttackKnockbackBonus.Multiplier, 3);
            Assert.Equal(1f, player.Stats.EnergyRegenerationBonus.Multiplier, 3);
        }
    }
}
