/*
 * Builds the character editor's menu bar: buttons for Save, BatchEdit, the Max/Min batch preset
 * and Excel import, plus Self/Opponent and unit-slot selectors. Save and import both write into
 * the session's character configs for the selected side. Each then calls
 * RpcManager.SetNextTimeSendAll and saves and reloads that side's config. The preset button
 * replaces CharaEditor.BatchEditorParameter, so a later batch save applies whichever preset was
 * picked last. Every handler reads its toggles from the buttons dictionary inherited from MenuBar.
 */
using System.Linq;
using ImGuiNET;
using PrincessStudioDefinition.Controllers;
using PrincessStudioDefinition.Models;
using PrincessStudioDefinition.Models.Battle.UnitCtrl;
using PrincessStudioDefinition.Models.Db;
using PrincessStudioDefinition.Utility;
using System;
using System.Collections.Generic;
using System.IO;
using System.Numerics;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing;
using PrincessStudioDefinition;
using PrincessStudio.Overlay.Base;
using Log = PrincessStudioDefinition.Log;

namespace PrincessStudio.Overlay;

/// <summary>
/// Keys in buttons are (kind, name) pairs, so two buttons can share a name if their kinds differ.
/// </summary>
internal class CharaEditorMenubar : MenuBar
{
    /// <summary>
    /// The two batch presets; the current one is shown as the preset button's label.
    /// </summary>
    enum BatchEditorParameterType
    {
        Max, Min
    }
    
    /// <summary>
    /// Starts at Max, so the preset button's first label is "Max".
    /// </summary>
    private BatchEditorParameterType batchEditorParameterType = BatchEditorParameterType.Max;

    public CharaEditorMenubar(string identifier)
    {
        this.identifier = identifier;
        // Each entry's state is read elsewhere as on/selected; OnClick is its click handler and
        // text its shown label.
        buttons.Add((BuffParamKind.Label, "Save"), (false, false, false, OnClickSaveButton, null));
        // The BatchEdit button to turn batchedit on/off
        buttons.Add((BuffParamKind.Label, "BatchEdit"), (true, true, false, null, null));
        // The BatchEditorParameterType
        buttons.Add((BuffParamKind.Label, "BatchEditorParameterType"), (false, false, false, OnClickBatchEditorParameterType, $"{batchEditorParameterType}"));
        // Import Excel button
        buttons.Add((BuffParamKind.Label, "ImportExcel"), (false, false, false, OnClickImportExcelButton, null));
        // Self starts selected and Opponent does not; the save and import handlers read these two
        // states to pick which side's configs to change.
        buttons.Add((BuffParamKind.Character, "Self"), (true, true, true, null, null));
        buttons.Add((BuffParamKind.Character, "Opponent"), (true, false, true, null, null));
        // Of the three unit slots, only Unit1 starts selected.
        buttons.Add((BuffParamKind.Unit, Elements.eUnitBattlePos.Unit1.ToString()), (true, true, true, null, null));
        buttons.Add((BuffParamKind.Unit, Elements.eUnitBattlePos.Unit2.ToString()), (true, false, true, null, null));
        buttons.Add((BuffParamKind.Unit, Elements.eUnitBattlePos.Unit3.ToString()), (true, false, true, null, null));
    }

    /// <summary>
    /// Adds nothing of its own and draws through the base menu bar.
    /// </summary>
    public override void Show()
    {
        base.Show();
    }

    private void OnClickSaveButton()
    {
        // this is used to edit all characters at once
        if (buttons[(BuffParamKind.Label, "BatchEdit")].state)
        {
            // Both configs must exist before a batch edit, even though only one side is changed.
            if (ApiController.Session.Config == null || ApiController.Session.OpponentConfig == null) return;

            // Self off means Opponent is used, whether or not Opponent is on. Characters with
            // unit_id 170101 are left out of the batch.
            var selectedCharacters = buttons[(BuffParamKind.Character, "Self")].state ?
                ApiController.Session.Config.Characters.Where(units => units.unit_id != 170101).ToArray() :
                ApiController.Session.OpponentConfig.Characters.Where(units => units.unit_id != 170101).ToArray();
            var defaultParameters = CharaEditor.BatchEditorParameter;

            // Each index i writes a different field, so the inner loop's iterations on one
            // character never write the same member.
            Parallel.ForEach(selectedCharacters, config =>
            {
                // Index order is fixed: 0 level, 1 rarity, 2 love, 3 promotion, 4 equip, 5 UB, 6
                // to 8 skills, 9 and 10 unique equipment. An index above 10 matches no case and is
                // skipped. Convert.ToInt64 throws on a value it cannot convert.
                Parallel.For(0, defaultParameters.Length, i =>
                {
                    switch (i)
                    {
                        case 0: //level
                            config.level = Convert.ToInt64(defaultParameters[i]);
                            break;
                        case 1: //rarity
                            // A rarity above 5 is kept only if the unit appears among UnitRarities
                            // rows with Rarity 6. Example: asking for 6 gives 6 to such a unit and
                            // 5 to any other. A value of 5 or below is applied as is.
                            config.rarity =
                                Convert.ToInt64(defaultParameters[i]) > 5
                                    ? selectedCharacters.Where(units => units.unit_id == config.unit_id)
                                        .Select(r => MasterDataContext.Instance.UnitRarities
                                            .Where(y => y.Rarity == 6).Select(x => x.UnitId)
                                            .Contains(r.unit_id)
                                            ? Convert.ToInt64(defaultParameters[i])
                                            : 5L)
                                        .FirstOrDefault()
                                    : Convert.ToInt64(defaultParameters[i]);
                            break;
                        case 2: //loveLevel
                            // Same rule with a cap of 8: a love level above 8 is kept only for
                            // units in the rarity-6 list, and any other unit gets 8.
                            config.love =
                                Convert.ToInt64(defaultParameters[i]) > 8
                                    ? selectedCharacters.Where(units => units.unit_id == config.unit_id)
                                        .Select(r => MasterDataContext.Instance.UnitRarities
                                            .Where(y => y.Rarity == 6).Select(x => x.UnitId)
                                            .Contains(r.unit_id)
                                            ? Convert.ToInt64(defaultParameters[i])
                                            : 8L)
                                        .FirstOrDefault()
                                    : Convert.ToInt64(defaultParameters[i]);
                            break;
                        case 3: //promotionLevel
                            config.promotion = Convert.ToInt64(defaultParameters[i]);
                            break;
                        case 4: //equip levels
                            config.equip = defaultParameters[i];
                            break;
                        case 5: //ubLevel
                            config.ublevel = Convert.ToInt64(defaultParameters[i]);
                            break;
                        case 6: //skill1Level
                            config.s1level = Convert.ToInt64(defaultParameters[i]);
                            break;
                        case 7: //skill2Level
                            config.s2level = Convert.ToInt64(defaultParameters[i]);
                            break;
                        case 8: //exSkillLevel
                            config.exlevel = Convert.ToInt64(defaultParameters[i]);
                            break;
                        case 9: //uniqueEquipmentLevel
                            // A unit with no slot-1 unique equipment in master data gets 0 here.
                            // For slot 2 below, such a unit gets -1.
                            config.unique_equip_level =
                                    MasterDataContext.Instance.UnitUniqueEquipment
                                        .Where(x => x.EquipSlot == 1).Select(x => x.UnitId).ToList().Contains(config.unit_id)
                                    ? Convert.ToInt64(defaultParameters[i])
                                    : 0;
                            break;
                        case 10: //uniqueEquipment2Level
                            config.unique_equip2_level =
                                MasterDataContext.Instance.UnitUniqueEquipment
                                    .Where(x => x.EquipSlot == 2).Select(x => x.UnitId).ToList().Contains(config.unit_id)
                                    ? Convert.ToInt64(defaultParameters[i])
                                    : -1;
                            break;
                    }
                });
            });
        }

        // Runs whether or not BatchEdit is on, so Save also pushes edits made by hand.
        RpcManager.SetNextTimeSendAll();

        // Takes the first selected Character button. If none is selected, the default key's name
        // is null, no case matches and nothing is saved.
        switch (buttons.Where(x => x.Key.Kind == BuffParamKind.Character && x.Value.state).FirstOrDefault().Key.Key)
        {
            case "Self":
                RpcManager.SaveConfig();
                RpcManager.LoadConfig();
                break;
            case "Opponent":
                RpcManager.SaveConfigOpp();
                RpcManager.LoadConfigOpp();
                break;
        }
    }


    private void OnClickImportExcelButton()
    {
        // Read before the dialog opens, so the side is fixed at the moment of the click.
        var isSelf = buttons[(BuffParamKind.Character, "Self")].state;

        try
        {
            var openFileDialog = new OpenFileDialog
            {
                Filter = "Excel Files(*.xlsx)|*.xlsx",
                Title = "Import Character Properties from Excel",
                DefaultExt = "xlsx",
                InitialDirectory = ".",
            };

            // A cancelled dialog leaves every config untouched.
            if (openFileDialog.ShowDialog() != DialogResult.OK) return;

            // Each returned row is read below by index from 0 to 18, which matches the rectangle's
            // width of 19.
            var results = EXCELHelper.ReadExcelRange(
                ExcelDataReader.ExcelReaderFactory.CreateOpenXmlReader(File.Open(openFileDialog.FileName, FileMode.Open, FileAccess.Read, FileShare.Read)),
                "基础数据",
                new Rectangle(0, 2, 19, 5)
                );

            if (results == null) return;

            // Apply all configuration available in Excel Sheet
            var characters = isSelf ? ApiController.Session.Config.Characters : ApiController.Session.OpponentConfig.Characters;


            foreach (var r in results)
            {
                // A blank or non-numeric id parses as 0. Rows whose id matches no character are
                // skipped.
                int.TryParse(r?[0], out var id);
                var unit = characters.Where(x => x.unit_id == id).FirstOrDefault();
                if (unit != null)
                {
                    // Column 1 is not read. Any cell that fails to parse is stored as -1.
                    unit.level = int.TryParse(r?[2], out var x) ? x : -1;
                    unit.rarity = int.TryParse(r?[3], out x) ? x : -1;
                    unit.love = int.TryParse(r?[4], out x) ? x : -1;
                    unit.promotion = int.TryParse(r?[5], out x) ? x : -1;
                    // Takes the first character of each of columns 6 to 11. Example: 1, 1, 0, 1,
                    // blank, 15 gives "1101-1", because -1 becomes "-" and 15 becomes "1".
                    unit.equip = string.Join("", new[] {
                        int.TryParse(r?[6], out x) ? x : -1,
                        int.TryParse(r?[7], out x) ? x : -1,
                        int.TryParse(r?[8], out x) ? x : -1,
                        int.TryParse(r?[9], out x) ? x : -1,
                        int.TryParse(r?[10], out x) ? x : -1,
                        int.TryParse(r?[11], out x) ? x : -1 }.Select(i => i.ToString().Substring(0, 1)));
                    unit.ublevel = int.TryParse(r?[12], out x) ? x : -1;
                    unit.s1level = int.TryParse(r?[13], out x) ? x : -1;
                    unit.s2level = int.TryParse(r?[14], out x) ? x : -1;
                    unit.exlevel = int.TryParse(r?[15], out x) ? x : -1;
                    unit.unique_equip_level = int.TryParse(r?[16], out x) ? x : -1;
                    // Column 17 is skipped here and read below as JSON.
                    unit.unique_equip2_level = int.TryParse(r?[18], out x) ? x : -1;

                    if (!string.IsNullOrEmpty(r?[17]))
                    {
                        // Expects a JSON object mapping unit ids to love levels. Invalid JSON
                        // throws into the catch, which leaves earlier rows applied but unsaved.
                        var skinUpgrades = JsonSerializer.Deserialize<Dictionary<int,int>>(r[17]);

                        if (skinUpgrades != null)
                        {
                            foreach (var pair in skinUpgrades)
                            {
                                // Can change characters other than the row's own unit. A later
                                // row's column 4 overwrites love set here.
                                var unitProperty = characters.Where(x => x.unit_id == pair.Key).FirstOrDefault();
                                if (unitProperty != null)
                                {
                                    unitProperty.love = pair.Value;
                                }
                            }
                        }
                    }
                }
            }
            RpcManager.SetNextTimeSendAll();

            // Same side choice and save/reload as in OnClickSaveButton.
            switch (buttons.Where(x => x.Key.Kind == BuffParamKind.Character && x.Value.state).FirstOrDefault().Key.Key)
            {
                case "Self":
                    RpcManager.SaveConfig();
                    RpcManager.LoadConfig();
                    break;
                case "Opponent":
                    RpcManager.SaveConfigOpp();
                    RpcManager.LoadConfigOpp();
                    break;
            }
        }
        catch (Exception ex)
        {
            // Any failure from the dialog through the save ends here and is only logged.
            Log.Error(ex.ToString());
        }
    }

    private void OnClickBatchEditorParameterType()
    {
        // Flips between the two presets on each click.
        batchEditorParameterType = batchEditorParameterType == BatchEditorParameterType.Max
            ? BatchEditorParameterType.Min
            : BatchEditorParameterType.Max;

        // The dictionary value is a tuple copied out by the indexer, so it cannot be changed in
        // place. The whole entry is rebuilt with only the label changed.
        buttons[(BuffParamKind.Label, "BatchEditorParameterType")] =
            (buttons[(BuffParamKind.Label, "BatchEditorParameterType")].effect,
                buttons[(BuffParamKind.Label, "BatchEditorParameterType")].state,
                buttons[(BuffParamKind.Label, "BatchEditorParameterType")].hide,
                buttons[(BuffParamKind.Label, "BatchEditorParameterType")].OnClick,
                $"{batchEditorParameterType}");

        // The switch uses the new label, so the array stored here is the one the next batch save
        // copies onto characters.
        switch (buttons[(BuffParamKind.Label, "BatchEditorParameterType")].text)
        {
            case "Max":
                CharaEditor.BatchEditorParameter = CharaEditor.BatchEditorMaxParameter();
                break;
            case "Min":
                CharaEditor.BatchEditorParameter = CharaEditor.BatchEditorMinParameter();
                break;
        }
    }
}
