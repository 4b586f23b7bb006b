// Stand-in for the game: plays a battle on the stand-in API for the mod to act in.
// Usage: dotnet run --project example -- 40,10 G Up Down start select=1 C select= G end
using System;
using System.Linq;
using TaleWorlds.Core;
using TaleWorlds.Engine;
using TaleWorlds.InputSystem;
using TaleWorlds.MountAndBlade;
using WuGangProbe.Example;

if (args.Length == 0)
{
    Console.WriteLine("usage: SIZE[,SIZE...] [G|C|Up|Down|select=N,N|start|end]...");
    return 1;
}

// Ground that rises gently to the north-east; the enemy stands to the east.
var scene = new Scene { GroundHeight = (x, y) => 0.03f * x + 0.01f * y };
GameSide.RegisterProps(scene);
var mission = new Mission(scene);
Team player = mission.AddTeam(BattleSideEnum.Defender, true);
Team enemy = mission.AddTeam(BattleSideEnum.Attacker, false);
Formation[] formations = args[0].Split(',')
    .Select((size, i) => GameSide.AddFormation(mission, player, int.Parse(size), 0f, 40f * i)).ToArray();
GameSide.AddFormation(mission, enemy, 20, 80f, 0f);
foreach (Formation f in formations) player.PlayerOrderController.SelectFormation(f);

GameSide.LoadSubModule(AppContext.BaseDirectory).OnMissionBehaviorInitialize(mission);
Console.WriteLine(GameSide.SceneLine(mission));

foreach (string step in args.Skip(1))
{
    Console.WriteLine("> " + step);
    if (step.StartsWith("select="))
    {
        player.PlayerOrderController.ClearSelectedFormations();
        foreach (string n in step.Substring(7).Split(',', StringSplitOptions.RemoveEmptyEntries))
            player.PlayerOrderController.SelectFormation(formations[int.Parse(n) - 1]);
    }
    else if (step == "start") mission.FinishDeployment();
    else if (step == "end") mission.EndBattle();
    else if (Enum.TryParse(step, true, out InputKey key)) Input.PressKey(key);
    else
    {
        Console.WriteLine("unknown step: " + step);
        return 1;
    }
    mission.Tick(0.1f);
    Console.WriteLine(GameSide.SceneLine(mission));
}
return 0;
