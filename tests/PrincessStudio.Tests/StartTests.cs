/*
 * Tests the plugin as loaded by a shared host fixture: Harmony patches, session startup, drawing
 * that waits for login, configs saved to and loaded from the test server, and settings kept across
 * a reload. The tests change static state in ApiController.Session and BattleConfigurations, so
 * each one restores what later tests rely on.
 */
using BepInEx.Configuration;
using Elements;
using Elements.Battle;
using HarmonyLib;
using ImGuiNET;
using PrincessStudioDefinition.Config;
using PrincessStudioDefinition.Controllers;
using PrincessStudioDefinition.Models.Battle;
using Xunit;

namespace PrincessStudio.Tests;

/// <summary>
/// Sharing the "host" collection gives all tests one fixture, and xUnit does not run them in
/// parallel.
/// </summary>
[Collection("host")]
public class StartTests(HostFixture fixture)
{
    [Fact]
    public void LoadPatchesTheGameStartsTheSessionAndDrawsOnlyAfterLogin()
    {
        // Each patched method must have a postfix owned by "PrincessStudio".
        Assert.Contains(Harmony.GetPatchInfo(typeof(BattleLog).GetMethod(nameof(BattleLog.AddLog))).Postfixes, p => p.owner == "PrincessStudio");
        Assert.Contains(Harmony.GetPatchInfo(typeof(BattleManager).GetMethod(nameof(BattleManager.Update))).Postfixes, p => p.owner == "PrincessStudio");
        // The trailing slash is trimmed so the check matches either way the URL is written.
        Assert.Contains(fixture.Host.Server.Url.TrimEnd('/'), File.ReadAllText(fixture.Host.ConfigPath));

        Assert.Equal(0, fixture.VerticesBeforeLogin);
        Assert.Equal(0, fixture.LogsBeforeBattle);
        Assert.NotNull(ApiController.Session.SessionId);
        Assert.Equal(20261213, ApiController.Session.Config.Seed);
        Assert.Equal(180, ApiController.Session.OpponentConfig.Characters[0].level);
        fixture.Run("frames 1");
        Assert.True(ImGui.GetDrawData().TotalVtxCount > 0);

        fixture.Run("cursor off");
        // With the cursor off nothing is drawn, so the vertex count is zero.
        Assert.Equal(0, ImGui.GetDrawData().TotalVtxCount);
        // Turns drawing back on for later tests.
        fixture.Run("cursor on", "frames 1");
    }

    [Fact]
    public void SavedConfigsComeBackFromTheServerAndSendAllReachesIt()
    {
        ApiController.Session.Config.Lap = 9;
        ApiController.Session.OpponentConfig.Lap = 11;
        RpcManager.SaveConfig();
        RpcManager.SaveConfigOpp();
        // Clearing both laps shows that the asserted 9 and 11 come back from the server, not from
        // memory.
        ApiController.Session.Config.Lap = ApiController.Session.OpponentConfig.Lap = 0;

        RpcManager.LoadConfig();
        RpcManager.LoadConfigOpp();
        RpcManager.SetNextTimeSendAll();

        Assert.Equal(9, ApiController.Session.Config.Lap);
        Assert.Equal(11, ApiController.Session.OpponentConfig.Lap);
        Assert.True(fixture.Host.Server.SendAll);
    }

    [Fact]
    public void SettingsSurviveARestartAndAnEmptyTimelineListFallsBackToTheDefault()
    {
        var timelines = BattleConfigurations.TimeLineDataValues.Get();
        timelines[0].TimeLineName = "edited in place";
        BattleConfigurations.TimeLineDataValues.Set(timelines);
        BattleConfigurations.LimitTimeValue.Set(77);
        BattleConfigurations.MinionValues.Set(new[] { 400001, 0, 0, 0, 0 });
        try
        {
            // A fresh ConfigFile reads the file from disk, so this acts like a restart.
            BattleConfigurations.ConfigInitialize(new ConfigFile(fixture.Host.ConfigPath, false));
            Assert.Equal(77, BattleConfigurations.LimitTimeValue.Get());
            Assert.Equal(400001, BattleConfigurations.MinionValues.Get()[0]);
            Assert.Equal("edited in place", BattleConfigurations.TimeLineDataValues.Get()[0].TimeLineName);

            BattleConfigurations.TimeLineDataValues.Set(new List<GuildTimelineData>());
            // An empty list reads back as one "Default" timeline.
            Assert.Equal("Default", Assert.Single(BattleConfigurations.TimeLineDataValues.Get()).TimeLineName);
        }
        finally
        {
            // Rebinds to the plugin's own config even if an assertion fails.
            BattleConfigurations.ConfigInitialize(fixture.Host.Plugin.Config);
        }
    }
}
