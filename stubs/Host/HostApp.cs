// The example host: BepInEx (loads the plug-in with its log and .cfg), DearImGuiInjection (the
// ImGui context and a frame to draw in), Unity's loop (the main-thread queue once a frame), the
// game (its server, its login and its battles) and a user (mouse, keys, text, file dialogs), on
// this machine. Commands, one a line:
//   frames N | mouse X Y | click X Y [left|right|double] | drag X1 Y1 X2 Y2 [left|right]
//   wheel N [ctrl] | key NAME [ctrl|shift] | text STRING | cursor on|off | login | battle FILE
//   view VIEW [BEFORE_VIEW] [QUEST_ID] | dialog PATH|cancel | shot FILE.png | quit
// Each request the game receives (a clan battle start, a talent quest start, a retire) is printed.
using System.Numerics;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using BepInEx.Configuration;
using BepInEx.Logging;
using DearImGuiInjection;
using Elements;
using ImGuiNET;
using Microsoft.Data.Sqlite;
using PrincessStudio;
using PrincessStudioDefinition.Controllers;

namespace Host;

public sealed class HostApp : IDisposable
{
    private readonly SoftwareRenderer _renderer;
    private readonly string _startDir;

    public HostApp(string workDir)
    {
        WorkDir = Path.GetFullPath(workDir);
        _startDir = Directory.GetCurrentDirectory();
        string assets = Path.Combine(WorkDir, "assets");
        CopyDirectory(Path.Combine(AppContext.BaseDirectory, "assets"), assets);
        BuildMasterData(Path.Combine(AppContext.BaseDirectory, "master.sql"), Path.Combine(assets, "master.db"));
        Directory.SetCurrentDirectory(WorkDir);
        DearImGuiInjection.DearImGuiInjection.AssetsFolderPath = assets;

        Server = new PrincessStudioServer.PrincessStudioServer();
        ConfigPath = Path.Combine(WorkDir, "BepInEx", "config", "PrincessStudio.cfg");
        PointConfigAtServer(ConfigPath, Server.Url);

        // The game as it runs before a battle.
        ManagerSingleton<ViewManager>.Instance = new ViewManager { CurrentViewId = eViewId.MYPAGE };
        ManagerSingleton<SaveDataManager>.Instance = new SaveDataManager();
        Singleton<UserData>.Instance = new UserData();

        ImGui.CreateContext();
        var io = ImGui.GetIO();
        io.ConfigFlags |= ImGuiConfigFlags.DockingEnable;
        io.DisplaySize = new Vector2(1600, 900);
        unsafe { io.NativePtr->IniFilename = null; }
        io.Fonts.AddFontDefault();
        io.Fonts.GetTexDataAsRGBA32(out IntPtr pixels, out int width, out int height, out int bytesPerPixel);
        var font = new byte[width * height * bytesPerPixel];
        System.Runtime.InteropServices.Marshal.Copy(pixels, font, 0, font.Length);
        io.Fonts.SetTexID((IntPtr)1);
        _renderer = new SoftwareRenderer(font, width, height);

        // As BepInEx does: the log and the config, then Load. Unity logs a queued callback's exception.
        GameRequests.Received += request => Print($"game: {request}");
        LogSource = new ManualLogSource("PrincessStudio");
        UnityMainThreadDispatcher.ExceptionLogger = e => LogSource.LogError(e);
        Plugin = new Plugin { Log = LogSource, Config = new ConfigFile(ConfigPath, true) };
        Plugin.Load();
    }

    public string WorkDir { get; }
    public string ConfigPath { get; }
    public PrincessStudioServer.PrincessStudioServer Server { get; }
    public ManualLogSource LogSource { get; }
    public Plugin Plugin { get; }
    public List<string> Output { get; } = new();

    /// <summary>One frame: the game's delayed callbacks and Unity's queue, then the injected render between NewFrame and Render.</summary>
    public void Frame()
    {
        // As Unity does, a delayed callback runs once its frames have passed.
        var callbacks = ManagerSingleton<ViewManager>.Instance.DelayedCallbacks;
        var due = callbacks.Where(c => c.Frames <= 1).ToList();
        callbacks.RemoveAll(c => c.Frames <= 1);
        for (int i = 0; i < callbacks.Count; i++) callbacks[i] = (callbacks[i].Frames - 1, callbacks[i].Callback);
        due.ForEach(c => c.Callback.Invoke());
        UnityMainThreadDispatcher.RunQueued();
        ImGui.GetIO().DeltaTime = 1f / 60f;
        ImGui.NewFrame();
        DearImGuiInjection.DearImGuiInjection.InvokeRender();
        ImGui.Render();
    }

    public void RunScript(IEnumerable<string> lines)
    {
        foreach (var line in lines)
            if (!Execute(line)) return;
    }

    /// <summary>Runs one command; false after quit.</summary>
    public bool Execute(string line)
    {
        line = line.Trim();
        if (line.Length == 0 || line.StartsWith('#')) return true;
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string Word(int i, string fallback = "") => words.Length > i ? words[i] : fallback;
        float Number(int i) => float.Parse(words[i], System.Globalization.CultureInfo.InvariantCulture);
        var io = ImGui.GetIO();

        switch (words[0])
        {
            case "frames":
                for (int i = 0; i < (int)Number(1); i++)
                {
                    Frame();
                    Thread.Sleep(1);
                }
                break;
            case "mouse":
                io.AddMousePosEvent(Number(1), Number(2));
                Frame();
                break;
            case "click":
                io.AddMousePosEvent(Number(1), Number(2));
                Frame();
                int button = Word(3) == "right" ? 1 : 0;
                for (int i = Word(3) == "double" ? 2 : 1; i > 0; i--)
                {
                    io.AddMouseButtonEvent(button, true);
                    Frame();
                    io.AddMouseButtonEvent(button, false);
                    Frame();
                }
                break;
            case "drag":
                int dragButton = Word(5) == "right" ? 1 : 0;
                var from = new Vector2(Number(1), Number(2));
                var to = new Vector2(Number(3), Number(4));
                io.AddMousePosEvent(from.X, from.Y);
                Frame();
                io.AddMouseButtonEvent(dragButton, true);
                Frame();
                for (int step = 1; step <= 10; step++)
                {
                    var at = Vector2.Lerp(from, to, step / 10f);
                    io.AddMousePosEvent(at.X, at.Y);
                    Frame();
                }
                io.AddMouseButtonEvent(dragButton, false);
                Frame();
                break;
            case "wheel":
                bool ctrl = Word(2) == "ctrl";
                io.AddKeyEvent(ImGuiKey.LeftCtrl, ctrl);
                io.AddKeyEvent(ImGuiKey.ImGuiMod_Ctrl, ctrl);
                Frame();
                io.AddMouseWheelEvent(0, Number(1));
                Frame();
                io.AddKeyEvent(ImGuiKey.LeftCtrl, false);
                io.AddKeyEvent(ImGuiKey.ImGuiMod_Ctrl, false);
                Frame();
                break;
            case "key":
                var (modifier, mod) = Word(2) == "ctrl" ? (ImGuiKey.LeftCtrl, ImGuiKey.ImGuiMod_Ctrl) : Word(2) == "shift" ? (ImGuiKey.LeftShift, ImGuiKey.ImGuiMod_Shift) : (ImGuiKey.None, ImGuiKey.None);
                if (modifier != ImGuiKey.None) { io.AddKeyEvent(modifier, true); io.AddKeyEvent(mod, true); }
                io.AddKeyEvent(Enum.Parse<ImGuiKey>(Word(1), true), true);
                Frame();
                io.AddKeyEvent(Enum.Parse<ImGuiKey>(Word(1), true), false);
                if (modifier != ImGuiKey.None) { io.AddKeyEvent(modifier, false); io.AddKeyEvent(mod, false); }
                Frame();
                break;
            case "text":
                io.AddInputCharactersUTF8(line.Substring(line.IndexOf(' ') + 1));
                Frame();
                break;
            case "cursor":
                DearImGuiInjection.DearImGuiInjection.IsCursorVisible = Word(1) == "on";
                Frame();
                break;
            case "login":
                LogIn();
                break;
            case "battle":
                var battle = BattlePlayer.Play(Resolve(Word(1)));
                Print($"battle: seed {battle.RandomSeed}, {battle.BattleLog.Count} log entries, {battle.FrameCount} render frames");
                Frame();
                break;
            case "view":
                var view = ManagerSingleton<ViewManager>.Instance;
                (view.CurrentViewId, view.BeforeViewId) = (Enum.Parse<eViewId>(Word(1)), Enum.Parse<eViewId>(Word(2, "NONE")));
                _Elements._TalentQuestUtility.QuestId = int.Parse(Word(3, "0"));
                Frame();
                break;
            case "dialog":
                FileDialog.NextAnswer = Word(1) == "cancel" ? null : Path.GetFullPath(line.Substring(line.IndexOf(' ') + 1));
                break;
            case "shot":
                _renderer.Save(ImGui.GetDrawData(), Path.GetFullPath(Word(1)));
                Print($"shot: {Path.GetFullPath(Word(1))}");
                break;
            case "quit":
                return false;
            default:
                Print($"unknown command: {line}");
                break;
        }
        return true;
    }

    /// <summary>The game client logs in to the server; frames run until the plug-in's session has started.</summary>
    private void LogIn()
    {
        Server.LogIn(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "session.json")));
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (ApiController.Session.SessionId == null && DateTime.UtcNow < deadline)
        {
            Frame();
            Thread.Sleep(10);
        }
        Frame();
        Print(ApiController.Session.SessionId == null ? "login: no session" : $"login: session {ApiController.Session.SessionId}");
    }

    private void Print(string text)
    {
        Output.Add(text);
        Console.WriteLine(text);
    }

    /// <summary>A file named by a command: in the work folder, else where the host was started, else beside the host.</summary>
    private string Resolve(string path) =>
        new[] { path, Path.Combine(_startDir, path) }.FirstOrDefault(File.Exists) ?? Path.Combine(AppContext.BaseDirectory, path);

    private static void CopyDirectory(string from, string to)
    {
        foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(to, Path.GetRelativePath(from, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(file, target, true);
        }
    }

    private static void BuildMasterData(string sqlPath, string dbPath)
    {
        SqliteConnection.ClearAllPools();
        if (File.Exists(dbPath)) File.Delete(dbPath);
        using var connection = new SqliteConnection($"Data Source={dbPath}");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = File.ReadAllText(sqlPath);
        command.ExecuteNonQuery();
    }

    /// <summary>Points the plug-in's server setting at this run's server, keeping the other settings.</summary>
    private static void PointConfigAtServer(string configPath, string url)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(configPath));
        var text = File.Exists(configPath) ? File.ReadAllText(configPath) : "";
        text = Regex.IsMatch(text, @"(?m)^Url = .*$")
            ? Regex.Replace(text, @"(?m)^Url = .*$", $"Url = {url}")
            : text + $"\n[Server]\nUrl = {url}\n";
        File.WriteAllText(configPath, text);
    }

    public void Dispose()
    {
        Server.Dispose();
        SqliteConnection.ClearAllPools();
    }
}
