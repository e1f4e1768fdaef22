/*
 * Draws an ImGui window for editing the character rows of a user config: a grid of unit icons, ten
 * to a row, where clicking an icon selects that unit, followed by either that unit's parameter
 * fields or a shared set of batch values. The Self menu-bar button chooses between the session's
 * own config and the opponent config, and the active Unit button supplies the battle position
 * stored in each icon key. Icon views are rebuilt on the Unity main thread only when the list of
 * keys changes, and the grid draws from whichever dictionary is current. BatchEditorMaxParameter
 * and BatchEditorMinParameter build the upper and lower batch presets from master data, and the
 * max preset relies on the GroupWhile extension.
 */
using DearImGuiInjection;
using DearImGuiInjection.Backends;
using Elements;
using ImGuiNET;
using PrincessStudio.Overlay.Base;
using PrincessStudioDefinition.Controllers;
using PrincessStudioDefinition.Models;
using PrincessStudioDefinition.Models.Battle.UnitCtrl;
using PrincessStudioDefinition.Models.Db;
using PrincessStudioDefinition.Models.Overlay.Enum;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using ShaderResourceView = SharpDX.Direct3D11.ShaderResourceView;

namespace PrincessStudio.Overlay;

public class CharaEditor : Window
{
    private static bool p_open = true;
    /// <summary>
    /// Created on the first read of Instance, named after the CharaEditor value of PsImGuiWindows.
    /// </summary>
    private static CharaEditor instance;

    public CharaEditor(string name, Window? parent = null)
        : base(name, parent)
    {
        // The menu bar's buttons, keyed by (kind, key), are read by FillInsideWindow, LoadIcons
        // and CreateToggleImageButton.
        menuBar = new CharaEditorMenubar(name);
    }

    /// <summary>
    /// Maps each unit id and battle position to its icon view, with a flag marking the icon drawn
    /// as toggled on. LoadIcons replaces the whole dictionary, and every flag starts false.
    /// </summary>
    private static Dictionary<(int unitId, eUnitBattlePos unitBattlePos), (ShaderResourceView? iconTexture, bool isToggle)>
        ShaderResourceViews { get; set; } = new();


    /// <summary>
    /// Starts as the max preset. The array has one entry per HeaderColumn label, in the same order,
    /// and the batch input fields edit it in place.
    /// </summary>
    public static string[] BatchEditorParameter { get; set; } = BatchEditorMaxParameter();

    public static CharaEditor Instance => instance ??= new CharaEditor(PsImGuiWindows.CharaEditor.ToString());

    /// <summary>
    /// Stays 0 until an icon is clicked, so no unit rows appear until then unless a character has
    /// unit id 0.
    /// </summary>
    int selectedUnit = 0;

    /// <summary>
    /// Order matters: InputUnit switches on the row index, so the label at index i names case i.
    /// </summary>
    private static readonly string[] HeaderColumn =
        { "Level", "Rarity", "Love", "Promotion", "Equip", "UB Level", "Skill 1 Level", "Skill 2 Level", "EX Skill Level", "Unique Equip Level", "Unique Equip 2 Level" };

    /// <summary>The icons last asked for, so that they are made once for each change.</summary>
    private static List<(int unitId, eUnitBattlePos unitBattlePos)> RequestedIcons { get; set; } = new();

    /// <summary>
    /// The icon grid, then the batch parameters while BatchEdit is on, else the selected unit's
    /// rows. The icons are the game's unit textures made into views through the D3D11 device.
    /// </summary>
    protected override void FillInsideWindow()
    {
        // When the Self button is on, the session's own Config is edited; otherwise OpponentConfig
        // is edited.
        var config = menuBar.buttons[(BuffParamKind.Character, "Self")].state ? ApiController.Session.Config : ApiController.Session.OpponentConfig;
        if (config == null) return;
        LoadIcons(config);

        int column = 0;
        // Iterates a copy, because a click writes back into ShaderResourceViews during the loop.
        foreach (var unit in ShaderResourceViews.ToList())
        {
            CreateToggleImageButton(unit);
            // For example, after the 10th icon, column is 10 and 10 % 10 == 0, so SameLine is
            // skipped and the 11th icon starts a new row.
            if (++column % 10 != 0) ImGui.SameLine();
        }
        // Ends a row that SameLine left open after the last icon.
        ImGui.NewLine();

        if (menuBar.buttons[(BuffParamKind.Label, "BatchEdit")].state)
        {
            // The batch values stay as strings here; the loop only shows and stores the edits.
            for (int row = 0; row < BatchEditorParameter.Length; row++)
                BatchEditorParameter[row] = InputText(HeaderColumn[row], BatchEditorParameter[row]);
        }
        else if (config.Characters.FirstOrDefault(Selectable) is { } unit)
        {
            // The character chosen is the first one whose unit id matches selectedUnit.
            for (int row = 0; row < HeaderColumn.Length; row++)
                InputUnit(row, unit, HeaderColumn);
        }
    }

    /// <summary>
    /// One icon for each character of the config, keyed by its unit id and the battle position of
    /// the Unit button that is on. The views are made over the game's unit textures on Unity's main
    /// thread, as BackgroundLoader makes its own, whenever the characters or the position change.
    /// </summary>
    private void LoadIcons(UserConfig config)
    {
        // Uses the first Unit button that is on, parsed into eUnitBattlePos. If none is on, the
        // enum's default value is used.
        var position = menuBar.buttons.Where(x => x.Key.Kind == BuffParamKind.Unit && x.Value.state).Select(x => Enum.Parse<eUnitBattlePos>(x.Key.Key)).FirstOrDefault();
        List<(int unitId, eUnitBattlePos unitBattlePos)> keys = config.Characters.Select(c => (c.unit_id, position)).ToList();
        // SequenceEqual compares the tuples by value and in order, so a reordered character list
        // also triggers a rebuild.
        if (keys.SequenceEqual(RequestedIcons)) return;
        // Stored before the queued work runs, so the frames that follow do not enqueue the same
        // rebuild again.
        RequestedIcons = keys;

        // Until this action runs, the grid keeps drawing the old views.
        UnityMainThreadDispatcher.Enqueue(() =>
        {
            // Disposes the old views before they are replaced. The new dictionary clears every
            // toggle, while selectedUnit keeps its value, and ToDictionary requires each
            // character's unit id to be distinct.
            foreach (var icon in ShaderResourceViews.Values) icon.iconTexture?.Dispose();
            ShaderResourceViews = keys.ToDictionary(key => key, key => (CreateIconView(key.unitId), false));
        });
    }

    /// <summary>A view of the whole texture, as a view made with no description is.</summary>
    private static ShaderResourceView CreateIconView(int unitId) =>
        new(ImGuiDX11Impl._device, new Texture2D(UnitIconTextures.Get(unitId).GetNativeTexturePtr()));

    private bool Selectable(KeyValuePair<(int unitId, eUnitBattlePos unitBattlePos), (ShaderResourceView? iconTexture, bool isToggle)> x)
    {
        return x.Key.unitId == selectedUnit;
    }
    /// <summary>
    /// Matches the character whose icon was last clicked.
    /// </summary>
    private bool Selectable(CharacterProto x)
    {
        return x.unit_id == selectedUnit;
    }

    /// <summary>
    /// A toggled icon uses green for its normal, hovered and active states, while an untoggled icon
    /// is green only on hover. Clicking a toggled icon turns it off but leaves selectedUnit
    /// unchanged. Clicking an untoggled icon clears every toggle, turns this one on, selects it,
    /// and switches off an open BatchEdit button.
    /// </summary>
    private void CreateToggleImageButton(KeyValuePair<(int unitId, eUnitBattlePos unitBattlePos), (ShaderResourceView? iconTexture, bool isToggle)> unit)
    {
        if (unit.Value.isToggle)
        {
            ImGui.PushStyleVar(ImGuiStyleVar.FramePadding, new System.Numerics.Vector2(1, 1));
            ImGui.PushStyleColor(ImGuiCol.Button, new System.Numerics.Vector4(0.2f, 0.8f, 0.2f, 1.0f));
            ImGui.PushStyleColor(ImGuiCol.ButtonHovered, new System.Numerics.Vector4(0.2f, 0.8f, 0.2f, 1.0f));
            ImGui.PushStyleColor(ImGuiCol.ButtonActive, new System.Numerics.Vector4(0.2f, 0.8f, 0.2f, 1.0f));

            // The key tuple's text serves as the ImGui ID, so each icon's ID is unique. A uv1 of
            // (1,-1) runs the v coordinate backwards, drawing the texture flipped vertically
            // compared with (1,1).
            if (ImGui.ImageButton($"{unit.Key}", unit.Value.iconTexture.NativePointer, new System.Numerics.Vector2(30, 30), new System.Numerics.Vector2(0, 0), new System.Numerics.Vector2(1, -1)))
            {
                ShaderResourceViews[unit.Key] = (unit.Value.iconTexture, !unit.Value.isToggle);
                selectedUnit = unit.Key.unitId;
            }

            ImGui.PopStyleVar();
            // The pop count must match the three colors pushed above.
            ImGui.PopStyleColor(3);
        }
        else
        {
            ImGui.PushStyleVar(ImGuiStyleVar.FramePadding, new System.Numerics.Vector2(1, 1));
            ImGui.PushStyleColor(ImGuiCol.ButtonHovered, new System.Numerics.Vector4(0.2f, 0.8f, 0.2f, 1.0f));

            if (ImGui.ImageButton($"{unit.Key}", unit.Value.iconTexture.NativePointer, new System.Numerics.Vector2(30, 30), new System.Numerics.Vector2(0, 0), new System.Numerics.Vector2(1, -1)))
            {
                // Iterates a copy of the keys because each value is rewritten in the loop.
                foreach (var item in ShaderResourceViews.Keys.ToList())
                {
                    ShaderResourceViews[item] = (ShaderResourceViews[item].iconTexture, false);
                }

                ShaderResourceViews[unit.Key] = (unit.Value.iconTexture, !unit.Value.isToggle);
                selectedUnit = unit.Key.unitId;

                if (menuBar == null)
                    return;

                //udpate menubar window default values
                var buffButton = menuBar.buttons.Where(x => x.Key == (BuffParamKind.Label, "BatchEdit") && x.Value.state).FirstOrDefault();

                // When no open BatchEdit button is found, FirstOrDefault returns a default pair
                // whose state is false, so nothing is reset.
                if (buffButton.Value.state)
                    menuBar.buttons[buffButton.Key] = (buffButton.Value.effect, false, buffButton.Value.hide, buffButton.Value.OnClick, null);
            }
            ImGui.PopStyleVar();
            // Pops the single hover color pushed for this branch.
            ImGui.PopStyleColor(1);
        }
    }

    private void InputUnit(int row, CharacterProto unit, string[] headerColumn)
    {
        // Each row writes its parsed value back on every frame. For example, clearing the Level
        // field leaves "", TryParse fails, level becomes 1, and the field shows "1" on the next
        // frame.
        switch (row)
        {
            case 0:

                unit.level = long.TryParse(InputText(headerColumn[row], unit.level.ToString()), out var level) ? level : 1;
                break;

            case 1:
                unit.rarity = long.TryParse(InputText(headerColumn[row], unit.rarity.ToString()), out var rarity) ? rarity : 1;
                break;

            case 2:
                unit.love = long.TryParse(InputText(headerColumn[row], unit.love.ToString()), out var love) ? love : 1;
                break;

            case 3:
                unit.promotion = long.TryParse(InputText(headerColumn[row], unit.promotion.ToString()), out var promotion) ? promotion: 1;
                break;

            case 4:
                var equip = InputText(headerColumn[row], unit.equip.ToString());
                // An empty Equip field becomes "------", the same string the min preset uses.
                unit.equip = string.IsNullOrEmpty(equip) ? "------": equip;
                break;

            case 5:
                unit.ublevel = long.TryParse(InputText(headerColumn[row], unit.ublevel.ToString()), out var ublevel) ? ublevel : 1;
                break;

            case 6:
                unit.s1level = long.TryParse(InputText(headerColumn[row], unit.s1level.ToString()), out var s1level) ? s1level : 1;
                break;

            case 7:
                unit.s2level = long.TryParse(InputText(headerColumn[row], unit.s2level.ToString()), out var s2level) ? s2level : 1;
                break;

            case 8:
                unit.exlevel = long.TryParse(InputText(headerColumn[row], unit.exlevel.ToString()), out var exlevel) ? exlevel : 1;
                break;

            case 9:
                // The unique equip rows fall back to 0 instead of 1.
                unit.unique_equip_level = long.TryParse(InputText(headerColumn[row], unit.unique_equip_level.ToString()), out var unique_equip_level) ? unique_equip_level : 0;
                break;

            case 10:
                unit.unique_equip2_level = long.TryParse(InputText(headerColumn[row], unit.unique_equip2_level.ToString()), out var unique_equip2_level) ? unique_equip2_level : 0;
                break;
        }
    }

    /// <summary>
    /// Rows 0 and 5–8 are one below the highest TeamLevel, so a top TeamLevel of 200 gives "199".
    /// Row 3 is the highest PromotionLevel within the first run of consecutive UnitPromotions rows
    /// that share a UnitId, meaning the first unit in table order. Row 9 is the highest
    /// EnhanceLevel among enhance rows whose Rank is one above the largest UniqueEquipRank.
    /// </summary>
    public static string[] BatchEditorMaxParameter()
    {
        string[] parameters = new string[11];
        parameters[0] = $"{MasterDataContext.Instance.experienceTeams.MaxBy(x => x.TeamLevel)?.TeamLevel - 1}";
        parameters[1] = "6";
        parameters[2] = "12";
        // GroupWhile calls First, so UnitPromotions must not be empty.
        parameters[3] = $"{MasterDataContext.Instance.UnitPromotions.ToArray().GroupWhile((preceding, next) => preceding.UnitId == next.UnitId).ToArray()[0].MaxBy(x => x.PromotionLevel)?.PromotionLevel}";
        parameters[4] = "555555";
        parameters[5] = $"{MasterDataContext.Instance.experienceTeams.MaxBy(x => x.TeamLevel)?.TeamLevel - 1}";
        parameters[6] = $"{MasterDataContext.Instance.experienceTeams.MaxBy(x => x.TeamLevel)?.TeamLevel - 1}";
        parameters[7] = $"{MasterDataContext.Instance.experienceTeams.MaxBy(x => x.TeamLevel)?.TeamLevel - 1}";
        parameters[8] = $"{MasterDataContext.Instance.experienceTeams.MaxBy(x => x.TeamLevel)?.TeamLevel - 1}";

        parameters[9] = $"{MasterDataContext.Instance.UniqueEquipmentEnhanceData
                        .Where(x => x.Rank == (MasterDataContext.Instance.UniqueEquipmentRankups.MaxBy(x => x.UniqueEquipRank)?.UniqueEquipRank + 1))
                        .Max(x => x.EnhanceLevel)}";

        parameters[10] = "5";
        return parameters;
    }

    /// <summary>
    /// Unlike the max preset, row 3 here is the lowest PromotionLevel across every unit, and the
    /// unique equip rows are "0".
    /// </summary>
    public static string[] BatchEditorMinParameter()
    {
        string[] parameters = new string[11];
        parameters[0] = $"{MasterDataContext.Instance.experienceTeams.MinBy(x => x.TeamLevel)?.TeamLevel}";
        parameters[1] = "1";
        parameters[2] = "1";
        parameters[3] = $"{MasterDataContext.Instance.UnitPromotions.MinBy(x => x.PromotionLevel)?.PromotionLevel}";
        parameters[4] = "------";
        parameters[5] = $"{MasterDataContext.Instance.experienceTeams.MinBy(x => x.TeamLevel)?.TeamLevel}";
        parameters[6] = $"{MasterDataContext.Instance.experienceTeams.MinBy(x => x.TeamLevel)?.TeamLevel}";
        parameters[7] = $"{MasterDataContext.Instance.experienceTeams.MinBy(x => x.TeamLevel)?.TeamLevel}";
        parameters[8] = $"{MasterDataContext.Instance.experienceTeams.MinBy(x => x.TeamLevel)?.TeamLevel}";

        parameters[9] = "0";
        parameters[10]= "0";
        return parameters;
    }

}

public static class Extensions
{
    /// <summary>
    /// Splits a sequence into runs of adjacent items, comparing each item with the one just before
    /// it rather than with the first item of its group. For example, the ids 1,1,2,2,2,3 with an
    /// equality test give [1,1], [2,2,2], [3]. The method enumerates seq twice and throws if it is
    /// empty.
    /// </summary>
    public static IEnumerable<IEnumerable<T>> GroupWhile<T>(this IEnumerable<T> seq,
        Func<T, T, bool> condition)
    {
        T preceding = seq.First();
        var grp = new List<T> { preceding };

        foreach (T item in seq.Skip(1))
        {
            if (!condition(preceding, item))
            {
                yield return grp;
                // Starts a new list for each group, so a group already yielded is not changed
                // afterwards.
                grp = new List<T>();
            }

            grp.Add(item);
            preceding = item;
        }

        // Yields the final group after the loop, so a non-empty input always produces at least one
        // group.
        yield return grp;
    }
}
