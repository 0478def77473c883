using System;
using System.Collections.Generic;
using System.Linq;
using ElroMex.Behaviours;
using ElroMex.Components;
using ElroMex.Example;
using ElroMex.Interactables;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using Xunit;
using State = ElroMex.Character.State;
using Trigger = ElroMex.Character.Property.Event;

namespace ElroMex.Tests
{
    // The player character (J06-J12), driven through the controls from the level scene. The
    // example's animation step takes the transitions and fires the events it knows (jump, attack, ledge,
    // morph); where another clip would, the tests play its state and send its event by name, as Unity does.
    public class PlayerTests
    {
        static PlayerController Player => PlayerController.Instance;
        static Enemy Guard => UnityEngine.Object.FindObjectsOfType<Enemy>().First(e => e.transform.parent.name == "Guard");
        static EntityManager Manager => World.DefaultGameObjectInjectionWorld.EntityManager;

        static void BootLevel()
        {
            ReleaseControls();
            Harness.Boot(Scenes.GameScene);
            Harness.Frames(3);
        }

        // New Game from the main menu: the menu sets up the starting abilities.
        static void BootThroughMenu()
        {
            ReleaseControls();
            Harness.Boot(Scenes.MainMenuScene);
            Harness.Frames(2);
            Harness.Press(Key.Enter, 1, settle: 1);
            Harness.Frames(60);
        }

        // The devices outlive a test: nothing stays held from an earlier one.
        static void ReleaseControls()
        {
            foreach (var key in new[] { Key.A, Key.D, Key.S, Key.Space, Key.Tab, Key.LeftCtrl, Key.LeftShift }) Keyboard.current.Release(key);
            Mouse.current.Release(MouseButton.Left);
            Mouse.current.Release(MouseButton.Right);
        }

        // An animation event: the clip calls the method by name on its animator's object.
        static void AnimationEvent(Component target, string method, object argument = null)
        {
            if (argument == null) target.gameObject.SendMessage(method);
            else target.gameObject.SendMessage(method, argument);
        }

        static bool Triggered(Character c, int trigger) => c.Animator.GetBool(trigger);

        static bool MoraleEventCast(Character owner, float delta, MoraleEvent.CONDITION condition) =>
            Harness.All<MoraleEvent>().Any(e => e.Owner == owner.Entity && e.Delta == delta && e.Condition.HasFlag(condition));

        static void WalkTo(float x)
        {
            var key = x > Player.Transform.position.x ? Key.D : Key.A;
            Keyboard.current.Press(key);
            for (int i = 0; i < 600 && Mathf.Abs(Player.Transform.position.x - x) > 0.5f; i++) Harness.Frames(1);
            Keyboard.current.Release(key);
            Harness.Frames(20);
        }

        // ---- J06 locomotion and platforming ----

        [Fact]
        public void J06_TheControlsWalkTurnAndJumpThroughThePlatform()
        {
            BootLevel();
            var player = Player;
            var body = player.RigidBody;

            Harness.Press(Key.A, 10);
            Assert.True(player.FlipX);
            Assert.Equal(-1, player.GetEntityData<Facing>().Value);

            float start = player.Transform.position.x;
            Keyboard.current.Press(Key.D);
            Harness.Frames(80);
            Assert.False(player.FlipX);
            Assert.Equal(1, player.GetEntityData<Facing>().Value);
            Assert.Equal(1f, player.Animator.GetFloat(Character.Property.Float.VelocityX));
            Assert.True(player.Animator.GetFloat(Character.Property.Float.VelocityXSigned) > 1f);
            Assert.True(player.Transform.position.x > start + 5f, "walked right");
            WalkTo(0f);
            Assert.Equal(1.25f, body.sharedMaterial.friction);   // standing still holds with full friction

            // Under the pass-through platform (x -5.5..1.5, top 4), clear of the characters on it:
            // the jump trigger leads to Jump Start, whose clip's event lifts the body through it.
            Keyboard.current.Press(Key.Space);                     // held: the full height
            Harness.Frames(1);
            Assert.Equal(State.JumpStart, player.CurrentAnimatorStateID());
            Harness.Frames(2);
            Assert.InRange(player.GuardMeter, 0.9f, 0.95f);        // half an action's guard (0.1) off, regenerating again
            Harness.Frames(4);
            Assert.False(player.Grounded);
            Assert.False(player.Animator.GetBool(Character.Property.Boolean.Grounded));
            Assert.Equal(17, body.gameObject.layer);              // rising: passes through platforms
            Harness.Frames(30);
            Keyboard.current.Release(Key.Space);
            Harness.Frames(60);
            Assert.True(player.Grounded);
            Assert.Equal(5f, player.Transform.position.y, 1);     // landed on top of the platform
            Assert.Equal(LayerMask.NameToLayer("Monster"), body.gameObject.layer);
        }

        [Fact]
        public void J06_LadderAndLedge_MountClimbAndLeave()
        {
            BootLevel();
            var player = Player;
            var body = player.RigidBody;

            // On a gamepad the stick's x is the entity's joystick. The ladder at x 1: down next to it
            // mounts it, the stick up climbs it, a jump leaves it.
            var pad = InputSystem.AddDevice<Gamepad>();
            try
            {
                pad.SetLeftStick(Vector2.right);
                Harness.Frames(5);
                Assert.Equal(new float2(1f, 0f), player.GetEntityData<JoystickData>().Value);
                for (int i = 0; i < 300 && player.Transform.position.x < 0f; i++) Harness.Frames(1);
                pad.SetLeftStick(Vector2.zero);
                Harness.Frames(20);
                Harness.Press(Key.S, 2);
                Harness.Frames(1);
                Assert.True(player.IsClimbing);
                Assert.Equal(LayerMask.NameToLayer("Ladder"), body.gameObject.layer);
                Assert.Equal(0f, body.gravityScale);
                Assert.Equal(1f, player.Transform.position.x, 2);
                Assert.True(player.Animator.GetBool(Character.Property.Boolean.Climbing));
                float y = player.Transform.position.y;
                pad.SetLeftStick(Vector2.up);
                Harness.Frames(20);
                pad.SetLeftStick(Vector2.zero);
                Assert.InRange(player.Transform.position.y, y + 0.8f, y + 1.5f);   // up, at up to 4 units a second
                Assert.True(player.IsClimbing);
            }
            finally { InputSystem.RemoveDevice(pad); }
            Keyboard.current.Press(Key.Space);
            Harness.Frames(1);
            Keyboard.current.Release(Key.Space);
            Assert.False(player.IsClimbing);
            Assert.Equal(1.5f, body.gravityScale);
            Assert.Equal(State.JumpStart, player.CurrentAnimatorStateID());

            // The level's ledge block: jumping up beside it, the body catches its top and hangs there.
            Assert.True(Harness.Until(30, () => !player.Grounded) && Harness.Until(120, () => player.Grounded));   // the jump off the ladder lands first
            var ledge = GameObject.Find("Ledge").GetComponent<Collider2D>().bounds;
            player.Transform.position = new Vector3(ledge.min.x - 1.5f, 1f, 0f);
            Harness.Frames(120);   // no catch within two seconds of the last ledge break
            Keyboard.current.Press(Key.D);
            Harness.Press(Key.Space, 1, settle: 1);
            Assert.True(Harness.Until(60, () => player.Transform.position.y > 3f));   // leaping at the block, then let go
            Keyboard.current.Release(Key.D);
            Assert.True(Harness.Until(60, () => player.LedgeCaught));
            Harness.Frames(20);                                     // snatched to the ledge's top corner, hanging there
            Assert.True(player.LedgeCaught && player.Animator.GetBool(Character.Property.Boolean.Ledge));
            Assert.Equal(0f, body.gravityScale);
            Assert.Equal(Vector2.zero, body.velocity);
            Assert.InRange(player.Transform.position.y, ledge.max.y - 0.3f, ledge.max.y + 0.05f);
            Assert.InRange(player.Transform.position.x, ledge.min.x - 1f, ledge.min.x + 0.5f);

            // Holding the climb direction plays Ledge Climb: its motion carries the body over the corner and its
            // event lets go of the ledge, so the player stands on top.
            Keyboard.current.Press(Key.D);
            Assert.True(Harness.Until(5, () => player.CurrentAnimatorStateID() == State.LedgeClimb));
            Assert.True(Harness.Until(90, () => player.CurrentAnimatorStateID() != State.LedgeClimb));
            Keyboard.current.Release(Key.D);
            Assert.True(player.Grounded && !player.LedgeCaught);
            Assert.Equal(ledge.max.y + 1f, player.Transform.position.y, 0.1f);
            Assert.True(player.Transform.position.x > ledge.min.x);
        }

        [Fact]
        public void J06_FallingBelowMinus15Kills()
        {
            BootLevel();
            var player = Player;
            player.Transform.position = new Vector3(-12f, -14.5f, 0f);
            Harness.Frames(1);
            Assert.True(player.Health > 0f);
            player.Transform.position = new Vector3(-12f, -16f, 0f);
            Harness.Frames(2);
            Assert.True(player.Health <= 0f);
            Assert.True(player.HasEntityData<Dead>());
        }

        // ---- J07 combat actions ----

        [Fact]
        public void J07_AttackGuardDodgeAndCancelsFromTheControls()
        {
            BootLevel();
            var player = Player;

            // The attack trigger leads to the attack; the heavy attack's waits for its end, unless the clip clears it.
            Mouse.current.Press(MouseButton.Left);
            Harness.Frames(1);
            Mouse.current.Release(MouseButton.Left);
            Mouse.current.Press(MouseButton.Right);
            Harness.Frames(1);
            Mouse.current.Release(MouseButton.Right);
            Assert.Equal(State.BasicComboAttack1, player.CurrentAnimatorStateID());
            Assert.True(Triggered(player, Trigger.HeavyAttack));
            AnimationEvent(player, "EVENT_CLEAR_INPUTS");
            Assert.False(Triggered(player, Trigger.Attack) || Triggered(player, Trigger.HeavyAttack));

            Keyboard.current.Press(Key.LeftCtrl);
            Harness.Frames(2);
            Assert.True(player.IsGuarding);
            Assert.True(player.Animator.GetBool(Character.Property.Boolean.Guarding));
            Harness.Frames(30);
            Assert.InRange(player.GuardMeter, 0.4f, 0.6f);         // guarding drains the meter
            Keyboard.current.Release(Key.LeftCtrl);
            Harness.Frames(1);
            Assert.False(player.Animator.GetBool(Character.Property.Boolean.Guarding));

            Harness.Press(Key.LeftShift, 1, settle: 1);
            Assert.True(Triggered(player, Trigger.Dodge));
            float meter = player.GuardMeter;
            AnimationEvent(player, "EVENT_SPEND_STAMINA");
            Assert.Equal(meter - 0.2f, player.GuardMeter, 3);

            AnimationEvent(player, "EVENT_CANCEL_WINDOW_START");
            AnimationEvent(player, "EVENT_ATK_CANCEL_START");
            Assert.True(player.Animator.GetBool(Character.Property.Boolean.Cancel));
            Assert.True(player.Animator.GetBool(Character.Property.Boolean.AttackCancel));
            AnimationEvent(player, "EVENT_ATK_CANCEL_ENTRY", 0.5f);   // no hit landed: the window closes, no speed-up
            Assert.False(player.Animator.GetBool(Character.Property.Boolean.AttackCancel));
            Assert.Equal(1f, player.Animator.speed);
            AnimationEvent(player, "EVENT_CANCEL_WINDOW_END");
            Assert.False(player.Animator.GetBool(Character.Property.Boolean.Cancel));
        }

        [Fact]
        public void J07_AnEmptyGuardMeterRefusesGuardAndDodgeUntilItRegenerates()
        {
            BootLevel();
            var player = Player;
            for (int i = 0; i < 5; i++) AnimationEvent(player, "EVENT_SPEND_STAMINA");
            Assert.Equal(0f, player.GuardMeter, 3);

            Keyboard.current.Press(Key.LeftCtrl);
            Harness.Frames(2);
            Assert.False(player.IsGuarding);
            Keyboard.current.Release(Key.LeftCtrl);
            Harness.Press(Key.LeftShift, 1, settle: 1);
            Assert.False(Triggered(player, Trigger.Dodge));

            Harness.Frames(90);    // a second after the last action the meter refills
            Assert.True(player.GuardMeter >= 0.2f);
            Harness.Press(Key.LeftShift, 1, settle: 1);
            Assert.True(Triggered(player, Trigger.Dodge));
        }

        // ---- J08 abilities ----

        [Fact]
        public void J08_AShiftedButtonCastsTheBoundAbilityWhichSummonsAndCoolsDown()
        {
            var summon = ScriptableObject.CreateInstance<AbilityData>();
            summon.name = summon.DisplayName = "Summon";
            summon.Animation = new AnimationClip { name = "Summon" };
            summon.CastCooldown = 5;
            summon.SpawnObject = Scenes.NewMinionPrefab("Minion");
            summon.MinSpawnCount = summon.MaxSpawnCount = 1;
            ProgressionSelections.Abilities[0][2] = summon;   // bound to the left shift + jump slot
            try
            {
                BootLevel();
                var player = Player;

                Harness.Press(Key.Digit3, 1, settle: 1);
                Assert.Equal(5, summon.CooldownRemaining);
                Assert.Equal(Animator.StringToHash("Placeholder_Special_03"), player.CurrentAnimatorStateID());   // the special trigger's state
                var overrides = (AnimatorOverrideController)player.Animator.runtimeAnimatorController;
                Assert.Same(summon.Animation, overrides["Placeholder_Special_03"]);

                AnimationEvent(player, "EVENT_SPEND_AP", 1);
                AnimationEvent(player, "EVENT_SPEND_AP", 1);    // once per cast
                Assert.Equal(0f, player.Stamina, 3);
                AnimationEvent(player, "EVENT_SUMMON_SIGNAL");
                Harness.Frames(20);
                var minion = UnityEngine.Object.FindObjectsOfType<TrackingService>().Single();
                Assert.Equal("Minion(Clone)", minion.name);
                Assert.InRange(player.Stamina, 0.02f, 0.05f);        // energy comes back at 0.1 a second

                // Energy back, the cooldown still refuses a second cast.
                AnimationEvent(player, "EVENT_CLEAR_INPUTS");
                player.Stamina = 1f;
                float cast = summon.LastCast;
                Harness.Press(Key.Digit3, 1, settle: 1);
                Assert.Equal(cast, summon.LastCast);
                Assert.False(Triggered(player, Trigger.Specials[2]));
            }
            finally { ProgressionSelections.Abilities[0][2] = null; }
        }

        // Capped at one live minion: the next cast kills the older one. The player records each minion with
        // the ability as its source, and unsummoning sends the living one off once it stands idle.
        [Fact]
        public void J08_ASummonOverItsCapKillsTheOlderMinion_AndUnsummonSendsTheLivingOneOff()
        {
            var summon = ScriptableObject.CreateInstance<AbilityData>();
            summon.name = summon.DisplayName = "Summon";
            summon.SpawnObject = Scenes.NewMinionPrefab("Minion");
            summon.MinSpawnCount = summon.MaxSpawnCount = summon.MaxActiveSpawns = 1;
            ProgressionSelections.Abilities[0][2] = summon;
            try
            {
                BootLevel();
                var player = Player;
                for (int i = 0; i < 3; i++)
                {
                    Harness.Press(Key.Digit3, 1, settle: 20);       // no clip: the cast summons at once
                }
                var minions = player.Minions.Select(m => m.Character).ToArray();
                Assert.Equal(3, minions.Length);
                Assert.All(player.Minions, m => Assert.Equal((Character.Minion.SOURCE.ABILITY, summon.HashCode), (m.Source, m.SourceID)));
                Assert.True(minions[0].Health <= 0f && minions[1].Health <= 0f);
                Assert.True(minions[2].Health > 0f);

                player.UnsummonMinions();
                Harness.Frames(2);
                Assert.True(minions[2].QueueForDestroy);
                Assert.Equal(State.Outro, minions[2].CurrentAnimatorStateID());
            }
            finally { ProgressionSelections.Abilities[0][2] = null; }
        }

        [Fact]
        public void J08_CanCastNeedsEnergyAboveTheCostTheCooldownAndItsConditions()
        {
            BootLevel();
            var player = Player;
            var ability = ScriptableObject.CreateInstance<AbilityData>();
            ability.Awake();
            Assert.True(ability.CanCast(player));

            ability.APCost = 1;                                   // 1 energy does not pay a cost of 1
            Assert.False(ability.CanCast(player));
            ability.APCost = 0;
            ability.CastConditions = AbilityData.CONDITIONS.AIR_ONLY;
            Assert.False(ability.CanCast(player));
            ability.CastConditions = AbilityData.CONDITIONS.GROUND_ONLY;
            Assert.True(ability.CanCast(player));
            ability.CastConditions = AbilityData.CONDITIONS.NEED_DISGUISE;
            Assert.False(ability.CanCast(player));
            ability.CastConditions = AbilityData.CONDITIONS.STANDARD;
            ability.DisguiseBehavior = AbilityData.DISGUISEBEHAVIOR.NO_CAST;   // no cast while disguised
            Assert.True(ability.CanCast(player));
            player.IsDisguised = true;
            Assert.False(ability.CanCast(player));
            ability.DisguiseBehavior = AbilityData.DISGUISEBEHAVIOR.STANDARD;
            ability.CastCooldown = 5;
            ability.LastCast = Time.time - 5f;
            Assert.False(ability.CanCast(player));
            ability.LastCast = Time.time - 5.1f;
            Assert.True(ability.CanCast(player));
        }

        // The clip's begin and end events of one angled attack, then straight away another's.
        [Fact]
        public void J08_TwoAngledAttacksInARowEachMakeAndCleanUpTheirReticle()
        {
            BootLevel();
            var player = Player;
            var angled = new AnimationEvent { objectReferenceParameter = ScriptableObject.CreateInstance<AttackAngleData>(), animatorStateInfo = player.Animator.GetCurrentAnimatorStateInfo(0) };
            var reticle = typeof(Character).Assembly.GetType("ElroMex.Components.ActiveReticle");
            AnimationEvent(player, "EVENT_ANGLED_BEGIN", angled);
            AnimationEvent(player, "EVENT_ANGLED_END", angled);
            AnimationEvent(player, "EVENT_ANGLED_BEGIN", angled);   // the first attack's cleanup does not run again
            Assert.True(Manager.HasComponent(player.Entity, reticle));
            AnimationEvent(player, "EVENT_ANGLED_END", angled);
            Assert.False(Manager.HasComponent(player.Entity, reticle));
        }

        // An AI fighter's prefab: its preset, taunt and special each take the next ability slot, and the
        // preset forced when ready pulses its input once the longest cooldown has passed.
        [Fact]
        public void J08_AnAiFightersPresetsTakeTheNextSlotsAndTheReadyPresetFires()
        {
            BootLevel();
            var fighter = UnityEngine.Object.Instantiate(Scenes.NewPresetFighterPrefab(), new Vector3(-16f, 1f, 0f), Quaternion.identity).GetComponent<Character>();
            Harness.Frames(1);
            float start = Time.time;
            Assert.Equal(new[] { "Fighter_Pounce", "Fighter_Taunt", "Fighter_Special" }, fighter.Abilities.Select(a => a.Animation.name));
            var attacks = fighter.GetEntityBuffer<AttackData>();
            Assert.Equal(2, attacks.Length);                        // the move list's strike, then the preset
            var pounce = attacks[1];
            Assert.Equal((INPUTFLAG.ABILITY1, 1f, 2f, 0f, 3f, 0.5f), (pounce.input, pounce.minCooldown, pounce.maxCooldown, pounce.minDistance, pounce.maxDistance, pounce.attackDuration));
            Assert.Equal(INPUTFLAG.ABILITY2, fighter.GetEntityData<Taunt>().Input);
            Assert.True(Harness.Until(180, () => fighter.HasEntityData<InputData>() && fighter.GetEntityData<InputData>().Value == INPUTFLAG.ABILITY1));
            Assert.InRange(Time.time - start, 1.95f, 2.05f);
        }

        // ---- J09 human and monster morph ----

        [Fact]
        public void J09_HoldingTransformWithFullXpMorphsIntoTheMonsterAndBack()
        {
            BootLevel();
            var player = Player;
            player.OnHitReceived(5f, 0f, Vector2.zero, Guard);
            Assert.Equal(12.5f, player.CurrentXP, 3);              // a quarter of the health lost: 1/8 of the XP to morph
            player.CurrentXP = 100f;

            // The loadout trigger leads to the Outro, played at the charge's pace (a third of its speed at first); halfway
            // through, the morph clip's HUD event makes the monster.
            Keyboard.current.Press(Key.Tab);
            Assert.True(Harness.Until(120, () => player.CharacterID == CharacterID.MONSTER));
            float morphed = Time.time;
            Assert.Equal(State.Outro, player.CurrentAnimatorStateID());
            Assert.Equal(player.MaxHealth, player.Health);
            Assert.Equal(1f, MusicManager.Parameters.PlayerForm);
            // The outro ends in the swap its state's exit makes: the monster's loadout and its intro.
            Assert.True(Harness.Until(60, () => player.CurrentLoadout == 1));
            Keyboard.current.Release(Key.Tab);
            Assert.Equal(State.Intro, player.CurrentAnimatorStateID());
            Assert.False(Triggered(player, Trigger.Loadout));
            for (int i = 0; i < 90 && !MoraleEventCast(player, -25f, MoraleEvent.CONDITION.TRANSFORM); i++) Harness.Frames(1);
            Assert.InRange(Time.time - morphed, 1f, 1.05f);         // the morph scares the guards a second later
            Assert.InRange(MusicManager.Parameters.MonsterProgress, 0.95f, 0.99f);   // XP drains in monster form

            // Drained: back to human when ready, through the monster's Outro, the morph played in reverse.
            player.CurrentXP = 0.01f;
            Harness.Frames(3);
            Assert.Equal(0f, player.CurrentXP);
            Assert.True(Harness.Until(240, () => player.CharacterID == CharacterID.PRISONER));
            Assert.True(player.Animator.GetCurrentAnimatorStateInfo(0).speed < 0f);
            Assert.True(Harness.Until(60, () => player.CurrentLoadout == 0));
            Assert.Equal(State.Intro, player.CurrentAnimatorStateID());
            Assert.Equal(CharacterID.PRISONER, player.CharacterID);
        }

        // Let go during the Outro: the charge plays back to its start and ends in Idle, before the HUD event.
        [Fact]
        public void J09_LettingGoOfTransformInTheOutroUndoesTheCharge()
        {
            BootLevel();
            var player = Player;
            player.OnHitReceived(5f, 0f, Vector2.zero, Guard);
            float health = player.Health;
            player.CurrentXP = 100f;
            Keyboard.current.Press(Key.Tab);
            Assert.True(Harness.Until(60, () => player.CurrentAnimatorStateID() == State.Outro));
            Harness.Frames(30);
            Keyboard.current.Release(Key.Tab);
            Assert.True(Harness.Until(60, () => player.CurrentAnimatorStateID() == State.Idle));
            Assert.Equal((CharacterID.PRISONER, 0, health), (player.CharacterID, player.CurrentLoadout, player.Health));   // no HUD event: no heal
        }

        [Fact]
        public void J09_NoMorphWithoutFullXp_AndTheHudEventOutsideTheMorphChangesNothing()
        {
            BootLevel();
            var player = Player;
            player.CurrentXP = 99f;
            Keyboard.current.Press(Key.Tab);
            Harness.Frames(10);
            Keyboard.current.Release(Key.Tab);
            Assert.False(Triggered(player, Trigger.Loadout));

            player.CurrentXP = 100f;
            AnimationEvent(player, "EVENT_TRANSFORM_HUD");          // from Idle: logged and ignored
            Assert.Equal(CharacterID.PRISONER, player.CharacterID);
            Assert.Equal(0, player.CurrentLoadout);
        }

        // ---- J10 disguise and accusing ----

        [Fact]
        public void J10_TheDisguiseEventTakesAGuardsIdentityThatAccusesAndDropsWhenTheMeterEmpties()
        {
            BootLevel();
            var player = Player;
            var guard = Guard;
            var disguise = Scenes.NewDisguise("GuardDisguise", TEAM.HUNTER, CharacterID.GUARD);

            AnimationEvent(player, "EVENT_SET_DISGUISE", new AnimationEvent { objectReferenceParameter = disguise });
            Assert.True(player.IsDisguised);
            Assert.Equal(CharacterID.GUARD, player.CharacterID);
            Assert.Equal(TEAM.HUNTER, player.GetEntityData<DisguiseData>().Team);
            Assert.Equal("GuardDisguise_Palette", player.ActivePalette.Name);
            Assert.Equal(1f, MusicManager.Parameters.IsConcealed);
            Assert.True(Triggered(player, Trigger.SpecialOutro));

            player.OnHitReceived(0f, 0f, Vector2.zero, guard);     // struck while disguised: the attacker is accused
            var accuse = player.GetEntityData<Accuse>();
            Assert.Equal((guard.Entity, 10f), (accuse.Value, accuse.Duration));
            AnimationEvent(player, "EVENT_ACCUSE_TARGET", 0.5f);
            Assert.Contains(Harness.All<SuspiciousActivity>(), a => a.Target == guard.Entity && a.Filter == SuspiciousActivity.TEAMFILTER.NONE_BUT && a.Team == TEAM.HUNTER && a.Amount == 0.5f);

            Harness.Frames(30);                                     // the disguise drains the guard meter 1 a second
            Assert.True(player.IsDisguised);
            Assert.InRange(player.GuardMeter, 0.4f, 0.6f);
            Assert.True(Harness.Until(40, () => !player.IsDisguised));   // and drops when it runs dry on the ground
            Assert.Equal(CharacterID.PRISONER, player.CharacterID);
            Assert.False(player.HasEntityData<DisguiseData>());
            Assert.Equal(0f, MusicManager.Parameters.IsConcealed);
            Assert.NotNull(player.transform.Find("DisguiseBreak(Clone)"));
        }

        [Fact]
        public void J10_AnEmptyEventChangesNothing_AndTheDisguiseWaitsOutADodge()
        {
            BootLevel();
            var player = Player;
            AnimationEvent(player, "EVENT_SET_DISGUISE", new AnimationEvent());   // no asset, no earlier disguise
            Assert.False(player.IsDisguised);
            Assert.False(player.HasEntityData<DisguiseData>());

            AnimationEvent(player, "EVENT_SET_DISGUISE", new AnimationEvent { objectReferenceParameter = Scenes.NewDisguise("GuardDisguise", TEAM.HUNTER, CharacterID.GUARD) });
            player.Animator.Play(State.Dodge);
            for (int i = 0; i < 5; i++) AnimationEvent(player, "EVENT_SPEND_STAMINA");   // the dodge empties the meter
            Harness.Frames(5);
            Assert.Equal(0f, player.GuardMeter);
            Assert.True(player.IsDisguised);
            player.Animator.Play(State.Idle);
            Harness.Frames(2);
            Assert.False(player.IsDisguised);

            AnimationEvent(player, "EVENT_SET_DISGUISE", new AnimationEvent());   // the earlier disguise again
            Assert.True(player.IsDisguised);
            Assert.Equal(CharacterID.GUARD, player.CharacterID);
        }

        [Fact]
        public void J10_AnAccusationWithADoorAheadCallsTheDisguiseTeamToTheDoor()
        {
            BootThroughMenu();
            var player = Player;
            Harness.Press(Key.D, 60, settle: 20);                   // the warp door takes the player behind the door
            Harness.Press(Key.F, 2, settle: 20);
            Harness.Press(Key.A, 1, settle: 1);                     // facing the door, 2.25 away
            Assert.Equal(17.5f, player.Transform.position.x, 1);
            Harness.Press(Key.Digit4, 1, settle: 1);                // Disguise; its clip takes the guard's likeness
            Assert.Equal(Animator.StringToHash("Placeholder_Special_04"), player.CurrentAnimatorStateID());
            AnimationEvent(player, "EVENT_SET_DISGUISE", new AnimationEvent { objectReferenceParameter = Scenes.NewDisguise("GuardDisguise", TEAM.HUNTER, CharacterID.GUARD) });

            AnimationEvent(player, "EVENT_ACCUSE_TARGET", 0.5f);
            var call = Assert.Single(Harness.All<SoundNotification>());
            Assert.Equal((SoundNotification.FLAGS.SUSPICIOUS | SoundNotification.FLAGS.COME_HERE, TEAM.HUNTER, 15f), (call.Flags, call.Team, call.Range));
            var at = call.LastKnownLocation.Position;
            Assert.InRange(at.x, 17f, 18f);
            Assert.Empty(Harness.All<SuspiciousActivity>());
            Harness.Frames(40);                                     // the guard in range hears it and goes to the door
            Assert.Equal(at, Guard.GetEntityData<LastKnownTargetLocationData>().Position);
            Assert.Equal(at - new float2(1f, 0f), Guard.GetEntityData<Objective>().Position);
        }

        // ---- J11 vanish ----

        [Fact]
        public void J11_InvisibilityFadesTheSpriteSilencesAndEndsAfterEightSeconds()
        {
            BootLevel();
            var player = Player;
            AnimationEvent(player, "EVENT_GO_INVISIBLE");
            Assert.True(player.HasEntityData<Invisible>() && player.HasEntityData<Silent>());
            Assert.True(MoraleEventCast(player, -20f, MoraleEvent.CONDITION.VANISH));
            Assert.Equal(1f, MusicManager.Parameters.IsConcealed);
            Harness.Frames(10);
            Assert.Equal(0.75f, player.SpriteRenderer.color.a, 3);

            for (int i = 0; i < 600 && player.IsInvisible; i++) Harness.Frames(1);
            Assert.InRange(Time.time, 8f, 8.2f);
            Assert.True(MoraleEventCast(player, -10f, MoraleEvent.CONDITION.SUDDENLY_APPEAR));
            Assert.False(player.HasEntityData<Invisible>() || player.HasEntityData<Silent>());
            Assert.Equal(1f, player.SpriteRenderer.color.a);
        }

        [Fact]
        public void J11_TheEtherealPhaseDashesSilentlyForHalfASecond()
        {
            BootLevel();
            var player = Player;
            float x = player.Transform.position.x, guard = player.GuardMeter, start = Time.time;
            var color = player.SpriteRenderer.color;
            AnimationEvent(player, "EVENT_GO_ETHEREAL");
            Assert.True(player.HasEntityData<Ethereal>() && player.HasEntityData<Silent>());
            Assert.Equal(new Color(1f, 0f, 0f, 0.75f), player.SpriteRenderer.color);
            Harness.Frames(10);
            Assert.NotNull(GameObject.Find(player.name + " phantom"));
            Assert.True(player.GuardMeter < guard);

            for (int i = 0; i < 60 && player.IsEthereal; i++) Harness.Frames(1);
            Assert.InRange(Time.time - start, 0.45f, 0.55f);
            Assert.False(player.IsEthereal || player.HasEntityData<Ethereal>() || player.HasEntityData<Silent>());
            Assert.True(player.Transform.position.x > x + 5f, "dashed the way it faces");
            Assert.Equal(color, player.SpriteRenderer.color);
        }

        [Fact]
        public void J11_AHidingSpotHidesAndHoldsUntilThePlayerIsCarriedOutOfRange()
        {
            BootLevel();
            var player = Player;
            var spot = UnityEngine.Object.FindObjectOfType<HidingSpot>();
            WalkTo(spot.transform.position.x - 1f);
            float x = player.Transform.position.x;

            spot.Interact(player);
            Assert.True(player.IsInvisible && player.HasEntityData<Silent>());
            Assert.True(MoraleEventCast(player, 0f, MoraleEvent.CONDITION.VANISH));
            spot.Interact(player);                                  // already inside: nothing more
            player.EVENT_HIDE();
            Assert.Single(Harness.All<MoraleEvent>(), e => e.Owner == player.Entity);
            Harness.Press(Key.D, 30);
            Assert.Equal(x, player.Transform.position.x, 1);      // hidden: the controls don't move the body

            player.Transform.position += new Vector3(4f, 0f, 0f);  // knocked away from the spot
            Harness.Frames(2);
            Assert.False(player.IsInvisible || player.HasEntityData<Invisible>());
            Harness.Press(Key.D, 30);
            Assert.True(player.Transform.position.x > x + 5f);

            spot.Interact(player);                                  // out of its range the spot lets go at once
            Harness.Frames(2);
            Assert.False(player.IsInvisible);
        }

        // ---- J12 consume bodies ----

        [Fact]
        public void J12_AssimilateEatsTheNearestCorpse()
        {
            BootThroughMenu();
            var player = Player;
            var guard = Guard;
            guard.OnHitReceived(9999f, 0f, Vector2.zero, player);
            Assert.True(guard.HasEntityData<Dead>());
            WalkTo(guard.Transform.position.x - 2.5f);

            Harness.Press(Key.Digit2, 1, settle: 1);                // left shift + heavy attack: Assimilate
            Assert.Equal(Animator.StringToHash("Placeholder_Special_02"), player.CurrentAnimatorStateID());
            AnimationEvent(player, "EVENT_ABSORB_BODY");
            Assert.Equal(0f, player.Stamina, 3);
            var lick = GameObject.Find("Lick(Clone)");
            Assert.Equal(guard.Transform.position, lick.transform.position);

            int eaten = FMODUnity.RuntimeManager.PlayedOneShots.Count;
            AnimationEvent(lick.GetComponent<ScriptableAnimationAction>(), "InvokeAction");
            Assert.Equal("event:/SFX/Characters/Skam/Eat", FMODUnity.RuntimeManager.PlayedOneShots.Skip(eaten).Single().Path);
            Harness.Frames(30);
            Assert.True(guard == null);                             // faded out and gone
        }

        [Fact]
        public void J12_NothingToEatOutOfReach_HarvestingHealsAndConsumes_FeedingEvolves()
        {
            BootLevel();
            var player = Player;

            // The dead guard is more than 5 units away: nothing is eaten, no energy spent.
            var guard = Guard;
            guard.OnHitReceived(9999f, 0f, Vector2.zero, player);
            AnimationEvent(player, "EVENT_ABSORB_BODY");
            Assert.Null(GameObject.Find("Lick(Clone)"));
            Assert.Equal(1f, player.Stamina);

            // Up on the platform and left to the creature (x -2) and the prisoner
            // (x -4.5): each in reach is the one F interacts with.
            var creature = UnityEngine.Object.FindObjectOfType<FeedAndEvolve>();
            var prisoner = UnityEngine.Object.FindObjectOfType<Harvestable>().GetComponent<Character>();
            player.OnHitReceived(8f, 0f, Vector2.zero, guard);
            player.m_MaxArmor = 10;                                 // room for armour (a passive would give it)
            float health = player.Health;
            WalkTo(0f);
            Keyboard.current.Press(Key.Space);
            Harness.Frames(31);
            Keyboard.current.Release(Key.Space);
            Harness.Frames(60);
            Assert.Equal(5f, player.Transform.position.y, 1);
            Keyboard.current.Press(Key.A);
            Assert.True(Harness.Until(120, () => player.CurrentInteractable == (object)creature.GetComponent<Character>()));
            Keyboard.current.Release(Key.A);
            Harness.Frames(10);

            // Feed: the creature siphons the player's XP and evolves at 30.
            player.CurrentXP = 40f;
            Harness.Press(Key.F, 1, settle: 1);
            Assert.Equal(State.Interact, player.CurrentAnimatorStateID());
            Harness.Frames(150);
            Assert.Equal(0f, player.CurrentXP);
            Assert.Equal(10f, creature.Xp, 1);
            Harness.Frames(60);
            Assert.InRange(UnityEngine.Object.FindObjectsOfType<Character>().Count(c => c.name == "Evolution(Clone)"), 1, 3);

            // Harvest: only from a ready state; the prisoner's life goes to the actor.
            Keyboard.current.Press(Key.A);
            Assert.True(Harness.Until(120, () => player.CurrentInteractable == (object)prisoner));
            Keyboard.current.Release(Key.A);
            Harness.Frames(10);
            player.Animator.Play(State.JumpIdle);
            Harness.Press(Key.F, 1, settle: 1);
            Assert.NotEqual(State.Interact, player.CurrentAnimatorStateID());
            player.Animator.Play(State.Idle);
            Harness.Press(Key.F, 1, settle: 1);
            Assert.Equal(State.Interact, player.CurrentAnimatorStateID());
            AnimationEvent(player, "EVENT_INTERACT_SIGNAL");
            Harness.Frames(2);
            Assert.Equal((health + 5f, 2), (player.Health, player.Armor));
            Assert.True(prisoner.Health <= 0f);
            Assert.True(prisoner.HasEntityData<Indigestible>() && prisoner.HasEntityData<Invisible>());
            Assert.False(prisoner.HasEntityData<ElroMex.Components.Interactable>());
            Harness.Frames(90);
            Assert.True(prisoner == null);
        }

        [Fact]
        public void J12_FeedAssimilateOnlyLicksTheNearbyCorpses_MassAssimilateEatsThemAll()
        {
            BootThroughMenu();
            var player = Player;
            var corpses = new Character[] { Guard, UnityEngine.Object.FindObjectsOfType<Enemy>().First(e => e.transform.parent.name == "Sentry") };
            foreach (var corpse in corpses) corpse.OnHitReceived(9999f, 0f, Vector2.zero, player);
            player.Transform.position = new Vector3(9f, 1f, 0f);    // between the two, within 5 units of each
            Harness.Frames(60);                                     // the bodies come to rest

            Harness.Press(Key.Digit2, 1, settle: 1);                // a cast: its clip's events spend energy once
            int sounds = FMODUnity.RuntimeManager.PlayedOneShots.Count;
            AnimationEvent(player, "EVENT_FEED_ASSIMILATE");
            Harness.Frames(15);                                     // a lick every 0.1 s, then the energy
            var licks = UnityEngine.Object.FindObjectsOfType<ScriptableAnimationAction>();
            Assert.Equal(corpses.Select(c => c.Transform.position.x).OrderBy(x => x), licks.Select(l => l.transform.position.x).OrderBy(x => x));
            Assert.InRange(player.Stamina, 0f, 0.02f);
            foreach (var lick in licks) AnimationEvent(lick, "InvokeAction");
            Assert.Equal(2, FMODUnity.RuntimeManager.PlayedOneShots.Skip(sounds).Count(s => s.Path == "event:/SFX/Characters/Skam/Eat"));
            Harness.Frames(30);
            Assert.True(corpses.All(c => c != null));               // feeding leaves the bodies

            AnimationEvent(player, "EVENT_MASS_ASSIMILATE");
            Harness.Frames(15);
            foreach (var lick in UnityEngine.Object.FindObjectsOfType<ScriptableAnimationAction>().Except(licks)) AnimationEvent(lick, "InvokeAction");
            Harness.Frames(30);
            Assert.True(corpses.All(c => c == null));               // faded out and gone
        }
    }
}
