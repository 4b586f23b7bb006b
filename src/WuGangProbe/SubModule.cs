/*
 * Registers the mod with the game and adds a new WuGangProbeLogic behavior to each mission whose
 * behaviors are being initialized, skipping a null mission.
 */
using TaleWorlds.Core;
using TaleWorlds.DotNet;
using TaleWorlds.Engine;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;

namespace WuGangProbe
{
    public class WuGangProbeSubModule : MBSubModuleBase
    {
        protected override void OnSubModuleLoad()
        {
        }

        public override void OnMissionBehaviorInitialize(Mission mission)
        {
            if (mission == null) return;
            mission.AddMissionBehavior(new WuGangProbeLogic());
        }
    }
}
