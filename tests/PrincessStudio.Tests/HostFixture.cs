using System.Numerics;
using Host;
using Elements.Battle;
using ImGuiNET;
using PrincessStudioDefinition;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PrincessStudio.Tests;

/// <summary>
/// One example host for the whole run, as the plug-in is loaded once a process: built in a fresh
/// work folder, then logged in and given the sample battle. What holds before the login is kept.
/// </summary>
public sealed class HostFixture : IDisposable
{
    public HostFixture()
    {
        _work = Path.Combine(Path.GetTempPath(), "ps-tests-" + Guid.NewGuid().ToString("N"));
        Host = new HostApp(_work);
        Run("cursor on", "frames 2");
        VerticesBeforeLogin = ImGui.GetDrawData().TotalVtxCount;
        Run("login", "frames 3");
        LogsBeforeBattle = BattleDataProcessor.Instance.ReceivedLogList.Count;
        Run("battle sample-battle.txt", "frames 3");
        SampleBattle = BattleDataProcessor.Instance;
    }

    private readonly string _work;

    public HostApp Host { get; }
    public int VerticesBeforeLogin { get; }
    /// <summary>The overlay drew its frames after the login with no battle yet: this many logs.</summary>
    public int LogsBeforeBattle { get; }
    public BattleDataProcessor SampleBattle { get; }

    public void Run(params string[] commands) => Host.RunScript(commands);

    public static string Data(string name) => Path.Combine(AppContext.BaseDirectory, "Data", name);

    /// <summary>
    /// Plays a battle script that leaves its battle running and runs check; then the battle ends,
    /// and the game's battle and the processor shown before are put back.
    /// </summary>
    public void InRunningBattle(string script, Action check)
    {
        var before = (BattleDataProcessor.Instance, BattleResourceManager.Instance, BattleHeaderController.Instance);
        try
        {
            Run($"battle {Data(script)}", "frames 1");
            check();
        }
        finally
        {
            BattleResourceManager.Instance.BattleManager.BattleLog.AddLog(Elements.eBattleLogType.WAVE_END_DAMAGE_AMOUNT, 0, 0, 0, 0, 0);
            (BattleDataProcessor.Instance, BattleResourceManager.Instance, BattleHeaderController.Instance) = before;
        }
    }

    /// <summary>Runs fn inside the named window (appended to, as ImGui allows) during the next frame.</summary>
    public T InWindow<T>(string window, Func<T> fn)
    {
        T result = default;
        void Probe()
        {
            ImGui.Begin(window);
            result = fn();
            ImGui.End();
        }
        DearImGuiInjection.DearImGuiInjection.Render += Probe;
        Run("frames 1");
        DearImGuiInjection.DearImGuiInjection.Render -= Probe;
        return result;
    }

    public void Dispose()
    {
        Host.Dispose();
        Directory.SetCurrentDirectory(AppContext.BaseDirectory);
        Directory.Delete(_work, true);
    }
}

[CollectionDefinition("host")]
public class HostCollection : ICollectionFixture<HostFixture> { }
