using System;
using System.Linq;
using ElroMex.Components;
using ElroMex.Example;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using Xunit;

namespace ElroMex.Tests
{
    // J27-J32: objectives and search plans, navigation, scent tracking, AI actuation, the lieutenant
    // and player two, in the level (scene 8; scene 12 adds the lieutenant).
    public class NavigationTests
    {
        EntityManager em;

        Enemy Boot(int scene = Scenes.GameScene, string name = "Guard")
        {
            Harness.Boot(scene);
            Harness.Frames(3);
            var enemy = UnityEngine.Object.FindObjectsOfType<Enemy>().First(e => e.Transform.name == name);
            enemy.GetEntity(out _, out em);
            return enemy;
        }

        static Entity E(Character c) { c.GetEntity(out var e, out _); return e; }

        // The path of the speech line a character voiced last, or null before its first.
        static string Voiced(Character speaker)
        {
            var speech = Harness.Field<System.Collections.Generic.Dictionary<FMODAudioEvent.Data.AudioCategory, (int, FMOD.Studio.EventInstance)>>(speaker, "m_AudioEvents");
            if (!speech.TryGetValue(FMODAudioEvent.Data.AudioCategory.SPEECH, out var voice)) return null;
            voice.Item2.getDescription(out var line);
            line.getPath(out var path);
            return path;
        }

        static Location At(float x, float y) => NavigationDataGenerator.instance.GetLocation(new float2(x, y), Location.Null);

        [Fact]
        public void J27_ScriptedGotoSteersTheGuardThereThenItsSearchPlanIsDispatched()
        {
            var guard = Boot();
            var goal = new GameObject("Goal").transform;
            var scripted = guard.gameObject.AddComponent<ScriptedObjectiveComponent>();
            var trigger = typeof(ScriptedObjectiveComponent).GetField("m_ObjectiveTrigger", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            trigger.SetValue(scripted, Enum.ToObject(trigger.FieldType, 1)); // ON_SPAWN
            Scenes.SetField(scripted, "m_Objective", new UnitObjective { type = OBJECTIVETYPE.GOTO | OBJECTIVETYPE.SEARCH_AREA, location = goal, distance = 2f });
            Harness.Frames(2);

            Assert.Equal(OBJECTIVETYPE.GOTO | OBJECTIVETYPE.SEARCH_AREA, em.GetComponentData<Objective>(E(guard)).Type);
            Assert.True(em.GetComponentData<JoystickData>(E(guard)).Value.x < 0f);

            // On arrival the objective completes; its search follow-up plans a search, and the plan's
            // first step (watch the spot) is handed out while the other three wait.
            Assert.True(Harness.Until(300, () => em.HasComponent<SearchPlan>(E(guard)) && em.HasComponent<Objective>(E(guard))));
            Assert.InRange(guard.Transform.position.x, -0.5f, 2.5f);
            Assert.True(em.GetComponentData<Objective>(E(guard)).Type.HasFlag(OBJECTIVETYPE.WATCH_LOCATION));
            Assert.Equal(3, em.GetBuffer<SearchPlan>(E(guard)).Length);
            Assert.False(em.HasComponent<NeedPlan>(E(guard)));
        }

        [Fact]
        public void J27_MinionBeyondRangeHeadsForItsMasterWhoCentresItsPatrol()
        {
            var guard = Boot();
            var master = PlayerController.Instance;
            int alive = Enemy.AliveCount;
            guard.gameObject.AddComponent<MinionComponent>().Value = new MinionData { Master = E(master), MaxRange = 5f };
            Harness.Frames(2);

            Assert.Equal(alive - 1, Enemy.AliveCount);
            var objective = em.GetComponentData<Objective>(E(guard));
            Assert.Equal(OBJECTIVETYPE.GOTO, objective.Type);
            Assert.Equal(em.GetComponentData<Location>(E(master)), objective.Location);
            Assert.Equal(-12f, objective.Position.x, 1);
            Assert.Equal(-12f, em.GetComponentData<PatrolData>(E(guard)).origin.x, 1);
        }

        // Following a target that is gone, 3 to 10 units away: the order is dropped and the other
        // guards' orders still run (the sentry's short wait completes).
        [Fact]
        public void J27_AFollowOrderOnAGoneTargetIsDroppedAndTheOtherOrdersRunOn()
        {
            var guard = Boot();
            var sentry = UnityEngine.Object.FindObjectsOfType<Enemy>().First(e => e.Transform.name == "Sentry");
            var gone = em.CreateEntity();
            em.DestroyEntity(gone);
            em.AddComponentData(E(guard), new Objective { Type = OBJECTIVETYPE.FOLLOW_FOR_DURATION, Entity = gone, Position = new float2(guard.Transform.position.x - 6f, 0f), Location = Location.Null, Distance = 1f, Duration = 30f });
            em.AddComponentData(E(sentry), new Objective { Type = OBJECTIVETYPE.WAIT_FOR_DURATION, Duration = 0.01f });
            Harness.Frames(3);
            Assert.False(em.HasComponent<Objective>(E(guard)));
            Assert.False(em.HasComponent<Objective>(E(sentry)));
        }

        // An order with a break on aggro that ends with no target in sight keeps the follow-up that a target would
        // have cancelled (here terror): broken by restored morale, a watch run out, a follow run out.
        [Fact]
        public void J27_AnOrderThatEndsWithoutATargetKeepsItsTerrorFollowUp()
        {
            var guard = Boot();
            var sentry = UnityEngine.Object.FindObjectsOfType<Enemy>().First(e => e.Transform.name == "Sentry");
            const OBJECTIVETYPE terror = OBJECTIVETYPE.BREAK_IF_AGGRO | OBJECTIVETYPE.BECOME_TERRIFIED;
            var orders = new[]
            {
                new Objective { Type = terror | OBJECTIVETYPE.WAIT_FOR_DURATION | OBJECTIVETYPE.BREAK_IF_MORALE_RESTORED, Duration = 30f },
                new Objective { Type = terror | OBJECTIVETYPE.WATCH_LOCATION, Duration = 0.05f },
                new Objective { Type = terror | OBJECTIVETYPE.FOLLOW_FOR_DURATION, Entity = E(sentry), Duration = 0.05f },
            };
            foreach (var order in orders)
            {
                var objective = order;
                objective.Position = new float2(guard.Transform.position.x, 0f);
                objective.Location = Location.Null;
                objective.Distance = 1f;
                objective.FloatValue = 30f;
                em.AddComponentData(E(guard), objective);
                Assert.True(Harness.Until(10, () => em.HasComponent<Terrified>(E(guard))), order.Type.ToString());
                em.RemoveComponent<Terrified>(E(guard));
                em.SetComponentData(E(guard), new Morale { Value = 100f });
                if (em.HasComponent<Objective>(E(guard))) em.RemoveComponent<Objective>(E(guard));
            }
        }

        [Fact]
        public void J28_GuardOnTheLedgeDropsToTheGroundThroughTravelAndEntryData()
        {
            var guard = Boot();
            guard.Transform.position = new Vector3(-13f, 6f, 0f);
            Harness.Frames(3);
            Assert.Equal(new Location(1, 2), em.GetComponentData<Location>(E(guard)));

            em.AddComponentData(E(guard), Objective.GoTo(new float2(-7f, 0f), At(-7f, 0f)));
            Assert.True(Harness.Until(30, () => em.HasComponent<TravelData>(E(guard))));
            var travel = em.GetComponentData<TravelData>(E(guard));
            Assert.Equal(NavigationDataGenerator.Entry.Method.FALL, travel.method);
            Assert.Equal(new Location(1, 4), travel.origin);
            Assert.Equal(new Location(0, 10), travel.dest);

            Assert.True(Harness.Until(120, () => em.HasComponent<EntryData>(E(guard))));
            Assert.True(Harness.Until(240, () => !em.HasComponent<EntryData>(E(guard)) && em.GetComponentData<Location>(E(guard)).platformId == 0));
            Assert.True(Harness.Until(240, () => !em.HasComponent<Objective>(E(guard))));
            Harness.Frames(60);
            Assert.Equal(1f, guard.Transform.position.y, 1);
        }

        [Fact]
        public void J28_GuardBelowTheLedgeWalksToTheLinkAndJumps()
        {
            var guard = Boot();
            guard.Transform.position = new Vector3(-4f, 1f, 0f);
            Harness.Frames(2);
            em.AddComponentData(E(guard), Objective.GoTo(new float2(-13f, 5f), At(-13f, 5f)));

            Assert.True(Harness.Until(30, () => em.HasComponent<TravelData>(E(guard))));
            Assert.Equal(new Location(0, 12), em.GetComponentData<TravelData>(E(guard)).origin);
            Assert.True(Harness.Until(240, () => em.HasComponent<EntryData>(E(guard)) && guard.InputState.HasFlag(INPUTFLAG.JUMP)));
            Assert.Equal(NavigationDataGenerator.Entry.Method.JUMP, em.GetComponentData<EntryData>(E(guard)).method);
            Assert.Equal(-7f, guard.Transform.position.x, 0);
            Assert.True(guard.JumpVector.x < 0f && guard.JumpVector.y >= 0.3f);
            // The jump clip's event throws it up and over: it leaves the ground and lands on the ledge (top y 5).
            Assert.True(Harness.Until(60, () => guard.Transform.position.y > 2f));
            Assert.True(Harness.Until(240, () => guard.Grounded && em.GetComponentData<Location>(E(guard)).platformId == 1));
            Assert.Equal(6f, guard.Transform.position.y, 1);
        }

        [Fact]
        public void J28_ObjectiveOnAPlatformWithNoRouteIsDropped()
        {
            // The ledge's links are cleared, as the editor's clear_links marker does, and the paths baked again.
            var guard = Boot();
            var nav = NavigationDataGenerator.instance;
            for (int tile = 0; tile < 5; tile++) nav.ClearEntries(new Location(1, tile));
            nav.CalculateAllPaths();
            Assert.Null(nav.Platforms[0].pathTo[1]);

            em.AddComponentData(E(guard), Objective.GoTo(new float2(-13f, 5f), At(-13f, 5f)));
            Assert.True(Harness.Until(20, () => !em.HasComponent<Objective>(E(guard))));
            Assert.False(em.HasComponent<TravelData>(E(guard)));
            Assert.True(em.HasComponent<VoiceCooldown>(E(guard)));
        }

        [Fact]
        public void J28_RegeneratedDataKeepsTheLastRunOfTilesAndRoutesByTheFirstHop()
        {
            Boot();
            var nav = NavigationDataGenerator.instance;
            nav.startY = 2f; nav.endY = 3f;                  // one row: the ground is the run the scan ends on
            nav.RegenerateTileData(true, true);
            Assert.Single(nav.Platforms);
            nav.startY = 0f; nav.endY = 12f;
            nav.RegenerateTileData(true, true);
            Assert.Equal(4, nav.Platforms.Count);
            // Every stored route starts with a link that leaves its own platform.
            foreach (var platform in nav.Platforms)
                Assert.All(platform.pathTo, entry => Assert.True(entry == null || platform.adjacent.Contains(entry)));
        }

        [Fact]
        public void J28_CharactersAreLocatedAndVisibilityFollowsALightModifier()
        {
            var guard = Boot();
            var player = PlayerController.Instance;
            Assert.Equal(new Location(0, 25), em.GetComponentData<Location>(E(guard)));   // x 6 on tiles from x -19
            Assert.Equal(new Location(0, 7), em.GetComponentData<Location>(E(player)));   // x -12
            Harness.Frames(8);
            Assert.Equal(VISIBILITY.NORMAL, em.GetComponentData<Visibility>(E(player)).Value);

            // A lamp beside the player lifts its tile's NORMAL light to FAR; switched off, it no longer does.
            var lamp = new GameObject("Lamp", typeof(GameObjectEntity));
            lamp.transform.position = new Vector3(-13f, 1f, 0f);
            lamp.AddComponent<PositionComponent>().Value = new Position(new float2(-13f, 1f));
            var light = lamp.AddComponent<VisibilityModifierComponent>();
            light.Value = new VisibilityModifierData { NearVisibilityDistance = 1f, NormalVisibilityDistance = 2f, FarVisiblityDistance = 3f };
            Assert.True(Harness.Until(16, () => em.GetComponentData<Visibility>(E(player)).Value == VISIBILITY.FAR));
            light.enabled = false;
            Assert.True(Harness.Until(16, () => em.GetComponentData<Visibility>(E(player)).Value == VISIBILITY.NORMAL));
        }

        [Fact]
        public void J29_TrackerFollowsTheScentTrailAndAccusesItsOwner()
        {
            var guard = Boot();
            var player = PlayerController.Instance;
            player.gameObject.AddComponent<StenchComponent>().Value = new Stench();
            Scenes.SetField(guard.gameObject.AddComponent<ScentTrackingComponent>(), "m_TrackAnimation", new AnimationClip { name = "Track" });
            Keyboard.current.Press(Key.A);
            Harness.Frames(60);
            Keyboard.current.Release(Key.A);

            // The stench carrier left a scent on every tile it walked off.
            var scents = em.CreateEntityQuery(typeof(Scent)).ToEntityArray(Allocator.Temp);
            Assert.True(scents.Length >= 4);
            foreach (var s in scents) Assert.Equal(E(player), em.GetComponentData<Scent>(s).Owner);
            Assert.Equal(INPUTFLAG.ABILITY1, em.GetComponentData<ScentTracker>(E(guard)).Input);

            guard.Transform.position = new Vector3(-7f, 1f, 0f);
            Assert.True(Harness.Until(20, () => em.HasComponent<Objective>(E(guard))));
            Assert.Equal(OBJECTIVEISSUER.SCENT_TRACKER, em.GetComponentData<Objective>(E(guard)).Issuer);
            Assert.True(Harness.Until(80, () => em.HasComponent<Accuse>(E(guard))));
            Assert.Equal(E(player), em.GetComponentData<Accuse>(E(guard)).Value);
            Assert.True(guard.Transform.position.x < -8f);

            // A scent whose lifetime runs out is destroyed.
            var old = scents[0];
            em.SetComponentData(old, new Scent { Owner = E(player), Team = TEAM.MONSTER, Lifetime = 0.01f });
            Harness.Frames(3);
            Assert.False(em.Exists(old));
        }

        [Fact]
        public void J30_AiInputReachesTheGuardOnceAndIsConsumedAndThinkingHoldsTheJoystick()
        {
            var guard = Boot();
            em.SetComponentData(E(guard), new InputData { Value = INPUTFLAG.GUARD });
            Harness.Frames(1);
            Assert.True(guard.IsGuarding);
            Assert.Equal(INPUTFLAG.GUARD, guard.InputState);
            Assert.Equal(INPUTFLAG.NONE, em.GetComponentData<InputData>(E(guard)).Value);

            // The same input on the next frame repeats the last one and is dropped.
            guard.IsGuarding = false;
            em.SetComponentData(E(guard), new InputData { Value = INPUTFLAG.GUARD });
            Harness.Frames(1);
            Assert.False(guard.IsGuarding);
            Assert.Equal(INPUTFLAG.NONE, em.GetComponentData<InputData>(E(guard)).Value);

            em.AddComponentData(E(guard), new Thinking { Duration = 0.5f });
            Harness.Frames(20);
            Assert.Equal(0f, em.GetComponentData<JoystickData>(E(guard)).Value.x);
            Assert.True(Harness.Until(20, () => !em.HasComponent<Thinking>(E(guard))));

            // A scripted button presser presses its button within ten seconds.
            Scenes.SetField(guard.Transform.gameObject.AddComponent<RandomButtonPress>(), "m_Button", INPUTFLAG.GUARD);
            Assert.True(Harness.Until(610, () => guard.IsGuarding));
        }

        [Fact]
        public void J30_StuckGuardTurnsAwayFromTheWallSwapsLoadoutWhenAlertedAndTakesOverrides()
        {
            var guard = Boot();
            em.RemoveComponent<PatrolData>(E(guard));
            guard.Transform.position = new Vector3(18.5f, 1f, 0f);
            guard.FlipX = false;
            em.SetComponentData(E(guard), new JoystickData());
            Assert.True(Harness.Until(70, () => em.GetComponentData<JoystickData>(E(guard)).Value.x == -1f));

            // An alerted huntress on her patrol loadout presses TRANSFORM; its trigger leads to the Outro, whose exit swaps
            // her to the crossbow.
            Enemy huntress = null;
            EngineLoop.Build(() => huntress = Scenes.NewHuntress(-3f));
            Harness.Frames(3);
            em.AddComponentData(E(huntress), new PatrolLoadout { Value = huntress.CurrentLoadout });
            em.AddComponentData(E(huntress), new Alerted { Duration = 5f });
            Harness.Frames(1);
            Assert.True(em.HasComponent<CooldownData>(E(huntress)));
            Assert.True(huntress.InputState.HasFlag(INPUTFLAG.TRANSFORM));
            Assert.Equal(0, huntress.CurrentLoadout);
            Assert.True(Harness.Until(90, () => huntress.CurrentLoadout == 1));

            em.AddComponentData(E(guard), new OverrideData { Type = OVERRIDETYPE.SHUFFLE | OVERRIDETYPE.FOOTING | OVERRIDETYPE.SORTORDER, Shuffle = 1, Footing = 1.5f, SortOrder = 9 });
            Harness.Frames(60);
            Assert.True(guard.Shuffle);
            Assert.Equal(1.5f, guard.Footing, 1);
            Assert.Equal(9, guard.SortingOrder);
        }

        [Fact]
        public void J31_LieutenantSummonsHisGuardsHoldsThemInFormationAndOrdersACharge()
        {
            var lieutenant = Boot(Scenes.LieutenantScene, "Lieutenant");
            Harness.Frames(10);
            Enemy[] Footmen() => UnityEngine.Object.FindObjectsOfType<Enemy>().Where(e => e.Transform.name.StartsWith("Footman")).ToArray();
            var guards = Footmen();
            Assert.True(em.HasComponent<Fearless>(E(lieutenant)));
            Assert.Equal(2, guards.Length);
            foreach (var g in guards)
            {
                Assert.InRange(em.GetComponentData<Alerted>(E(g)).Duration, 59f, 60f);
                var order = em.GetComponentData<Objective>(E(g));
                Assert.Equal(OBJECTIVETYPE.GOTO | OBJECTIVETYPE.STRICT, order.Type);
                Assert.InRange(math.abs(order.Position.x - lieutenant.Transform.position.x), 1.5f, 3.5f);
            }

            // Once he spots the player and his spotting line ends, he voices the charge, which sends the guards to flank the player.
            var player = PlayerController.Instance;
            player.Health = player.MaxHealth = 100f; // the footmen reach it and strike: it outlasts their blows until the summons
            Assert.True(Harness.Until(600, () => em.HasComponent<TargetData>(E(lieutenant))));
            Assert.True(Harness.Until(600, () => Voiced(lieutenant) == "event:/NPC/Speech/Captain/Captain_Order_Charge"));
            Assert.True(Harness.Until(600, () => guards.All(g => math.abs(em.GetComponentData<Objective>(E(g)).Position.x - player.Transform.position.x) < 4f)));
            var sides = guards.Select(g => math.sign(em.GetComponentData<Objective>(E(g)).Position.x - player.Transform.position.x)).ToArray();
            Assert.Contains(-1f, sides);
            Assert.Contains(1f, sides);

            // Losing a guard, he voices the summons and a replacement comes from the spawner out of view (x 19).
            guards[0].OnHitReceived(9999f, 0f, Vector2.zero, player);
            Assert.True(Harness.Until(600, () => Voiced(lieutenant) == "event:/NPC/Speech/Captain/Captain_Summon_Emergency"));
            Assert.True(Harness.Until(300, () => Footmen().Length == 3));
            Assert.Equal(19f, Footmen().Except(guards).Single().Transform.position.x, 0);
        }

        [Fact]
        public void J31_AfterTheFlankOrderTheFootmenStandOneOnEachSideOfThePlayer()
        {
            var lieutenant = Boot(Scenes.LieutenantScene, "Lieutenant");
            var player = PlayerController.Instance;
            player.Health = player.MaxHealth = 100f; // it outlasts the footmen's blows until the charge
            var footmen = UnityEngine.Object.FindObjectsOfType<Enemy>().Where(e => e.Transform.name.StartsWith("Footman")).ToArray();
            Harness.Press(Key.D, 30); // the player walks right to about x -9 and waits there, the footmen on its right
            Assert.True(footmen.All(f => f.Transform.position.x > player.Transform.position.x));

            // The charge order (he no longer wants his guards by him) sends them to flank the player: they walk through its
            // body and the lieutenant's, one to each side.
            var orders = lieutenant.GetComponent<FootmanLieutenantController>();
            Assert.True(Harness.Until(900, () => !Harness.Field<bool>(orders, "m_WantGuards")));
            Assert.True(Harness.Until(600, () => footmen.Any(f => f.Transform.position.x < player.Transform.position.x - 1f) && footmen.Any(f => f.Transform.position.x > player.Transform.position.x + 1f)));
        }

        // A commander as a boss scene holds him, placed in the level (at x, his post facing `direction`): a guard with
        // the commander's orders, his two rallies, three archers and two halberdiers (guard prefabs) that come from the
        // level's spawners, and the archers' post behind him.
        Enemy BootCommander(int scene, float x, float direction)
        {
            Boot(scene);
            Enemy commander = null;
            GameObject Squad(string name) => EngineLoop.BuildPrefab(() => Scenes.NewGuard(name, 0f, new PatrolData(new float2(0f, 1f), 0f, 1f)).transform.parent.gameObject);
            EngineLoop.Build(() =>
            {
                commander = Scenes.NewGuard("Commander", x, new PatrolData(new float2(x, 1f), 0f, direction));
                var post = new GameObject("ArcherPost").transform;
                post.position = new Vector3(x - 3f * direction, 1f, 0f);
                var orders = commander.gameObject.AddComponent<CommanderController>();
                foreach (var (field, value) in new (string, object)[] { ("m_Archer", Squad("Archer")), ("m_NumArchers", 3), ("m_Halberdier", Squad("Halberdier")), ("m_NumHalberdiers", 2),
                    ("m_ArcherPost", post), ("m_Rally1", Scenes.NewAbility("Commander_Rally1", "Commander_Rally1")), ("m_Rally2", Scenes.NewAbility("Commander_Rally2", "Commander_Rally2")), ("m_SpawnLocations", UnityEngine.Object.FindObjectsOfType<Spawner>()) })
                    Scenes.SetField(orders, field, value);
            });
            PlayerController.Instance.Health = PlayerController.Instance.MaxHealth = 1000f; // it outlasts the blows
            return commander;
        }

        [Fact]
        public void J31_CommanderInALaneBelowZeroKeepsThePlayerAsHisTargetAndOrdersTheArchersVolley()
        {
            var commander = BootCommander(Scenes.LieutenantScene, 2f, -1f);
            // He stands in a lane below 0, as the third row of the ranks on a target (-1.2) puts him.
            em.AddComponentData(E(commander), new OverrideData { Type = OVERRIDETYPE.FOOTING, Footing = -1.2f });
            var heard = new System.Collections.Generic.HashSet<string>();
            bool Heard(string line)
            {
                heard.Add(Voiced(commander));
                return heard.Contains(line);
            }

            // The player walks right into his view. He keeps it as his target, and his place on the grid, for 5 s.
            Harness.Press(Key.D, 60);
            Assert.True(Harness.Until(300, () => em.HasComponent<TargetData>(E(commander))));
            for (int i = 0; i < 300; i++)
            {
                Harness.Frames(1);
                Heard(null);
                Assert.True(em.HasComponent<TargetData>(E(commander)), "target lost at frame " + Time.frameCount);
                Assert.True(em.GetComponentData<Location>(E(commander)).platformId >= 0, "off the grid at frame " + Time.frameCount + ", y " + commander.Transform.position.y);
            }
            Assert.True(commander.Footing < -1f);
            // He calls the archers and orders their volley.
            Assert.True(Harness.Until(600, () => Heard("event:/NPC/Speech/Captain/Captain_Order_Attack")));
            Assert.Contains("event:/NPC/Speech/Captain/Captain_Call_Archers", heard);
        }

        [Fact]
        public void J31_BraceSoldiersTurnsAShufflingHalberdierFacingAwayTowardThePlayerAndNotTheCommander()
        {
            // Facing right at his post, he takes the player (x -12, unseen) to stand on his right: his halberdiers take
            // their places on his right (x 6 and 6.2) and shuffle there.
            var commander = BootCommander(Scenes.GameScene, 2f, 1f);
            Enemy[] Halberdiers() => UnityEngine.Object.FindObjectsOfType<Enemy>().Where(e => e.Transform.name.StartsWith("Halberdier")).ToArray();
            Assert.True(Harness.Until(900, () => Halberdiers().Length == 2 && Halberdiers().All(h => h.Shuffle && math.abs(h.Transform.position.x - 6.1f) < 0.5f)));
            em.RemoveComponent<PatrolData>(E(commander));   // his post no longer turns him
            Assert.Equal(1, commander.Facing.Value);

            // One faces away from the player: it is turned toward it, and the commander keeps his facing.
            var halberdier = Halberdiers()[0];
            halberdier.FlipX = false;
            Assert.Equal(1, halberdier.Facing.Value);
            Harness.Frames(10);
            Assert.Equal(1, commander.Facing.Value);
            Assert.Equal(-1, halberdier.Facing.Value);
        }

        // Boots the level with no pad, then player one's pad, then a second pad for player two.
        Enemy BootWithTwoPads(out Gamepad pad1, out Gamepad pad2)
        {
            foreach (var pad in Gamepad.all.ToArray()) InputSystem.RemoveDevice(pad);
            var guard = Boot();
            pad1 = InputSystem.AddDevice<Gamepad>();
            Harness.Frames(1);
            pad2 = InputSystem.AddDevice<Gamepad>();
            return guard;
        }

        [Fact]
        public void J32_PlayerTwoPressesAButtonAndDrivesTheGuard()
        {
            var guard = BootWithTwoPads(out var pad1, out var pad2);
            try
            {
                var two = Scenes.NewPlayerTwo(guard);
                Harness.Frames(2);
                Assert.Same(pad1, InputHistory.Instance.CurrentGamepad);
                Assert.Same(pad2, two.CurrentGamepad);
                Assert.False(em.HasComponent<OverrideControls>(E(guard)));

                pad2.Press(GamepadButton.South);
                Harness.Frames(2);
                pad2.Release(GamepadButton.South);
                Assert.True(em.HasComponent<OverrideControls>(E(guard)));

                // The guard now walks where player two's stick points, whatever its patrol wants.
                float x = guard.Transform.position.x;
                pad2.SetLeftStick(Vector2.left);
                Harness.Frames(30);
                Assert.True(guard.JoystickInput.x < 0f);
                Assert.True(guard.Transform.position.x < x - 1f);
                // Walking on past the hiding spot and the warp door, its prompt follows the nearest: the old one goes.
                Assert.True(Harness.Until(120, () => guard.CurrentInteractable?.Label == "Pull Lever"));
                Assert.Equal(new[] { "<color=cyan>P2</color>", "<color=red>P1</color>", "Pull Lever" }, UnityEngine.Object.FindObjectsOfType<TutorialTip>().Select(t => t.GetComponent<UnityEngine.UI.Text>().text));
                pad2.Press(GamepadButton.RightShoulder);
                Harness.Frames(2);
                Assert.True(guard.InputState.HasFlag(INPUTFLAG.GUARD));
                Assert.True(guard.IsGuarding);
            }
            finally
            {
                InputSystem.RemoveDevice(pad1);
                InputSystem.RemoveDevice(pad2);
            }
        }

        [Fact]
        public void J32_DeadGuardIsNotTakenOver()
        {
            var guard = BootWithTwoPads(out var pad1, out var pad2);
            try
            {
                Scenes.NewPlayerTwo(guard);
                guard.Health = 0f;
                pad2.Press(GamepadButton.South);
                Harness.Frames(2);
                Assert.False(em.HasComponent<OverrideControls>(E(guard)));
            }
            finally
            {
                InputSystem.RemoveDevice(pad1);
                InputSystem.RemoveDevice(pad2);
            }
        }
    }
}
