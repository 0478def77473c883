using System;
using System.IO;
using System.Linq;
using ElroMex.Components;
using ElroMex.Interactables;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace ElroMex.Tests
{
    // J21-J26 in the level: a guard patrols around x 6, a sentry holds its post at x 12 (facing the
    // patrol, inside a guards-only area), the player starts at x -12.
    public class AwarenessTests : IDisposable
    {
        // An exception in a game callback or a fixed-step system fails the test instead of being logged.
        public AwarenessTests() { EngineLoop.ThrowExceptions = true; }

        public void Dispose() { EngineLoop.ThrowExceptions = false; }

        static EntityManager Manager => World.DefaultGameObjectInjectionWorld.EntityManager;

        static Enemy Guard(string name) => UnityEngine.Object.FindObjectsOfType<Enemy>().First(e => e.Transform.name == name);

        static bool Has<T>(Character c) => Manager.HasComponent<T>(c.Entity);

        static T Get<T>(Character c) where T : struct, IComponentData => Manager.GetComponentData<T>(c.Entity);

        static void Set<T>(Character c, T data) where T : struct, IComponentData => Manager.SetComponentData(c.Entity, data);

        // Holds the key until the player has walked past x (or the frames run out).
        static void Walk(Key key, float x)
        {
            var player = PlayerController.Instance;
            Keyboard.current.Press(key);
            Harness.Until(600, () => key == Key.D ? player.Transform.position.x > x : player.Transform.position.x < x);
            Keyboard.current.Release(key);
        }

        static float SuspicionOf(Character guard, Character target)
        {
            var buffer = Manager.GetBuffer<Suspicion>(guard.Entity);
            return Suspicion.Get(ref buffer, target.Entity).Value;
        }

        // Walks the player right until a guard has it as its target, letting go within 3 of a guard (bodies pass each
        // other, so it stops short of the guard, not inside it); that guard.
        static Enemy WalkRightUntilAGuardTargetsThePlayer()
        {
            Keyboard.current.Press(Key.D);
            Enemy guard = null;
            var enemies = UnityEngine.Object.FindObjectsOfType<Enemy>();
            Assert.True(Harness.Until(600, () =>
            {
                if (enemies.Any(e => math.abs(e.Transform.position.x - PlayerController.Instance.Transform.position.x) < 3f)) Keyboard.current.Release(Key.D);
                return (guard = enemies.FirstOrDefault(e => Has<TargetData>(e))) != null;
            }));
            Keyboard.current.Release(Key.D);
            return guard;
        }

        // ---- J21 sight and target acquisition ----

        [Fact]
        public void J21_AGuardThatSeesThePlayerTargetsItAndLosesItWhenItVanishes()
        {
            Harness.Boot(8);
            var player = PlayerController.Instance;
            var guard = WalkRightUntilAGuardTargetsThePlayer();

            Assert.Equal(player.Entity, Get<TargetData>(guard).Value);
            Assert.True(Get<Alerted>(guard).Duration > 85f);
            Assert.True(Has<SightedEnemy>(guard) && Has<LastKnownTargetLocationData>(guard));
            Assert.True(SuspicionOf(guard, player) >= 1f);
            Assert.Contains(Harness.All<SoundNotification>(), s => s.Owner == guard.Entity && s.Range == 20f && s.Target.Value == player.Entity);

            // While it is in sight the HUD shows the line-of-sight icon.
            Assert.True(Harness.Until(60, () => UnityEngine.Object.FindObjectOfType<Lifebar>().LosState == 1));

            // What the vanish ability's animation event calls: the guard drops its target and plans a search.
            player.EVENT_GO_INVISIBLE();
            Assert.True(Harness.Until(120, () => !Has<TargetData>(guard)));
            Assert.True(Has<NeedPlan>(guard) || Has<SearchPlan>(guard));
        }

        [Fact]
        public void J21_AGuardThatSeesADeadAllyWarnsAndStopsToThink()
        {
            Harness.Boot(8);
            var guard = Guard("Guard");
            var sentry = Guard("Sentry");
            Harness.Frames(5);
            // What falling off the map does to a character.
            sentry.OnHitReceived(9999f, 0f, Vector2.zero, sentry);

            // The patrol walks toward the sentry's post and sees the body.
            Assert.True(Harness.Until(300, () => Has<WitnessedDead>(guard)));
            Assert.True(Get<CharacterData>(sentry).health <= 0f);
            Assert.True(Has<Thinking>(guard));
            Assert.False(Has<TargetData>(guard));
        }

        // A berserk's first frame without a target can be the frame a guard picks the nearer of two hostiles.
        [Fact]
        public void J21_AGuardPickingBetweenTwoTargetsLeavesABerserksPickAlone()
        {
            Harness.Boot(8);
            var player = PlayerController.Instance;
            var guard = Guard("Guard");
            var sentry = Guard("Sentry");
            var ahead = new Vector3(guard.Facing.Value, 0f, 0f);
            player.Transform.position = guard.Transform.position + 2.5f * ahead;
            sentry.Transform.position = guard.Transform.position + 5f * ahead;
            Harness.Frames(3);
            // The sentry turns berserk on the player's side, and the guard already suspects both to the full.
            Set(sentry, new Team { Value = TEAM.MONSTER });
            Manager.AddComponentData(sentry.Entity, new Berserk());
            var buffer = Manager.GetBuffer<Suspicion>(guard.Entity);
            buffer.Add(new Suspicion { Target = player.Entity, Value = 1f, Cooldown = 5f });
            buffer.Add(new Suspicion { Target = sentry.Entity, Value = 1f, Cooldown = 5f });
            Set(guard, new SuspicionData { Value = 1f, Cooldown = 5f });
            // Both stand in plain sight.
            Set(sentry, new Visibility { Value = VISIBILITY.NORMAL });
            Set(player, new Visibility { Value = VISIBILITY.NORMAL });
            Assert.True(Harness.Until(8, () => Has<TargetData>(guard)));
            Harness.Frames(1);
            Assert.Equal(player.Entity, Get<TargetData>(guard).Value);
            Assert.Equal(guard.Entity, Get<TargetData>(sentry).Value);      // not itself
        }

        // ---- J22 awareness ----

        [Fact]
        public void J22_WhenTheGuardSpotsThePlayerTheSentryThatHearsItGrowsAlertAndWatches()
        {
            Harness.Boot(8);
            var player = PlayerController.Instance;
            var guard = Guard("Guard");
            var sentry = Guard("Sentry");
            // The sentry guards its area: only guards may enter.
            Harness.Frames(1);
            var restrict = typeof(Enemy).Assembly.GetType("ElroMex.Components.RestrictArea");
            Assert.True(Manager.HasComponent(sentry.Entity, restrict));
            Assert.False(Manager.HasComponent(guard.Entity, restrict));

            // The player stops where the patrol sees it and the sentry (10 units of sight) does not.
            Walk(Key.D, 0f);
            Assert.True(Harness.Until(900, () => Has<TargetData>(guard)));
            Assert.Equal(0f, SuspicionOf(sentry, player));

            // The guard's shout makes the sentry suspect the player, alerts it and sets it watching.
            Assert.True(Harness.Until(180, () => Has<Alerted>(sentry) && Has<Objective>(sentry)));
            Assert.True(SuspicionOf(sentry, player) >= 0.5f);
            Assert.True(Get<Alertness>(sentry).Value >= 0.9f);
            var watch = Get<Objective>(sentry);
            Assert.True(watch.Type.HasFlag(OBJECTIVETYPE.FOLLOW_FOR_DURATION) || watch.Type.HasFlag(OBJECTIVETYPE.WATCH_LOCATION));
            Assert.False(Has<TargetData>(sentry));
            // Every activity is handled once.
            Assert.Empty(Harness.All<SuspiciousActivity>());
        }

        [Fact]
        public void J22_AlertnessPastTheThresholdAlertsAndOtherwiseDecaysAfterItsCooldown()
        {
            Harness.Boot(8);
            var sentry = Guard("Sentry");
            var guard = Guard("Guard");
            var player = PlayerController.Instance;
            Harness.Frames(2);
            Set(sentry, new Alertness { Value = 1.2f });
            Set(guard, new Alertness { Value = 0.5f, Cooldown = 0.5f });
            var buffer = Manager.GetBuffer<Suspicion>(guard.Entity);
            Suspicion.Save(ref buffer, -1, new Suspicion { Target = player.Entity, Value = 0.6f, Cooldown = 0.5f });

            Harness.Frames(3);
            Assert.Equal(30f, Get<Alerted>(sentry).Duration, 0);
            Assert.Equal(0.9f, Get<Alertness>(sentry).Value, 3);
            // Inside its cooldown nothing decays.
            Assert.Equal(0.5f, Get<Alertness>(guard).Value, 3);
            Assert.Equal(0.6f, SuspicionOf(guard, player), 3);

            Harness.Frames(120);
            Assert.False(Has<Alerted>(guard));
            Assert.InRange(Get<Alertness>(guard).Value, 0.4f, 0.49f);
            Assert.InRange(SuspicionOf(guard, player), 0.5f, 0.59f);
            Assert.Equal(SuspicionOf(guard, player), Get<SuspicionData>(guard).Value, 3);
        }

        [Fact]
        public void J22_ANoiseAlarmsTheGuardsInRangeOnlyAndAnUnknownRangeParameterIsReported()
        {
            Harness.Boot(8);
            var guard = Guard("Guard");
            var sentry = Guard("Sentry");
            var player = PlayerController.Instance;
            Harness.Frames(2);
            // A suspicious noise of range 5 from the player's spot: the guard at x 6 hears nothing.
            player.EVENT_PLAY_AUDIO(new FMODAudioEvent.Data { eventName = "event:/SFX/Crate_Break", alertType = FMODAudioEvent.Data.AlertSourceType.STATIC_RANGE, staticAlertRange = 5f, isSuspicious = true });
            // A range taken from a character audio parameter the player does not have: no noise, an error.
            var log = new StringWriter();
            var console = Console.Out;
            Console.SetOut(log);
            try { sentry.EVENT_PLAY_AUDIO(new FMODAudioEvent.Data { eventName = "event:/SFX/Crate_Break", alertType = FMODAudioEvent.Data.AlertSourceType.DYNAMIC_RANGE, staticAlertRange = 10f, dynamicAlertRange = "Loudness", isSuspicious = true }); }
            finally { Console.SetOut(console); }
            Assert.Contains("PARAMETER \"Loudness\" DOES NOT EXIST", log.ToString());
            Assert.Single(Harness.All<SoundNotification>());

            Harness.Frames(60);
            Assert.Empty(Harness.All<SoundNotification>());
            Assert.Equal(0f, Get<Alertness>(guard).Value);

            // The same noise with the range to reach the guard.
            player.EVENT_PLAY_AUDIO(new FMODAudioEvent.Data { eventName = "event:/SFX/Crate_Break", alertType = FMODAudioEvent.Data.AlertSourceType.STATIC_RANGE, staticAlertRange = 30f, isSuspicious = true });
            Assert.True(Harness.Until(60, () => Get<Alertness>(guard).Value > 0f));
            Assert.True(Has<LastKnownTargetLocationData>(guard));
            Assert.Equal(-12f, Get<LastKnownTargetLocationData>(guard).Position.x, 0);
        }

        // ---- J23 guard chatter ----

        [Fact]
        public void J23_TheSentryGreetsThePassingPatrolWhichAnswersAfterAPause()
        {
            Harness.Boot(8);
            var guard = Guard("Guard");
            var sentry = Guard("Sentry");
            Assert.True(Harness.Until(1200, () => Harness.All<Greeting>().Length > 0));

            var greeting = Harness.All<Greeting>().Single();
            Assert.Equal(guard.Entity, greeting.From);
            Assert.Equal(sentry.Entity, greeting.To);
            Assert.Equal(1.25f, Harness.All<CooldownData>().Max(c => c.Duration), 1);
            Assert.True(Has<VoiceCooldown>(sentry));
            var greeted = Manager.GetBuffer<Greeted>(sentry.Entity);
            Assert.Equal(guard.Entity, greeted[0].Who);
            Assert.Equal(0, greeted[0].Responded);

            // The reply comes when the greeting's cooldown runs out; both remember it.
            Assert.True(Harness.Until(120, () => Harness.All<Greeting>().Length == 0));
            Assert.Equal(1, Manager.GetBuffer<Greeted>(sentry.Entity)[0].Responded);
            Assert.Equal(sentry.Entity, Manager.GetBuffer<Greeted>(guard.Entity)[0].Who);
        }

        [Fact]
        public void J23_APursuingGuardCallsOutAndSummonsAllies()
        {
            Harness.Boot(8);
            var player = PlayerController.Instance;
            var guard = Guard("Guard");
            Walk(Key.D, 0f);
            Assert.True(Harness.Until(900, () => Has<TargetData>(guard)));

            // The player keeps 9-13 units ahead, so the guard runs flat out for many seconds.
            SoundNotification call = default;
            Assert.True(Harness.Until(1200, () =>
            {
                float gx = guard.Transform.position.x, ahead = math.sign(player.Transform.position.x - gx) * 13f;
                if (math.abs(player.Transform.position.x - gx) < 9f)
                    player.Transform.position = new Vector3(math.abs(gx + ahead) > 19f ? gx - ahead : gx + ahead, 1f, 0f);
                // A call-out marks where the target is (a sighting marks where the guard stood).
                call = Harness.All<SoundNotification>().FirstOrDefault(s => s.Owner != Entity.Null && math.abs(s.LastKnownLocation.Position.x - player.Transform.position.x) < 1f);
                return call.Owner != Entity.Null;
            }));
            Assert.Equal(player.Entity, call.Target.Value);
            Assert.Equal(20f, call.Range);
            Assert.Equal(SoundNotification.FLAGS.SUSPICIOUS | SoundNotification.FLAGS.ALERT, call.Flags);
            var caller = UnityEngine.Object.FindObjectsOfType<Enemy>().Single(e => e.Entity == call.Owner);
            Assert.InRange(Get<VoiceCooldown>(caller).Value, 2.9f, 6f);
            // The call lives 1.5 s (a frame of it has passed).
            Assert.Contains(Harness.All<CooldownData>(), c => c.Duration > 1.45f && c.Duration <= 1.5f);
        }

        // ---- J24 morale ----

        [Fact]
        public void J24_VanishingBeforeTheGuardBreaksItsMoraleAndItRunsToRaiseTheAlarm()
        {
            // The skill tree's Vanish, bound to the left shift + jump slot (key 3).
            ProgressionSelections.Abilities[0][2] = Resources.Load<AbilityData>("Abilities/Prisoner/Prisoner_Vanish");
            try
            {
                Harness.Boot(8);
                // The bell's last ring, as at a fresh start (a static that other tests' rings leave behind).
                MoraleSystem.m_LastAlarmSounded = -20f;
                var guard = Guard("Guard");
                var player = PlayerController.Instance;
                // The cast plays the vanish clip, whose event turns the player invisible halfway (30 frames); it walks up unseen
                // and is put on the raised platform (x -5.5..1.5, top 4), from where the guard below sees it (a line from its
                // root to the guard's, each 1 above the feet).
                Harness.Press(Key.Digit3, 1, settle: 31);
                Assert.True(player.IsInvisible);
                Walk(Key.D, 0f);
                player.Transform.position = new Vector3(-0.25f, 5f, 0f);

                // Each vanish the guard sees costs it 20 morale, scaled by its bravery (0.6): 16, less what
                // the two guards' auras give back meanwhile (4 a second). Unseen ones cost nothing.
                for (int i = 0; i < 30 && !Has<Terrified>(guard); i++)
                {
                    Harness.Press(Key.Digit3, 1, settle: 27);
                    float before = Get<Morale>(guard).Value;
                    Harness.Frames(6);
                    Assert.Empty(Harness.All<MoraleEvent>());
                    float now = Get<Morale>(guard).Value;
                    Assert.True(now >= before || (before - now > 13.9f && before - now < 16.1f) || now <= 2f, before + " -> " + now);
                    Harness.Frames(30);   // the clip ends, back to Idle, ready for the next cast
                }
                Assert.True(Has<Terrified>(guard));
                Assert.True(Get<Terrified>(guard).Duration > 5f);

                var bell = UnityEngine.Object.FindObjectOfType<AlarmBell>().GetComponent<GameObjectEntity>().Entity;
                // Ordered to the bell once done with what it was at (here it may be watching where it last saw the player).
                Assert.True(Harness.Until(600, () => Has<Objective>(guard) && Get<Objective>(guard).Type.HasFlag(OBJECTIVETYPE.RAISE_ALARM)));
                var run = Get<Objective>(guard);
                Assert.True(run.Type.HasFlag(OBJECTIVETYPE.RAISE_ALARM | OBJECTIVETYPE.RUN | OBJECTIVETYPE.MUST_BE_READY));
                Assert.Equal(bell, run.Entity);
                // It runs to the bell (x -16), ready in its animator's Idle or Run, and rings it.
                Assert.True(Harness.Until(1200, () => MoraleSystem.m_LastAlarmSounded > 0f));
                Assert.InRange(guard.Transform.position.x, -18f, -14f);
            }
            finally { ProgressionSelections.Abilities[0][2] = null; }
        }

        [Fact]
        public void J24_ACorneredTerrifiedGuardMakesALastStand()
        {
            Harness.Boot(8);
            var sentry = Guard("Sentry");
            // The player comes up to the sentry, who faces it with the wall behind.
            Walk(Key.D, 5.5f);
            Assert.True(Harness.Until(300, () => Has<TargetData>(sentry)));
            // An aggressive sentry (as its PersonalityComponent would roll it) with no morale left.
            var personality = Get<Personality>(sentry);
            personality.Aggression = 0.8f;
            Set(sentry, personality);
            Set(sentry, new Morale { Value = 0f });
            // What the morale-test animation event calls: the test fails, the sentry is terrified.
            sentry.EVENT_MORALE_TEST();
            Assert.True(Harness.Until(60, () => Has<Terrified>(sentry)));
            // With nowhere to flee it stands its ground: terror gone, morale full.
            Assert.True(Harness.Until(120, () => !Has<Terrified>(sentry)));
            Assert.True(Get<Morale>(sentry).Value >= 99f);
        }

        [Fact]
        public void J24_AnAuraSlowlyRestoresTheMoraleOfAlliesInRange()
        {
            Harness.Boot(8);
            var guard = Guard("Guard");
            var sentry = Guard("Sentry");
            Harness.Frames(2);
            Set(guard, new Morale { Value = 50f });
            Set(sentry, new Morale { Value = 50f });
            Harness.Frames(60);
            // A second of the two guards' auras (2 a second each, range 10) reaching both of them; the
            // player's aura lifts only its own team.
            Assert.InRange(Get<Morale>(sentry).Value, 53.5f, 54.5f);
            Assert.InRange(Get<Morale>(guard).Value, 53.5f, 54.5f);
        }

        [Fact]
        public void J24_ADeathInSightFrightensTheAlliesWhoSeeIt()
        {
            Harness.Boot(8);
            var guard = Guard("Guard");
            var sentry = Guard("Sentry");
            Harness.Frames(2);
            Assert.Equal(100f, Get<Morale>(sentry).Value);

            // The sentry, facing left, watches the patrol die: 20 morale, scaled by its bravery.
            guard.OnHitReceived(9999f, 0f, Vector2.zero, PlayerController.Instance);
            Harness.Frames(3);   // the event waits out its cooldown (0.033 s) before it is read
            float loss = 20f * math.lerp(2f, 0f, Get<Personality>(sentry).Bravery);
            Assert.InRange(100f - Get<Morale>(sentry).Value, loss - 0.5f, loss + 0.5f);
        }

        // ---- J25 patrol ----

        [Fact]
        public void J25_ThePatrolWalksToTheEndOfItsRangeTurnsAndPauses()
        {
            Harness.Boot(8);
            var guard = Guard("Guard");
            Harness.Frames(5);
            Assert.Equal(1f, Get<JoystickData>(guard).Value.x);
            // Past half its range (2 units from x 6) it turns and stands a while.
            Assert.True(Harness.Until(120, () => Has<PausePatrolData>(guard)));
            Assert.True(guard.Transform.position.x > 8f);
            Assert.Equal(-1f, Get<PatrolData>(guard).direction);
            Assert.Equal(0f, Get<JoystickData>(guard).Value.x);
            Assert.InRange(Get<PausePatrolData>(guard).timeRemaining, 0f, 5f);

            Assert.True(Harness.Until(320, () => !Has<PausePatrolData>(guard)));
            Harness.Frames(5);
            Assert.True(Get<JoystickData>(guard).Value.x <= -0.75f);
            Assert.True(Harness.Until(300, () => Has<PausePatrolData>(guard)));
            Assert.True(guard.Transform.position.x < 4f);
            Assert.Equal(1f, Get<PatrolData>(guard).direction);
        }

        [Fact]
        public void J25_AGuardKnockedOntoAnotherPlatformHeadsBackToItsOrigin()
        {
            Harness.Boot(8);
            var guard = Guard("Guard");
            Harness.Frames(2);
            // Thrown onto the ledge (x -11..-7, top 5).
            guard.Transform.position = new Vector3(-9f, 6f, 0f);
            Assert.True(Harness.Until(120, () => Has<Objective>(guard)));
            var back = Get<Objective>(guard);
            Assert.True(back.Type.HasFlag(OBJECTIVETYPE.GOTO));
            Assert.Equal(6f, back.Position.x, 1);
            Assert.Equal(0, back.Location.platformId);
        }

        // ---- J26 close combat ----

        [Fact]
        public void J26_AGuardClosesInOnItsTargetAndStrikesWhenInReach()
        {
            Harness.Boot(8);
            var player = PlayerController.Instance;
            var guard = WalkRightUntilAGuardTargetsThePlayer();

            // It walks toward the player...
            Assert.True(Harness.Until(300, () => Has<AttackCooldown>(guard)));
            // ...and strikes with the move whose reach fits: its cooldown is rolled within the move's bounds.
            var moves = Manager.GetBuffer<AttackData>(guard.Entity);
            var used = Enumerable.Range(0, moves.Length).Select(i => moves[i]).Where(m => m.cooldown > 0f).ToArray();
            Assert.Single(used);
            Assert.InRange(used[0].cooldown, used[0].minCooldown - 0.1f, used[0].maxCooldown);
            Assert.Equal(used[0].attackDuration, Get<AttackCooldown>(guard).Duration, 1);
            float distance = math.abs(guard.Transform.position.x - player.Transform.position.x);
            Assert.True(distance <= used[0].maxDistance + player.CombatSize + 1f, "struck from " + distance);
            // A blow lands: the attack box a swing feeds takes the player's health.
            Assert.True(Harness.Until(300, () => player.Health < player.MaxHealth));

            // Both guards on the player: they take ranks, the nearer one the front row.
            var guards = new[] { Guard("Guard"), Guard("Sentry") };
            Assert.True(Harness.Until(300, () => guards.All(g => Has<TargetData>(g) && Get<RankData>(g).row >= 0)));
            var nearer = guards.OrderBy(g => math.abs(g.Transform.position.x - player.Transform.position.x)).ToArray();
            Assert.Equal(0, Get<RankData>(nearer[0]).row);
            Assert.Equal(1, Get<RankData>(nearer[1]).row);
            // Its footing steps toward its lane while it keeps standing on the floor.
            Assert.True(Harness.Until(60, () => nearer[0].Footing > 0f));
            Harness.Frames(60);
            Assert.True(nearer[0].Transform.position.y > 0.99f && nearer[0].Health > 0f);
        }

        [Fact]
        public void J26_TheRearRankGuardsHeavySwungFromItsStanceLands()
        {
            Harness.Boot(8);
            var player = PlayerController.Instance;
            player.Health = player.MaxHealth = 1000f; // it outlasts both guards' blows
            Walk(Key.D, 2f);
            var front = Guard("Guard");
            var rear = Guard("Sentry");

            // Ranked on the player's side, the rear guard starts a heavy from its stance (2.5 plus the player's size).
            Func<Enemy, bool> heavy = g => g.CurrentAnimatorStateID() == Character.State.HeavyAttack0;
            Func<float> distance = () => math.abs(rear.Transform.position.x - player.Transform.position.x);
            bool swinging = true;
            Assert.True(Harness.Until(900, () =>
            {
                bool starts = heavy(rear) && !swinging;
                swinging = heavy(rear);
                return starts && Get<RankData>(rear).row == 1 && distance() < 3.55f;
            }));
            Assert.Equal(0, Get<RankData>(front).row);
            Assert.True(distance() > 3.3f, "swung from " + distance());
            // It lands: the player's health falls while the rear guard's attack box, not the front guard's, is live.
            float health = player.Health;
            Assert.True(Harness.Until(60, () => !heavy(rear) || player.Health < health));
            Func<Enemy, bool> striking = g => g.GetComponent<HitboxManager>().Hitboxes[ElroMex.Example.Scenes.AttackBox].Collider.enabled;
            Assert.True(striking(rear) && !striking(front), "the rear guard's heavy lands, the front guard standing by");
        }

        [Fact]
        public void J26_TheHuntressTakesUpHerCrossbowAndShootsFromAfar()
        {
            Harness.Boot(8);
            var player = PlayerController.Instance;
            Enemy huntress = null;
            EngineLoop.Build(() => huntress = ElroMex.Example.Scenes.NewHuntress(-3f));
            Harness.Frames(3);
            // What the Outro state's behaviour calls when her change of form ends.
            huntress.ChangeLoadout();
            Assert.Equal(10f, huntress.m_CombatDistance);
            // As her sight would leave it: the player, 9 units off, is her target.
            Manager.AddComponentData(huntress.Entity, new TargetData(player.Entity));
            Assert.True(Harness.Until(60, () => Has<AttackCooldown>(huntress)));

            // Beyond the sword's reach she shoots the bolt her controller adds (1-50 units), its cooldown rolled in [0.5, 2).
            var moves = Manager.GetBuffer<AttackData>(huntress.Entity);
            Assert.Equal(1, moves.Length);
            Assert.Equal(INPUTFLAG.BASICATTACK, moves[0].input);
            Assert.Equal(50f, moves[0].maxDistance);
            Assert.InRange(moves[0].cooldown, 0.45f, 2f);

            // Back to the sword: its two moves return, ready.
            huntress.ChangeLoadout();
            moves = Manager.GetBuffer<AttackData>(huntress.Entity);
            Assert.Equal(new[] { 1f, 2.5f }, Enumerable.Range(0, moves.Length).Select(i => moves[i].maxDistance));
            Assert.All(Enumerable.Range(0, moves.Length), i => Assert.Equal(0f, moves[i].cooldown));
        }

        [Fact]
        public void J26_TheHuntressLetsGoOfATargetThatIsGone()
        {
            Harness.Boot(8);
            Enemy huntress = null;
            EngineLoop.Build(() => huntress = ElroMex.Example.Scenes.NewHuntress(-3f));
            Harness.Frames(3);
            var sentry = Guard("Sentry");
            Manager.AddComponentData(huntress.Entity, new TargetData(sentry.Entity));
            Harness.Frames(3);
            UnityEngine.Object.Destroy(sentry.transform.parent.gameObject);   // removed from the level while targeted
            Harness.Frames(30);
            Assert.False(Has<TargetData>(huntress));
        }
    }
}
