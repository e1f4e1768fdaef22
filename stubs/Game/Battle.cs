// Stand-in for the game's battle (Elements.Battle, Elements.Battle.Core): the battle state that the
// plug-in reads, the battle-log method and the per-frame update that it hooks, and a UB request.
// It simulates nothing: the host plays a battle into it entry by entry.
//
// The battle log. Every entry is AddLog(type, executor, target, value1, value2, value3), written at
// the battle's current frames: the render frame (FrameCount, every drawn frame) and the logical
// frame (the elapsed limit time times 60; it stands still while TimeStopped, as during a UB).
// Unit ids of six digits are the party's, longer ones the enemy's. Per type:
//   MISS                   executor's action missed target; value1 the action id.
//   SET_DAMAGE             executor dealt value1 damage to target, critical chance value2 in
//                          thousandths; value3 is 0 for a normal hit, 1 for a critical (twice the
//                          damage), 2 for a critical with doubled critical damage (four times).
//   SET_ABNORMAL           target's abnormal state value1 (eAbnormalState) begins (value2 1) or
//                          ends (value2 0); executor caused it.
//   SET_RECOVERY           target recovered value1 HP.
//   SET_BUFF_DEBUFF        target's BuffParamKind value1 changes by value2 (a buff above 0, a
//                          debuff below) for value3 logical frames; executor caused it.
//   SET_STATE              executor's action state becomes ActionState value1, with skill id
//                          value2 (0 for none).
//   BUTTON_TAP             executor's union burst was requested; value1 its skill id.
//   SET_ENERGY             executor's TP is now value1 (of 1000).
//   DAMAGE_CHARGE, GIVE_VALUE_ADDITIONAL, GIVE_VALUE_MULTIPLY
//                          value1 is added to (or multiplies, in thousandths) executor's next
//                          action value2; listed only.
//   WAVE_END_HP            at the wave's end, executor's HP is value1.
//   WAVE_END_DAMAGE_AMOUNT at the wave's end, executor dealt value1 in all; the last entry of a
//                          battle.
//   BREAK                  target's break gauge broke.
using System.Runtime.CompilerServices;
using Elements.Battle.Core;

namespace Elements.Battle.Core
{
    public enum ActionState { Idle = 0, Attack = 1, UnionBurst = 2, Skill = 3, Walk = 4, Die = 5 }
}

namespace Elements.Battle
{
    public enum eBattleGameState { NONE = 0, WAVE_IN_PROGRESS = 1, WAVE_END = 2 }

    public enum eAbnormalState { NONE = 0, POISON = 1, BURN = 2, PARALYSIS = 3, FREEZE = 4, STUN = 5, SLEEP = 6, SILENCE = 7, CONFUSION = 8 }

    public class UnitCtrl
    {
        public int UnitId;
        public long Hp;
        public long MaxHp;
        public int Energy;
        public int UnionBurstSkillId;
    }

    public class BattleLog
    {
        public BattleLog(BattleManager battleManager) { BattleManager = battleManager; }
        public BattleManager BattleManager { get; }

        /// <summary>The game's battle-log method, hooked by the plug-in. It only keeps the count.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddLog(eBattleLogType logType, long executorId, long targetId, long value1, long value2, long value3)
        {
            Count++;
        }

        public int Count { get; private set; }
    }

    public class BattleManager
    {
        public BattleManager(int randomSeed, float timeLimit)
        {
            RandomSeed = randomSeed;
            LimitTime = timeLimit;
            TimeLimit = timeLimit;
            BattleLog = new BattleLog(this);
        }

        public int RandomSeed;
        public float LimitTime;
        /// <summary>The remaining time in seconds.</summary>
        public float TimeLimit;
        public int FrameCount;
        public int LogicalFrame;
        public bool TimeStopped;
        public eBattleGameState GameState = eBattleGameState.WAVE_IN_PROGRESS;
        public bool Retired;
        public List<UnitCtrl> UnitList = new();
        public List<UnitCtrl> EnemyList = new();
        public BattleLog BattleLog;

        /// <summary>The game's per-frame battle update, hooked by the plug-in.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update()
        {
            if (GameState != eBattleGameState.WAVE_IN_PROGRESS) return;
            FrameCount++;
            if (!TimeStopped) LogicalFrame++;
            TimeLimit = LimitTime - LogicalFrame / 60f;
        }

        /// <summary>A UB request logs BUTTON_TAP at the current frame, as the game's button does.</summary>
        public void RequestUnionBurst(int unitId)
        {
            var unit = UnitList.Concat(EnemyList).FirstOrDefault(u => u.UnitId == unitId);
            BattleLog.AddLog(eBattleLogType.BUTTON_TAP, unitId, unitId, unit?.UnionBurstSkillId ?? 0, 0, 0);
        }

        public void RetireBattle()
        {
            Retired = true;
            GameRequests.Add("retire");
            GameState = eBattleGameState.WAVE_END;
        }
    }

    public class BattleResourceManager : Singleton<BattleResourceManager>
    {
        public BattleManager BattleManager;
    }

    public class BattleHeaderController
    {
        public static BattleHeaderController Instance { get; set; }
        public BattleManager battleManager;
    }
}
