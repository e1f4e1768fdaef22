// Stand-in for the game playing a battle: reads a battle script and plays it into the game's
// battle stand-in frame by frame. One directive a line ('#' starts a comment):
//   seed N                       the battle's random seed (first, before the units)
//   unit ID HP TP UB_SKILL       a party unit, in party order; enemy ID HP TP UB_SKILL: an enemy
//   run N                        N frames of the battle's per-frame update
//   stop / go                    logical time stops (a UB's animation) / goes on
//   log TYPE EXECUTOR TARGET V1 V2 V3   one battle-log entry (see stubs/Game/Battle.cs)
//   tap ID                       the unit's UB button
//   end                          the wave ends
using Elements;
using Elements.Battle;

namespace Host;

public static class BattlePlayer
{
    public static BattleManager Play(string path)
    {
        BattleManager battle = null;
        foreach (var raw in File.ReadLines(path))
        {
            var line = raw.Split('#')[0].Trim();
            if (line.Length == 0) continue;
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            long Number(int i) => long.Parse(words[i]);
            switch (words[0])
            {
                case "seed":
                    battle = new BattleManager((int)Number(1), float.Parse(Localization.dictionary["time_limit"][0]));
                    BattleResourceManager.Instance = new BattleResourceManager { BattleManager = battle };
                    BattleHeaderController.Instance = new BattleHeaderController { battleManager = battle };
                    break;
                case "unit":
                case "enemy":
                    var unit = new UnitCtrl { UnitId = (int)Number(1), Hp = Number(2), MaxHp = Number(2), Energy = (int)Number(3), UnionBurstSkillId = (int)Number(4) };
                    (words[0] == "unit" ? battle.UnitList : battle.EnemyList).Add(unit);
                    break;
                case "run":
                    for (long i = Number(1); i > 0 && battle.GameState == eBattleGameState.WAVE_IN_PROGRESS; i--)
                        battle.Update();
                    break;
                case "stop":
                    battle.TimeStopped = true;
                    break;
                case "go":
                    battle.TimeStopped = false;
                    break;
                case "log":
                    battle.BattleLog.AddLog(Enum.Parse<eBattleLogType>(words[1]), Number(2), Number(3), Number(4), Number(5), Number(6));
                    break;
                case "tap":
                    battle.RequestUnionBurst((int)Number(1));
                    break;
                case "end":
                    battle.GameState = eBattleGameState.WAVE_END;
                    break;
                default:
                    throw new FormatException($"{path}: unknown directive '{words[0]}'");
            }
        }
        return battle;
    }
}
