// Stand-in for the game's own part, on the stand-in API in stubs/: it loads the
// mod as the game does, through SubModule.xml, and sets up a battle for it.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using TaleWorlds.Core;
using TaleWorlds.Engine;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using WuGangProbe;

namespace WuGangProbe.Example
{
    public static class GameSide
    {
        public const short Quiver = 30;

        /// <summary>Creates the sub-module class that the folder's SubModule.xml names.</summary>
        public static MBSubModuleBase LoadSubModule(string moduleFolder)
        {
            XElement subModule = XDocument.Load(Path.Combine(moduleFolder, "SubModule.xml")).Root.Element("SubModules").Element("SubModule");
            Assembly assembly = Assembly.LoadFrom(Path.Combine(moduleFolder, subModule.Element("DLLName").Attribute("value").Value));
            Type type = assembly.GetType(subModule.Element("SubModuleClassType").Attribute("value").Value, true);
            return (MBSubModuleBase)Activator.CreateInstance(type);
        }

        /// <summary>The cart, as a box of its size with a moveable, dynamic, destructable body, and the arrow barrel.</summary>
        public static void RegisterProps(Scene scene, BodyFlags cartBody = BodyFlags.Moveable | BodyFlags.Dynamic)
        {
            float halfX = WuGangChariotObject.FootprintX / 2f, halfY = WuGangChariotObject.FootprintY / 2f;
            scene.RegisterPrefab(WuGangChariotObject.ColliderPrefabName, new Vec3(-halfX, -halfY, 0f), new Vec3(halfX, halfY, WuGangChariotObject.Height),
                cartBody, 500f);
            scene.RegisterPrefab("arrow_barrel", new Vec3(-0.4f, -0.4f, 0f), new Vec3(0.4f, 0.4f, 1f), BodyFlags.None);
        }

        /// <summary>A formation of that many soldiers in rows of eight on the ground around the centre;
        /// every fourth is an archer with a bow and 5 arrows of a full quiver.</summary>
        public static Formation AddFormation(Mission mission, Team team, int size, float centerX, float centerY)
        {
            var formation = new Formation();
            int rows = (size + 7) / 8;
            for (int k = 0; k < size; k++)
            {
                float x = centerX + (k % 8 - 3.5f) * 1.5f, y = centerY + (k / 8 - (rows - 1) / 2f) * 1.5f;
                var position = new Vec3(x, y, mission.Scene.GetGroundHeightAtPosition(new Vec3(x, y)));
                if (k % 4 == 0) AddArcher(team, formation, position);
                else team.AddAgent(formation, new BasicCharacterObject(), position);
            }
            return formation;
        }

        public static Agent AddArcher(Team team, Formation formation, Vec3 position)
        {
            Agent archer = team.AddAgent(formation, new BasicCharacterObject { IsRanged = true }, position);
            archer.Equipment[EquipmentIndex.Weapon0] = new MissionWeapon(new ItemObject(false), 0, 0);
            archer.Equipment[EquipmentIndex.Weapon1] = new MissionWeapon(new ItemObject(true), 5, Quiver);
            return archer;
        }

        /// <summary>The agent's position in the cart's own frame: x along s, y along f, z along u.</summary>
        public static Vec3 LocalPosition(Agent agent, GameEntity cart)
        {
            MatrixFrame frame = cart.GetFrame();
            Vec3 d = agent.Position - frame.origin;
            float Dot(Vec3 axis) => d.x * axis.x + d.y * axis.y + d.z * axis.z;
            return new Vec3(Dot(frame.rotation.s), Dot(frame.rotation.f), Dot(frame.rotation.u));
        }

        public static bool IsOnCart(Agent agent, GameEntity cart)
        {
            Vec3 local = LocalPosition(agent, cart);
            return Math.Abs(local.x) <= WuGangChariotObject.FootprintX / 2f && Math.Abs(local.y) <= WuGangChariotObject.FootprintY / 2f
                && local.z > 0f && local.z <= WuGangChariotObject.Height;
        }

        /// <summary>What the scene holds: carts, arrow barrels, soldiers standing on carts, archers with full quivers.</summary>
        public static string SceneLine(Mission mission)
        {
            var carts = mission.Scene.FindEntitiesWithTag("WuGangChariotCollider");
            var agents = mission.PlayerTeam.ActiveAgents;
            var archers = agents.Where(a => a.Character.IsRanged).ToList();
            return string.Format("scene: {0} carts, {1} arrow barrels, {2} soldiers on carts, {3}/{4} archers with full quivers",
                carts.Count, mission.Scene.FindEntitiesWithTag("WuGangQuiver").Count,
                agents.Count(a => carts.Any(c => IsOnCart(a, c))),
                archers.Count(a => a.Equipment[EquipmentIndex.Weapon1].Amount == Quiver), archers.Count);
        }
    }
}
