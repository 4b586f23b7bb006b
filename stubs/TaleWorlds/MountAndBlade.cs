// Stand-in for Bannerlord's API (TaleWorlds.MountAndBlade), written from this mod's calls.
using System.Collections.Generic;
using TaleWorlds.Core;
using TaleWorlds.Engine;
using TaleWorlds.InputSystem;
using TaleWorlds.Library;

namespace TaleWorlds.MountAndBlade
{
    public abstract class MBSubModuleBase
    {
        protected virtual void OnSubModuleLoad() { }
        public virtual void OnMissionBehaviorInitialize(Mission mission) { }
    }

    public abstract class MissionLogic
    {
        public virtual void OnMissionTick(float dt) { }
        public virtual void OnBattleEnded() { }
        /// <summary>
        /// Nothing in this stub calls OnRemoveBehavior; in the game it runs when the mission
        /// removes its behaviours at its end.
        /// </summary>
        public virtual void OnRemoveBehavior() { }
    }

    /// <summary>A battle. The newest one is Mission.Current; the game's side
    /// adds its teams and agents, presses keys and ticks it.</summary>
    public class Mission
    {
        private readonly List<MissionLogic> _behaviors = new List<MissionLogic>();

        public Mission(Scene scene)
        {
            Scene = scene;
            Current = this;
        }

        public static Mission Current { get; private set; }
        public Scene Scene { get; }
        public Team PlayerTeam { get; private set; }
        public MBReadOnlyList<Team> Teams { get; } = new MBReadOnlyList<Team>();
        public Agent MainAgent { get; set; }
        public bool IsDeploymentFinished { get; private set; }
        public IReadOnlyList<MissionLogic> MissionBehaviors => _behaviors;

        public void AddMissionBehavior(MissionLogic behavior) => _behaviors.Add(behavior);

        public Team AddTeam(BattleSideEnum side, bool isPlayerTeam)
        {
            var team = new Team(side);
            Teams.Items.Add(team);
            if (isPlayerTeam) PlayerTeam = team;
            return team;
        }

        /// <summary>One tick of every behaviour; the keys pressed for it are released after.</summary>
        public void Tick(float dt)
        {
            try
            {
                foreach (MissionLogic behavior in _behaviors.ToArray()) behavior.OnMissionTick(dt);
            }
            finally
            {
                Input.ReleaseKeys();
            }
        }

        public void FinishDeployment() => IsDeploymentFinished = true;

        public void EndBattle()
        {
            foreach (MissionLogic behavior in _behaviors.ToArray()) behavior.OnBattleEnded();
        }
    }

    public class Team
    {
        internal Team(BattleSideEnum side) { Side = side; }

        public BattleSideEnum Side { get; }
        /// <summary>
        /// Agents are never taken out of ActiveAgents here, even at Health 0; in the game a killed
        /// agent leaves the list.
        /// </summary>
        public MBReadOnlyList<Agent> ActiveAgents { get; } = new MBReadOnlyList<Agent>();
        public OrderController PlayerOrderController { get; } = new OrderController();

        public bool IsEnemyOf(Team otherTeam) => otherTeam != null && otherTeam.Side != Side;

        public Agent AddAgent(Formation formation, BasicCharacterObject character, Vec3 position)
        {
            var agent = new Agent(this, formation, character, position);
            ActiveAgents.Items.Add(agent);
            return agent;
        }
    }

    public class OrderController
    {
        public MBReadOnlyList<Formation> SelectedFormations { get; } = new MBReadOnlyList<Formation>();
        public void SelectFormation(Formation formation) => SelectedFormations.Items.Add(formation);
        public void ClearSelectedFormations() => SelectedFormations.Items.Clear();
    }

    public class Formation
    {
        /// <summary>The last movement order given.</summary>
        public MovementOrder MovementOrder { get; private set; }
        public void SetMovementOrder(MovementOrder input) => MovementOrder = input;
    }

    /// <summary>
    /// A sealed class here, so a formation's order is null until set and orders compare by
    /// reference; in Bannerlord MovementOrder is a struct.
    /// </summary>
    public sealed class MovementOrder
    {
        private MovementOrder() { }
        public static readonly MovementOrder MovementOrderStop = new MovementOrder();
    }

    public class Agent
    {
        internal Agent(Team team, Formation formation, BasicCharacterObject character, Vec3 position)
        {
            Team = team; Formation = formation; Character = character; Position = position;
        }

        public static Agent Main => Mission.Current?.MainAgent;
        public Team Team { get; }
        public Formation Formation { get; }
        public BasicCharacterObject Character { get; }
        public float Health { get; set; } = 100f;
        public Vec3 Position { get; private set; }
        public MissionEquipment Equipment { get; } = new MissionEquipment();

        public void TeleportToPosition(Vec3 position) => Position = position;

        public void SetWeaponAmountInSlot(EquipmentIndex equipmentSlot, short amount, bool enforcePrimaryItem)
        {
            MissionWeapon weapon = Equipment[equipmentSlot];
            Equipment[equipmentSlot] = new MissionWeapon(weapon.Item, amount, weapon.ModifiedMaxAmount);
        }
    }

    public class MissionEquipment
    {
        private readonly MissionWeapon[] _weapons = new MissionWeapon[(int)EquipmentIndex.NumAllWeaponSlots];

        public MissionWeapon this[EquipmentIndex index]
        {
            get => _weapons[(int)index];
            set => _weapons[(int)index] = value;
        }
    }

    public struct MissionWeapon
    {
        public MissionWeapon(ItemObject item, short amount, short modifiedMaxAmount)
        {
            Item = item; Amount = amount; ModifiedMaxAmount = modifiedMaxAmount;
        }

        public ItemObject Item { get; }
        public short Amount { get; }
        public short ModifiedMaxAmount { get; }
        public bool IsAnyAmmo() => Item != null && Item.IsAmmo;
    }

    public class DestructableComponent
    {
        public float MaxHitPoint;
        public float HitPoint { get; set; }
    }
}
