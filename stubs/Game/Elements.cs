// Stand-in for the game's own types that the plug-in calls outside the battle (Elements, _Elements,
// Localization). Plain: fields and properties the host sets, methods that only record what they
// were asked and tell the host of it (GameRequests), and blank unit icons.
using Il2CppAction = Il2CppSystem.Action;

/// <summary>Not the game's: each request the game stand-in receives, told to the host, which prints it.</summary>
public static class GameRequests
{
    public static event Action<string> Received;
    internal static void Add(string request) => Received?.Invoke(request);
}

public static class Localization
{
    /// <summary>The game's localized texts; "time_limit" holds the battle's limit in seconds.</summary>
    public static Dictionary<string, string[]> dictionary = new() { ["time_limit"] = new[] { "90" } };
}

namespace _Elements
{
    public static class _TalentQuestUtility
    {
        public static int QuestId;
    }
}

namespace Elements
{
    public enum eBattleLogType
    {
        INVALID_VALUE = -1,
        MISS = 1,
        SET_DAMAGE = 2,
        SET_ABNORMAL = 3,
        SET_RECOVERY = 4,
        SET_BUFF_DEBUFF = 5,
        SET_STATE = 6,
        BUTTON_TAP = 7,
        SET_ENERGY = 8,
        DAMAGE_CHARGE = 9,
        GIVE_VALUE_ADDITIONAL = 10,
        GIVE_VALUE_MULTIPLY = 11,
        WAVE_END_HP = 12,
        WAVE_END_DAMAGE_AMOUNT = 13,
        BREAK = 14,
    }

    public enum ePartyType { PARTY_DEFENCE = 2, PARTY_CLAN_DEFENCE = 10 }

    public enum eUnitBattlePos { Unit1 = 1, Unit2 = 2, Unit3 = 3 }

    public enum eViewId { NONE = 0, MYPAGE = 1, CLAN_BATTLE_TOP = 2, CLAN_BATTLE_BATTLE_MAP = 3, ADVENTORI_TOP = 4 }

    public static class TalentQuestDefine
    {
        public enum eTalentAreaType { NONE = 0, FIRE = 1, WATER = 2, WIND = 3, LIGHT = 4, DARK = 5, ALL_OUT = 99 }
    }

    /// <summary>The game's singletons; the host sets Instance.</summary>
    public class Singleton<T> where T : class
    {
        public static T Instance { get; set; }
    }

    public class ManagerSingleton<T> where T : class
    {
        public static T Instance { get; set; }
    }

    /// <summary>
    /// The game's unit icon textures. Their art is missing: each is a blank 64x64 placeholder made
    /// through the Direct3D 11 device, once a unit.
    /// </summary>
    public static class UnitIconTextures
    {
        private static readonly Dictionary<int, UnityEngine.Texture2D> Icons = new();

        public static UnityEngine.Texture2D Get(int unitId)
        {
            if (Icons.TryGetValue(unitId, out var icon)) return icon;
            var description = new SharpDX.Direct3D11.Texture2DDescription
            {
                Width = 64, Height = 64, MipLevels = 1, ArraySize = 1, Format = SharpDX.DXGI.Format.R8G8B8A8_UNorm,
                SampleDescription = { Count = 1 }, BindFlags = SharpDX.Direct3D11.BindFlags.ShaderResource,
            };
            var texture = new SharpDX.Direct3D11.Texture2D(DearImGuiInjection.Backends.ImGuiDX11Impl._device, description);
            return Icons[unitId] = new UnityEngine.Texture2D(texture.NativePointer);
        }
    }

    public class SaveDataManager
    {
        public int MultiTargetConfirm;
    }

    public class ViewManager
    {
        public eViewId CurrentViewId;
        public eViewId BeforeViewId;
        public List<eViewId> ViewChanges { get; } = new();
        public List<(int Frames, Il2CppAction Callback)> DelayedCallbacks { get; } = new();

        public void ChangeViewReturnId(eViewId viewId)
        {
            ViewChanges.Add(viewId);
            (BeforeViewId, CurrentViewId) = (CurrentViewId, viewId);
        }

        /// <summary>Kept for Unity, which runs the callback after that many frames (the host does).</summary>
        public void delayCallback(int frames, Il2CppAction callback) => DelayedCallbacks.Add((frames, callback));
    }

    public static class ClanBattleUtil
    {
        public static int BattleStartRequests;
        public static void onBattleStartButton()
        {
            BattleStartRequests++;
            GameRequests.Add("clan battle start");
        }
    }

    public static class TalentQuestUtility
    {
        public static List<int> BattleStartRequests { get; } = new();
        public static void requestBattleStart(int questId, Il2CppAction callback)
        {
            BattleStartRequests.Add(questId);
            GameRequests.Add($"talent quest start {questId}");
        }
    }

    public class TalentLevelInfo
    {
        public int talent_id;
        public int total_point;
    }

    public class TalentSkillNodeInfo
    {
        public int node_id;
        public int enhance_level;
    }

    public class TeamSkillNodeInfo
    {
        public int node_id;
        public int enhance_level;
    }

    public class PrincessKnightInfo
    {
        public List<TalentLevelInfo> TalentLevelInfoList { get; private set; } = new();
        public List<TalentSkillNodeInfo> TalentSkillLastEnhancedPageNodeList { get; private set; } = new();
        public TeamSkillNodeInfo TeamSkillLatestNode { get; private set; }

        public void SetTalentLevelInfoList(Il2CppSystem.Collections.Generic.List<TalentLevelInfo> list) => TalentLevelInfoList = list;
        public void SetTalentSkillLastEnhancedPageNodeList(Il2CppSystem.Collections.Generic.List<TalentSkillNodeInfo> list) => TalentSkillLastEnhancedPageNodeList = list;
        public void SetTeamSkillLatestNode(TeamSkillNodeInfo node) => TeamSkillLatestNode = node;
    }

    public class UserData
    {
        public PrincessKnightInfo PrincessKnightInfo { get; set; } = new();
    }
}
