/*
 * Checks what a BattleDataProcessor builds from the battle logs the shared HostFixture plays:
 * per-unit state and abnormal-state spans, damage totals, UB times in logical and render frames,
 * and the status panels read at a chosen frame. Most tests read the fixture's sample battle. The
 * rest play further battle scripts through the host, and each of those adds a processor to
 * BattleDataProcessor.Instances and makes it Instance. Saved timelines go into
 * BattleConfigurations.TimeLineDataValues, which every test in the collection shares, so checks
 * index from the count taken before the action.
 */
using System.Reflection;
using Elements;
using Elements.Battle;
using PrincessStudio.Overlay;
using PrincessStudioDefinition;
using PrincessStudioDefinition.Config;
using PrincessStudioDefinition.Models.Battle;
using PrincessStudioDefinition.Models.Battle.UnitCtrl;
using Xunit;

namespace PrincessStudio.Tests;

/// <summary>
/// Belongs to the "host" collection, so it runs one test at a time on the single host built for the
/// whole run.
/// </summary>
[Collection("host")]
public class BattleTests(HostFixture fixture)
{
    private BattleDataProcessor Sample => fixture.SampleBattle;

    [Fact]
    public void TheSampleBattleGivesItsLogStatesDamageAndEnd()
    {
        Assert.Equal(558, Sample.ReceivedLogList.Count);
        Assert.False(Sample.InBattle);
        Assert.Equal(new[] { 100101, 100201, 100301, 100401, 100501 }, Sample.PlayerIds);
        Assert.Equal(401010401, Sample.EnemyUnitid);

        var firstAttack = Sample.AllUnitStateInputDic[100101][0];
        // A state span is (Type, start, end) in logical frames; Hiyori's first, of type 1, runs
        // from frame 20 to 60.
        Assert.Equal((1, 20, 60), (firstAttack.Type, firstAttack.StartLogicalFrameCount, firstAttack.EndLogicalFrameCount));
        Assert.Equal("Sunny Punch", Sample.AllUnitStateInputDic[100101].First(s => s.Type == 2).SkillData.SkillName);
        // The states still open at the end end with the battle.
        Assert.All(Sample.AllUnitStateInputDic.Values, states => Assert.Equal((1800, 2600), (states[^1].EndLogicalFrameCount, states[^1].EndRenderFrameCount)));

        var paralysis = Assert.Single(Sample.AllUnitAbnormalStateInputDic[100201]);
        // Unit 100201 has exactly one abnormal state, a paralysis from logical frame 600 to 780.
        Assert.Equal((eAbnormalState.PARALYSIS, 600, 780), (paralysis.State, paralysis.StartLogicalFrameCount, paralysis.EndLogicalFrameCount));
        // An abnormal state that never ends lasts to the end of the timeline.
        var poison = Assert.Single(Sample.AllUnitAbnormalStateInputDic[100301]);
        Assert.Equal((1200, 5400), (poison.StartLogicalFrameCount, poison.EndLogicalFrameCount));

        long dealt = Sample.PlayerUnitDamageDic.Values.SelectMany(d => d).Sum(d => d.DealtDamage);
        Assert.Equal(6070014, dealt);
        Assert.Equal(dealt, Sample.TotalDealtDamage);
        // Per critical hit, the bonus is dealt minus the base: a doubled-rate critical is four
        // times its base and any other critical twice, so 1000 dealt gives 750 or 500 of bonus;
        // non-critical hits add nothing.
        Assert.Equal(Sample.PlayerUnitDamageDic.Values.SelectMany(d => d).Where(d => d.IsCritical).Sum(d => d.DealtDamage - d.DealtDamage / (d.CriticalDamageRateDoubled ? 4 : 2)), Sample.TotalCriticalDamage);
        // The expected total lies between the non-critical part of what was dealt and twice what
        // was dealt.
        Assert.InRange(Sample.TotalExpectedDamage, dealt - Sample.TotalCriticalDamage, dealt * 2);
    }

    [Fact]
    public void DamageDerivesCriticalAndExpectedValues()
    {
        // With a doubled rate, 1000 dealt gives base 250 and CriticalDamage 750; at CriticalRate
        // 0.2 the expected value is round(250 × (1 + 0.2 × 3)) = 400.
        var hit = Sample.PlayerUnitDamageDic.Values.SelectMany(d => d).First(d => d.CriticalDamageRateDoubled);
        long baseDamage = hit.DealtDamage / 4;
        Assert.Equal(hit.DealtDamage - baseDamage, hit.CriticalDamage);
        Assert.Equal((long)Math.Round(baseDamage * (1 + hit.CriticalRate * 3)), hit.ExpectedDamage);
        // A hit that did not crit keeps all its damage as base: 1000 at rate 0.2 expects
        // round(1000 × 1.2) = 1200, with CriticalDamage 0.
        var plain = Sample.PlayerUnitDamageDic.Values.SelectMany(d => d).First(d => !d.IsCritical);
        Assert.Equal(0, plain.CriticalDamage);
        Assert.Equal((long)Math.Round(plain.DealtDamage * (1 + plain.CriticalRate)), plain.ExpectedDamage);
    }

    [Fact]
    public void UbTimesComeInLogicalAndRenderFramesAndTheCsvLogRebuildsThem()
    {
        // Time stands still for 90 render frames during each UB.
        Assert.Equal(new List<float> { 300, 1320 }, Sample.UbTimes[0]);
        // 1770 − 1320 = 450 render frames, five stops of 90, separate the logical and render times
        // of Hiyori's second UB.
        Assert.Equal(new List<float> { 300, 1770 }, Sample.UbTimesReal[0]);
        Assert.Equal(new List<float> { 420, 1320 }, Sample.UbTimes[2]);
        // Rei's UBs come 90 and 540 render frames late: one stop before the first, six before the
        // second, so her 1320 ranks after Hiyori's.
        Assert.Equal(new List<float> { 510, 1860 }, Sample.UbTimesReal[2]);
        // Index 5 has no UB, so its list exists and is empty.
        Assert.Empty(Sample.UbTimes[5]);

        var count = BattleConfigurations.TimeLineDataValues.Get().Count;
        // SetUbTimes is private, so it is called through reflection with its exact parameter
        // types; the call appends a timeline built from the battle.
        typeof(BattleResult).GetMethod("SetUbTimes", BindingFlags.NonPublic | BindingFlags.Static, new[] { typeof(BattleDataProcessor), typeof(string) })
            .Invoke(null, new object[] { Sample, "from csv" });
        var timeline = BattleConfigurations.TimeLineDataValues.Get()[count];
        // FrameType 1 marks times in render frames, and the lists taken over are UbTimesReal.
        Assert.Equal((1, "from csv"), (timeline.FrameType, timeline.TimeLineName));
        Assert.Equal(Sample.UbTimesReal.Take(5), timeline.PlayerGroupData.UBExecTimeData.Take(5));
        // The new timeline sits at the old count, and AutoUB_GUI selects it.
        Assert.Equal(count, BattleConfigurations.AutoUB_GUISelectedIndexValue.Get());
    }

    [Fact]
    public void StatusesAtATimeComeFromTheBattle()
    {
        var current = BattleDataProcessor.Instance;
        // Instance is global; the finally restores the previous one even when an assert fails, so
        // later tests see the processor they expect.
        BattleDataProcessor.Instance = Sample;
        try { StatusesAtATime(); }
        finally { BattleDataProcessor.Instance = current; }
    }

    private static void StatusesAtATime()
    {
        // Update(frame) rebuilds each panel's rows from the current Instance at that logical
        // frame; the ATK buff of 250–850 shows at 400 and is gone at 900.
        var buffs = BattleData.BuffBattleStatusX.Instance;
        buffs.Update(400);
        Assert.Equal("Hiyori", buffs.UnitCtrls[100101].Name.Text);
        Assert.Equal("ATK +500 (250-850)", Assert.Single(buffs.UnitCtrls[100101].BuffList).ToString());
        buffs.Update(900);
        Assert.Empty(buffs.UnitCtrls[100101].BuffList);

        var debuffs = BattleData.BuffBattleStatusY.Instance;
        debuffs.Update(700);
        // The debuff panel lists abnormal states by name and span: unit 100201's paralysis of
        // 600–780 is on at 700, and its HP line is filled too.
        Assert.Equal("PARALYSIS (600-780)", Assert.Single(debuffs.UnitCtrls[100201].BuffList));
        Assert.StartsWith("HP ", debuffs.UnitCtrls[100201].Hp.Text);

        // The panel's menu bar filters the list by kind.
        buffs.Update(400);
        // Filter holds the kinds to show and BuffListFiltered applies it, so DEF hides the ATK
        // buff and ATK lets it through.
        buffs.UnitCtrls[100101].Filter = new HashSet<BuffParamKind> { BuffParamKind.DEF };
        Assert.Empty(buffs.UnitCtrls[100101].BuffListFiltered);
        buffs.UnitCtrls[100101].Filter = new HashSet<BuffParamKind> { BuffParamKind.ATK };
        Assert.Single(buffs.UnitCtrls[100101].BuffListFiltered);

        // The enemy panel holds the boss alone and lists its log lines as "frame: text"; the UB at
        // 1500 is among them at frame 1800.
        var enemy = BattleData.LogBattleStatusZ.Instance;
        enemy.Update(1800);
        Assert.Equal("Wyvern", Assert.Single(enemy.UnitCtrls).Value.Name.Text);
        Assert.Contains("1500: UB 4010101", enemy.UnitCtrls[401010401].BuffList);
    }

    [Fact]
    public void ABattleInProgressListsItsRunningStatesInItsOwnUnitOrderWhateverKindsAreOn()
    {
        var party = BattleData.BuffBattleStatusY.Instance;
        BattleDataProcessor.Instance = Sample;
        // The panel is filled from the sample first, so the running battle's three rows must
        // replace the sample's five, not add to them.
        party.Update(0);
        // InRunningBattle ends the battle and restores Instance afterwards, so the check runs only
        // while the script's battle is live.
        fixture.InRunningBattle("running-battle.txt", () =>
        {
            // At frame 150, the newest entry's, Rei's POISON and the boss's STUN from frame 60 run on.
            party.Update(150);
            Assert.Equal(new[] { 170101, 100301, 100101 }, party.UnitCtrls.Keys);
            Assert.Equal("POISON (60-150)", Assert.Single(party.UnitCtrls[100301].BuffList));
            Assert.Equal("STUN (60-150)", Assert.Single(BattleData.LogBattleStatusY.Instance.UnitCtrls[401010401].BuffList));

            // A kind switched on chooses among the buffs and debuffs; the other rows stay.
            party.UnitCtrls[100301].Filter = new HashSet<BuffParamKind> { BuffParamKind.ATK };
            Assert.Single(party.UnitCtrls[100301].BuffListFiltered);
        });
    }

    [Fact]
    public void ASecondBattleOpensANewProcessorAfterAnEndOrARetire()
    {
        // Each battle played adds one processor and makes it Instance, while the sample keeps its
        // 558 entries.
        int before = BattleDataProcessor.Instances.Count;
        fixture.Run($"battle {HostFixture.Data("autoub-battle.txt")}");
        Assert.Equal(before + 1, BattleDataProcessor.Instances.Count);
        Assert.NotSame(Sample, BattleDataProcessor.Instance);
        Assert.Equal(558, Sample.ReceivedLogList.Count);
        Assert.Equal(new[] { 100101, 100201 }, BattleDataProcessor.Instance.PlayerIds);

        // Battle B, retired with AutoUB_GUI's Retire, logs no end: the next battle's log ends it.
        fixture.Run($"battle {HostFixture.Data("running-battle.txt")}", "click 49 9", "frames 3", "click 1524 47", "frames 2");
        Assert.Equal("game: retire", fixture.Host.Output[^1]);
        var retired = BattleDataProcessor.Instance;
        fixture.Run($"battle {HostFixture.Data("autoub-battle.txt")}");
        // Two processors more than before: the retired battle's and the one after it. The retired
        // one is closed with 4 entries, and its open poison is stretched to 5400.
        Assert.Equal(before + 3, BattleDataProcessor.Instances.Count);
        Assert.Equal((false, 4, 5400), (retired.InBattle, retired.ReceivedLogList.Count, retired.AllUnitAbnormalStateInputDic[100301][0].EndLogicalFrameCount));
        Assert.Equal(new[] { 100101, 100201 }, BattleDataProcessor.Instance.PlayerIds);
        Assert.Equal(2, BattleDataProcessor.Instance.ReceivedLogList.Count);

        // Saved from its CSV log, the three-unit battle gives AutoUB_GUI the six lists it draws.
        BattleDataProcessor.Instances.Remove(retired);
        BattleDataProcessor.Instances.Add(retired);
        int count = BattleConfigurations.TimeLineDataValues.Get().Count;
        // Opens BattleResult, saves the battle from its CSV log through the row's context menu,
        // confirms, and closes the window again.
        fixture.Run("click 553 9", "frames 2", "click 40 52 right", "frames 2", "click 60 92", "frames 3", "click 731 478", "frames 3", "click 553 9", "frames 2");
        // The three-unit battle yields six lists, the same number GuildTimelineData(6) creates.
        Assert.Equal(6, BattleConfigurations.TimeLineDataValues.Get()[count].PlayerGroupData.UBExecTimeData.Count);
    }

    [Theory]
    [InlineData(0, 120, 200)]
    [InlineData(1, 90, 170)]
    public void AutoUBRequestsTheTimelinesUBsAtTheirFrames(int frameType, int firstLogical, int lastLogical)
    {
        var timelines = BattleConfigurations.TimeLineDataValues.Get();
        // GuildTimelineData(6) gives six UB columns; FrameType 0 reads the times as logical
        // frames, and 1 reads them as render frames.
        var timeline = new GuildTimelineData(6) { TimeLineName = "auto", FrameType = frameType };
        // Column 0 holds its times falling, as a sheet in seconds imports them.
        timeline.PlayerGroupData.UBExecTimeData[0].AddRange(new[] { 200f, 120f });
        // 120.01 orders unit 100201's UB just after column 0's 120, so the taps come 100101,
        // 100201, 100101.
        timeline.PlayerGroupData.UBExecTimeData[1].Add(120.01f);
        // Column 5 has no unit in this two-unit battle, so its 30 produces no tap.
        timeline.PlayerGroupData.UBExecTimeData[5].Add(30f);
        timelines.Add(timeline);
        BattleConfigurations.TimeLineDataValues.Set(timelines);
        BattleConfigurations.AutoUB_GUISelectedIndexValue.Set(timelines.Count - 1);
        // UseAutoUB is shared configuration; the finally turns it off even if the battle throws.
        BattleConfigurations.UseAutoUBValue.Set(true);
        try
        {
            fixture.Run($"battle {HostFixture.Data("autoub-battle.txt")}");
        }
        finally
        {
            BattleConfigurations.UseAutoUBValue.Set(false);
        }

        var taps = BattleDataProcessor.Instance.ReceivedLogList.Where(l => l.LogType == (int)eBattleLogType.BUTTON_TAP).ToList();
        Assert.Equal(new[] { 100101, 100201, 100101 }, taps.Select(t => t.SourceUnitID));
        // Render frames run 30 ahead of logical ones after the stop.
        Assert.Equal(new[] { firstLogical, firstLogical, lastLogical }, taps.Select(t => t.LogicalFrameCount));
    }
}
