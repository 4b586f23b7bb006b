/*
 * Tests that drive the mod through the example's GameSide helpers, as the game would. Start builds
 * a fresh scene and mission, registers the props, adds a defender player team, an attacker team
 * and, optionally, a 20-soldier enemy formation at x = 80, then loads the sub-module from the
 * build folder so its logic sits in the mission. Add and Select choose which player formations the
 * keys act on, and Press runs one 0.1 s tick with keys held and returns what the mod printed. Each
 * test then inspects the tagged cart and barrel entities and agent positions, often in a cart's
 * own frame through GameSide.LocalPosition.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TaleWorlds.Core;
using TaleWorlds.Engine;
using TaleWorlds.InputSystem;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using WuGangProbe;
using WuGangProbe.Example;
using Xunit;

// Mission.Current and the pressed keys are the game's globals: one battle at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WuGangProbe.Tests
{
    public class WuGangProbeTests
    {
        // One cart every FootprintTangent + WallGap metres of arc, plus the 2 m opening.
        private const float Spacing = 3.262f + 0.5f;
        /// <summary>
        /// Circumference over 2π: the carts' arcs plus the opening, e.g. 16 carts give (16 × 3.762
        /// + 2) / 6.283 = 9.898 m, the 9.9 printed by G, and 17 give 10.497 m.
        /// </summary>
        private static float RadiusFor(int carts) => (carts * Spacing + 2f) / (2f * MathF.PI);

        private Mission _mission;
        private Team _player, _enemy;

        /// <summary>
        /// cartPrefab false registers only the barrel, so cart instantiation finds no prefab and
        /// yields null; cartBody is passed through to the cart prefab's body.
        /// </summary>
        private void Start(bool enemy = true, Func<float, float, float> ground = null, bool cartPrefab = true,
            BodyFlags cartBody = BodyFlags.Moveable | BodyFlags.Dynamic)
        {
            var scene = new Scene();
            if (ground != null) scene.GroundHeight = ground;
            if (cartPrefab) GameSide.RegisterProps(scene, cartBody);
            else scene.RegisterPrefab("arrow_barrel", new Vec3(-0.4f, -0.4f, 0f), new Vec3(0.4f, 0.4f, 1f), BodyFlags.None);
            _mission = new Mission(scene);
            _player = _mission.AddTeam(BattleSideEnum.Defender, true);
            _enemy = _mission.AddTeam(BattleSideEnum.Attacker, false);
            if (enemy) GameSide.AddFormation(_mission, _enemy, 20, 80f, 0f);
            GameSide.LoadSubModule(AppContext.BaseDirectory).OnMissionBehaviorInitialize(_mission);
        }

        /// <summary>
        /// Selection accumulates: every formation added is selected on top of the earlier ones
        /// until Select replaces the set.
        /// </summary>
        private Formation Add(int size, float x = 0f, float y = 0f)
        {
            Formation f = GameSide.AddFormation(_mission, _player, size, x, y);
            _player.PlayerOrderController.SelectFormation(f);
            return f;
        }

        private void Select(params Formation[] formations)
        {
            _player.PlayerOrderController.ClearSelectedFormations();
            foreach (Formation f in formations) _player.PlayerOrderController.SelectFormation(f);
        }

        /// <summary>One tick with the keys pressed; returns the messages shown.</summary>
        private string Press(params InputKey[] keys)
        {
            // The mod's messages go to the console, so it is swapped for a buffer during the tick
            // and restored in finally even if the tick throws; Tick releases the keys afterwards,
            // so each press lasts exactly one tick.
            TextWriter console = Console.Out;
            var messages = new StringWriter();
            Console.SetOut(messages);
            try
            {
                foreach (InputKey key in keys) Input.PressKey(key);
                _mission.Tick(0.1f);
            }
            finally { Console.SetOut(console); }
            return messages.ToString();
        }

        private List<GameEntity> Carts => _mission.Scene.FindEntitiesWithTag("WuGangChariotCollider");
        private List<GameEntity> Barrels => _mission.Scene.FindEntitiesWithTag("WuGangQuiver");
        /// <summary>
        /// Counts player agents standing on any ring cart, whichever formation they belong to.
        /// </summary>
        private int OnCarts => _player.ActiveAgents.Count(a => Carts.Any(c => GameSide.IsOnCart(a, c)));

        private Vec3 Centre(Formation f)
        {
            var members = _player.ActiveAgents.Where(a => a.Formation == f).ToList();
            return members.Aggregate(Vec3.Zero, (sum, a) => sum + a.Position) * (1f / members.Count);
        }

        /// <summary>
        /// Horizontal distance only; height differences from sloped ground are ignored.
        /// </summary>
        private static float Flat(Vec3 a, Vec3 b) => MathF.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y));

        /// <summary>
        /// Wraps the difference through atan2 into [-π, π] before taking its size, so a = 3.1 and b
        /// = -3.1 give 0.083 rather than 6.2.
        /// </summary>
        private static float AngleBetween(float a, float b) => MathF.Abs(MathF.Atan2(MathF.Sin(a - b), MathF.Cos(a - b)));

        /// <summary>The carts' angles around the centre, in order, and the middle of the widest gap between neighbours.</summary>
        private static (List<float> angles, float gap) Ring(List<GameEntity> carts, Vec3 centre)
        {
            // Angles from atan2 lie in [-π, π]; the last gap wraps by adding 2π to the first
            // angle, so its midpoint can lie above π, which AngleBetween then handles. With equal
            // gaps the first one found wins.
            var angles = carts.Select(c => c.GetFrame().origin - centre).Select(d => MathF.Atan2(d.y, d.x)).OrderBy(a => a).ToList();
            float widest = 0f, gap = 0f;
            for (int i = 0; i < angles.Count; i++)
            {
                float from = angles[i], to = i + 1 < angles.Count ? angles[i + 1] : angles[0] + 2f * MathF.PI;
                if (to - from > widest) { widest = to - from; gap = (from + to) / 2f; }
            }
            return (angles, gap);
        }

        [Fact]
        public void SubModuleXml_LoadsTheLogicIntoAMission()
        {
            var mission = new Mission(new Scene());
            MBSubModuleBase subModule = GameSide.LoadSubModule(AppContext.BaseDirectory);
            subModule.OnMissionBehaviorInitialize(mission);
            // Exactly one behaviour is added, and it is the mod's logic; the call with a null
            // mission below must simply not throw.
            Assert.IsType<WuGangProbeLogic>(Assert.Single(mission.MissionBehaviors));
            subModule.OnMissionBehaviorInitialize(null);
        }

        [Fact]
        public void G_StandsAWagonFortAroundTheSelectedFormation()
        {
            Start();
            Formation f = Add(40);
            Vec3 centre = Centre(f);
            string messages = Press(InputKey.G);

            // 16 carts at RadiusFor(16) = 9.898 m, shown rounded to one decimal.
            Assert.Contains("16辆车@R9.9m", messages);
            List<GameEntity> carts = Carts;
            Assert.Equal(16, carts.Count);
            Assert.All(carts, c => Assert.True(c.HasTag("WuGangChariot") && c.HasTag("WuGangChariotCollider")));
            Assert.All(carts, c => Assert.Equal(RadiusFor(16), Flat(c.GetFrame().origin, centre), 2));
            var (angles, gap) = Ring(carts, centre);
            // Neighbouring angles times the radius give the arc length, which must equal one cart
            // spacing; the opening takes the rest of the circle.
            for (int i = 1; i < angles.Count; i++) Assert.Equal(Spacing, (angles[i] - angles[i - 1]) * RadiusFor(16), 2);
            Assert.True(AngleBetween(gap, MathF.PI) < 0.01f, "the gap faces west, away from the enemy: " + gap);

            foreach (GameEntity cart in carts)
            {
                var crew = _player.ActiveAgents.Where(a => GameSide.IsOnCart(a, cart)).ToList();
                MatrixFrame frame = cart.GetFrame();
                Vec3 outward = frame.origin - centre;
                // Projecting the centre-to-cart vector on f gives the full radius, so f is a unit
                // vector pointing straight outward.
                Assert.Equal(RadiusFor(16), frame.rotation.f.x * outward.x + frame.rotation.f.y * outward.y, 2);
                Assert.Equal(1f, frame.rotation.s.x * frame.rotation.f.y - frame.rotation.s.y * frame.rotation.f.x, 3); // s × f = up
                var local = crew.Select(a => GameSide.LocalPosition(a, cart)).ToList();
                // Side by side on the cart's floor, 0.55 m either side of its point (-0.05, 0.8, 0.957).
                Assert.Equal(new[] { -0.6f, 0.5f }, local.Select(l => MathF.Round(l.x, 3)).OrderBy(x => x));
                Assert.All(local, l => Assert.Equal(0.8f, l.y, 3));
                Assert.All(local, l => Assert.Equal(0.957f, l.z, 3));
            }
            var inner = _player.ActiveAgents.Where(a => !carts.Any(c => GameSide.IsOnCart(a, c))).ToList();
            // 16 carts with two soldiers each carry 32 of the 40; the other 8 stand on one inner
            // circle at 9.898 − 2.993 − 1 = 5.905 m.
            Assert.Equal(8, inner.Count);
            Assert.All(inner, a => Assert.Equal(RadiusFor(16) - 5.986f / 2f - 1f, Flat(a.Position, centre), 2));
            Assert.Same(MovementOrder.MovementOrderStop, f.MovementOrder);
            // Each ring also brings 6 arrow barrels.
            Assert.Equal(6, Barrels.Count);
        }

        [Fact]
        public void G_RefusesWithNothingSelectedOrTooFewLivingSoldiers()
        {
            Start();
            // 16 soldiers with one killed leaves 15 alive, which the mod must refuse; the stub
            // keeps the dead agent in ActiveAgents, so the mod has to look at Health.
            Formation f = Add(16);
            Select();
            Assert.Contains("请先在命令菜单选中要布阵的编队", Press(InputKey.G));

            Select(f);
            _player.ActiveAgents.First(a => a.Formation == f).Health = 0f;
            string messages = Press(InputKey.G);
            Assert.Contains("当前队伍人数太少", messages);
            Assert.Contains("选中的编队没有可用士兵", messages);
            Assert.Empty(Carts);
            Assert.Empty(Barrels);
            // Null because no order was ever given: the refusal must not stop the formation
            // either.
            Assert.Null(f.MovementOrder);
        }

        [Fact]
        public void UpAndDown_RebuildTheSelectedRingWithOneCartMoreOrLess()
        {
            Start();
            Formation a = Add(40);
            // Two 40-soldier formations, both selected, so G builds two rings of 16; afterwards
            // only the first is reselected and y < 20 separates its carts from the second's.
            Add(40, 0f, 40f);
            Vec3 centre = Centre(a);
            Press(InputKey.G);
            Select(a);

            // One more cart gives 17 × 2 = 34 soldiers on carts and 40 − 34 = 6 inside.
            Assert.Contains("17辆车（34人在车/6人在内圈）", Press(InputKey.Up));
            var ring = Carts.Where(c => c.GetFrame().origin.y < 20f).ToList();
            Assert.Equal(17, ring.Count);
            Assert.Equal(33, Carts.Count);
            // The grown ring sits one metre further out than the 16-cart ring, at 10.898 m, not at
            // RadiusFor(17) = 10.497 m.
            Assert.All(ring, c => Assert.Equal(RadiusFor(16) + 1f, Flat(c.GetFrame().origin, centre), 2));
            Assert.Equal(34 + 32, OnCarts);

            Press(InputKey.Down);
            Assert.Equal(32, Carts.Count);
            Assert.Equal(64, OnCarts);
            // After shrinking back to 16 carts, a second Down is refused and nothing is removed,
            // so 16 is the floor for 40 soldiers here.
            Assert.Contains("当前车阵已经最小", Press(InputKey.Down));
            Assert.Equal(32, Carts.Count);
        }

        [Fact]
        public void C_ClearsOnlyTheSelectedFormationsRing()
        {
            Start();
            Formation a = Add(40);
            Formation b = Add(40, 0f, 40f);
            Press(InputKey.G);
            Assert.Equal(32, Carts.Count);

            Select();
            // With nothing selected the press is refused and all 32 carts stay.
            Assert.Contains("请先选中要清除车墙的编队", Press(InputKey.C));
            Assert.Equal(32, Carts.Count);

            Select(a);
            Assert.Contains("已清除选中编队的车墙与圆阵", Press(InputKey.C));
            Assert.Equal(16, Carts.Count);
            Assert.Equal(6, Barrels.Count);
            // Only the first formation's 16 carts and 6 barrels go; everything left belongs to the
            // ring at y = 40.
            Assert.All(Carts.Concat(Barrels), e => Assert.True(e.GetFrame().origin.y > 20f));
            // Pressing C again on the cleared formation finds no ring to remove.
            Assert.Contains("选中的编队尚未部署车墙", Press(InputKey.C));
        }

        [Fact]
        public void BattleStart_PutsMovedSoldiersBackOnce()
        {
            Start();
            Add(40);
            Press(InputKey.G);
            Agent soldier = _player.ActiveAgents[0];
            Vec3 place = soldier.Position, away = new Vec3(50f, 50f, 0f);

            soldier.TeleportToPosition(away);
            // Before deployment ends, the mod leaves moved soldiers where they are.
            Press();
            Assert.Equal(away, soldier.Position);

            _mission.FinishDeployment();
            // The first tick after deployment ends returns the soldier to the place the ring gave
            // it.
            Assert.Contains("开战校正", Press());
            Assert.Equal(place, soldier.Position);

            soldier.TeleportToPosition(away);
            // The correction happens only once, so later moves are left alone.
            Assert.DoesNotContain("开战校正", Press());
            Assert.Equal(away, soldier.Position);
        }

        [Fact]
        public void Resupply_RefillsPlayerSideArchersWithin6mOfABarrel()
        {
            Start();
            Formation f = Add(40);
            Vec3 centre = Centre(f);
            Press(InputKey.G);
            Vec3 barrel = Barrels.Select(b => b.GetFrame().origin).OrderByDescending(p => p.x - centre.x).First();

            // Straight out from the barrel farthest east: 5.5 m away, 3 m higher (only the ground distance counts), and 6.5 m away.
            Agent near = GameSide.AddArcher(_player, null, barrel + new Vec3(5.5f, 0f, 3f));
            Agent far = GameSide.AddArcher(_player, null, barrel + new Vec3(6.5f, 0f, 0f));
            Agent enemy = GameSide.AddArcher(_enemy, null, barrel + new Vec3(1f, 0f, 0f));
            Press();

            Assert.Equal(GameSide.Quiver, near.Equipment[EquipmentIndex.Weapon1].Amount);
            Assert.Equal(5, far.Equipment[EquipmentIndex.Weapon1].Amount);
            // Out of range and the enemy archer keep their 5 arrows, so only the player's side is
            // refilled.
            Assert.Equal(5, enemy.Equipment[EquipmentIndex.Weapon1].Amount);
        }

        [Fact]
        public void BattleEnd_LeavesNoCartOrBarrel()
        {
            Start();
            Add(40);
            Add(40, 0f, 40f);
            Press(InputKey.G);
            Press(InputKey.Up);
            // Ending the battle goes through each behaviour's OnBattleEnded and must leave both
            // rings, the enlarged one included, with no cart or barrel.
            _mission.EndBattle();
            Assert.Empty(Carts);
            Assert.Empty(Barrels);
        }

        [Fact]
        public void CartSpawn_StandsOnTheHighestCornerAsAnInvincibleStaticBarrier()
        {
            // Steeper ground than elsewhere, and a cart prefab that also has
            // OnlyCollideWithRaycast, to see the spawn clear it.
            Start(ground: (x, y) => 0.1f * x + 0.05f * y, cartBody: BodyFlags.Moveable | BodyFlags.Dynamic | BodyFlags.OnlyCollideWithRaycast);
            Add(40);
            Press(InputKey.G);

            Assert.Equal(16, Carts.Count);
            // Offsets along the cart's s and f axes; the cart's origin must sit at the highest
            // ground height found under these four points.
            var corners = new[] { (-1.155f, 0f), (1.155f, 0f), (-1.630f, 1.477f), (1.630f, 1.477f) };
            foreach (GameEntity cart in Carts)
            {
                MatrixFrame frame = cart.GetFrame();
                float highest = corners.Max(c => _mission.Scene.GetGroundHeightAtPosition(frame.origin + frame.rotation.s * c.Item1 + frame.rotation.f * c.Item2));
                Assert.Equal(highest, frame.origin.z, 3);
                const BodyFlags watched = BodyFlags.Barrier | BodyFlags.Barrier3D | BodyFlags.Moveable | BodyFlags.Dynamic | BodyFlags.OnlyCollideWithRaycast;
                // Under the watched mask, Barrier and Barrier3D must be set while Moveable,
                // Dynamic and OnlyCollideWithRaycast, all on the prefab, are cleared; flags
                // outside the mask are not checked.
                Assert.Equal(BodyFlags.Barrier | BodyFlags.Barrier3D, cart.BodyFlag & watched);
                // The component exists because RegisterProps gives the cart prefab 500 hit points;
                // the spawn must raise both values to 1e9.
                DestructableComponent hitPoints = cart.GetFirstScriptOfType<DestructableComponent>();
                Assert.Equal(1e9f, hitPoints.HitPoint);
                Assert.Equal(1e9f, hitPoints.MaxHitPoint);
            }
        }

        [Fact]
        public void CartSpawn_WithoutThePrefab_LeavesTheCartsOutAndTheRingStillClears()
        {
            Start(cartPrefab: false);
            Add(40);
            Press(InputKey.G);
            // With no cart prefab every cart spawn yields null, but the 6 barrels are still
            // placed.
            Assert.Empty(Carts);
            Assert.Equal(6, Barrels.Count);
            // C still succeeds on a ring with no carts and removes its barrels.
            Assert.Contains("已清除选中编队的车墙与圆阵", Press(InputKey.C));
            Assert.Empty(Barrels);
        }

        [Fact]
        public void LargeFormation_GetsOneCartPerEightAndThreeInnerLayers()
        {
            Start();
            Formation f = Add(129);
            Vec3 centre = Centre(f);
            // 129 soldiers give 17 carts with 34 aboard and 95 inside.
            Assert.Contains("129人（34人上车/95人内圈），17辆车", Press(InputKey.G));
            Assert.Equal(17, Carts.Count);
            Assert.Equal(34, OnCarts);

            // 10.497 − 2.993 − 1 = 6.504 m for the outermost inner layer, with further layers 1.2
            // m apart.
            float outer = RadiusFor(17) - 5.986f / 2f - 1f;
            var inner = _player.ActiveAgents.Where(a => a.Formation == f && !Carts.Any(c => GameSide.IsOnCart(a, c))).ToList();
            int Layer(float radius) => inner.Count(a => MathF.Abs(Flat(a.Position, centre) - radius) < 0.01f);
            // 34 + 34 + 27 = 95, every inner soldier on one of three circles.
            Assert.Equal(new[] { 34, 34, 27 }, new[] { Layer(outer), Layer(outer - 1.2f), Layer(outer - 2.4f) });
        }

        [Fact]
        public void ExitGap_WithoutEnemy_FacesAwayFromThePlayer()
        {
            Start(enemy: false);
            Formation f = Add(40);
            Vec3 centre = Centre(f);
            // No enemy exists, so the opening is aimed by the main agent standing north at (0,
            // 30).
            _mission.MainAgent = _player.AddAgent(null, new BasicCharacterObject(), new Vec3(0f, 30f, 0f));
            Press(InputKey.G);
            float gap = Ring(Carts, centre).gap;
            // Pointing south at -π/2, directly away from the player.
            Assert.True(AngleBetween(gap, -MathF.PI / 2f) < 0.01f, "the gap faces south, away from the player: " + gap);
        }
    }
}
