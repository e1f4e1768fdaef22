using System.Drawing;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using ExcelDataReader;
using OfficeOpenXml;
using PrincessStudioDefinition.Models.Battle;

namespace PrincessStudioDefinition.Utility;

/// <summary>
/// Timeline workbooks (written with EPPlus, read with ExcelDataReader), the character sheet, and
/// the AutoUB assembly text.
/// The timeline sheet: A1 "Name", B1 the name, C1 "FrameType", D1 the frame type, E1 "Seed", F1
/// the seed; row 2 the six column titles (Unit_1 to Unit_5, Boss); row 3 their unit ids; from row
/// 4 down, each column's UB times.
/// </summary>
public static class EXCELHelper
{
    public const string TimelineSheet = "Timeline";
    public const string DetailSheet = "UnionBurstDetails";

    /// <summary>Writes the battle's timeline workbook into the working folder; the message says where, or the error.</summary>
    public static string OutputGuildTimeLine(GuildTimelineData data, BattleDataProcessor instance, string excelName)
    {
        try
        {
            var file = new FileInfo(Path.Combine(Directory.GetCurrentDirectory(), string.Concat(excelName.Split(Path.GetInvalidFileNameChars())) + ".xlsx"));
            if (file.Exists) file.Delete();
            using var package = new ExcelPackage(file);

            var sheet = package.Workbook.Worksheets.Add(TimelineSheet);
            sheet.Cells[1, 1].Value = "Name";
            sheet.Cells[1, 2].Value = data.TimeLineName;
            sheet.Cells[1, 3].Value = "FrameType";
            sheet.Cells[1, 4].Value = data.FrameType;
            sheet.Cells[1, 5].Value = "Seed";
            sheet.Cells[1, 6].Value = data.RandomSeed;
            var times = data.UnionBurstExecTime ?? data.PlayerGroupData.UBExecTimeData;
            for (int column = 0; column < 6; column++)
            {
                sheet.Cells[2, column + 1].Value = column == 5 ? "Boss" : $"Unit_{column + 1}";
                sheet.Cells[3, column + 1].Value = column == 5 ? instance.EnemyUnitid : column < instance.PlayerIds.Count ? instance.PlayerIds[column] : 0;
                if (column >= times.Count) continue;
                for (int row = 0; row < times[column].Count; row++)
                    sheet.Cells[4 + row, column + 1].Value = times[column][row];
            }

            var details = package.Workbook.Worksheets.Add(DetailSheet);
            string[] titles = { "Unit", "Name", "Time", "Sorting", "Damage", "Critical", "Boss" };
            for (int i = 0; i < titles.Length; i++) details.Cells[1, i + 1].Value = titles[i];
            int line = 2;
            foreach (var ub in (data.UnionBurstDetails ?? new()).OrderBy(d => d.Sorting))
            {
                details.Cells[line, 1].Value = ub.Unitid;
                details.Cells[line, 2].Value = ub.IsBossUnionBurst ? instance.EnemyDes : Utils.CacheSearchName(ub.Unitid);
                details.Cells[line, 3].Value = ub.UnionBurstTime;
                details.Cells[line, 4].Value = ub.Sorting;
                details.Cells[line, 5].Value = ub.Damage;
                details.Cells[line, 6].Value = ub.Critical;
                details.Cells[line, 7].Value = ub.IsBossUnionBurst;
                line++;
            }
            details.Cells[line + 1, 1].Value = "ExpectedDamage";
            details.Cells[line + 1, 2].Value = data.ExpectedDamage;
            details.Cells[line + 2, 1].Value = "BaseDamage";
            details.Cells[line + 2, 2].Value = data.BaseDamage;

            package.Save();
            return "Excel Save Path Is：" + file.FullName.Replace("\\", "/") + "\nPlease check it out!";
        }
        catch (Exception e)
        {
            Log.Error(e.ToString());
            return $"Error: {e.Message}";
        }
    }

    /// <summary>Asks for an .xlsx file; the reader over it and its name, or nulls when cancelled.</summary>
    public static IExcelDataReader OpenExcel(out string name)
    {
        var dialog = new OpenFileDialog
        {
            Filter = "Excel Files(*.xlsx)|*.xlsx",
            Title = "Import a timeline from Excel",
            DefaultExt = "xlsx",
            InitialDirectory = ".",
        };
        name = null;
        if (dialog.ShowDialog() != DialogResult.OK) return null;
        name = Path.GetFileNameWithoutExtension(dialog.FileName);
        return ExcelReaderFactory.CreateOpenXmlReader(File.Open(dialog.FileName, FileMode.Open, FileAccess.Read, FileShare.Read));
    }

    /// <summary>The timeline sheet back into a timeline; null, with the reasons in errors, when it is none.</summary>
    public static GuildTimelineData ReadExcel(IExcelDataReader reader, string name, List<string> errors)
    {
        var rows = ReadSheet(reader, TimelineSheet);
        if (rows == null || rows.Count < 3 || Cell(rows, 0, 0) != "Name")
        {
            errors.Add($"{name}: no '{TimelineSheet}' sheet in the layout of an exported timeline.");
            return null;
        }

        var data = new GuildTimelineData(6) { TimeLineName = string.IsNullOrEmpty(Cell(rows, 0, 1)) ? name : Cell(rows, 0, 1) };
        if (int.TryParse(Cell(rows, 0, 3), out var frameType)) data.FrameType = frameType;
        if (int.TryParse(Cell(rows, 0, 5), out var seed)) data.RandomSeed = seed;
        for (int row = 3; row < rows.Count; row++)
        {
            for (int column = 0; column < 6; column++)
            {
                var text = Cell(rows, row, column);
                if (string.IsNullOrEmpty(text)) continue;
                if (float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var time))
                    data.PlayerGroupData.UBExecTimeData[column].Add(time);
                else
                    errors.Add($"{name}: row {row + 1}, column {column + 1}: '{text}' is no time.");
            }
        }
        if (errors.Count > 0) return null;
        data.PlayerGroupData.SortUbTimes();
        return data;
    }

    /// <summary>The cells of range in sheet sheetName, a row of strings a row; null when there is no such sheet.</summary>
    public static List<string[]> ReadExcelRange(IExcelDataReader reader, string sheetName, Rectangle range)
    {
        using (reader)
        {
            var rows = ReadSheet(reader, sheetName);
            return rows?.Skip(range.Y).Take(range.Height)
                .Select(row => Enumerable.Range(range.X, range.Width).Select(c => c < row.Length ? row[c] : null).ToArray())
                .ToList();
        }
    }

    private static List<string[]> ReadSheet(IExcelDataReader reader, string sheetName)
    {
        do
        {
            if (reader.Name != sheetName) continue;
            var rows = new List<string[]>();
            while (reader.Read())
                rows.Add(Enumerable.Range(0, reader.FieldCount)
                    .Select(i => Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture)).ToArray());
            return rows;
        } while (reader.NextResult());
        return null;
    }

    private static string Cell(List<string[]> rows, int row, int column) =>
        row < rows.Count && column < rows[row].Length ? rows[row][column] : null;

    /// <summary>The battle's party UBs as the AutoUB text: one ub(column, logical frame) call a line, in the order they ran.</summary>
    public static string GenerateLua2AsmString(BattleDataProcessor instance)
    {
        var text = new StringBuilder($"-- {instance.EnemyDes} seed {instance.RandomSeed}\n");
        var ubs = Enumerable.Range(0, Math.Min(5, instance.PlayerIds.Count))
            .SelectMany(column => instance.UbTimes[column].Zip(instance.UbTimesReal[column], (logical, render) => (column, logical, render)))
            .OrderBy(ub => ub.render);
        foreach (var (column, logical, render) in ubs)
            text.Append($"ub({column + 1}, {logical}) -- {Utils.CacheSearchName(instance.PlayerIds[column])}, render frame {render}\n");
        return text.ToString();
    }

    /// <summary>The battle's units, party then enemies, as JSON.</summary>
    public static string CreateUnitInfos(BattleDataProcessor instance) => JsonSerializer.Serialize(
        instance.PlayerIds.Select((id, i) => new { column = i + 1, unit_id = id, name = Utils.CacheSearchName(id) })
            .Concat(instance.EnemyIds.Select(id => new { column = 6, unit_id = id, name = Utils.CacheSearchName(id) })),
        new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping });

    /// <summary>The .asm file's keyed encoding: each byte XORed with a SHA-256 stream of the key and a block counter.</summary>
    public static byte[] Encrypt(byte[] data, string key)
    {
        var result = new byte[data.Length];
        using var sha = SHA256.Create();
        for (int block = 0; block * 32 < data.Length; block++)
        {
            var pad = sha.ComputeHash(Encoding.UTF8.GetBytes($"{key}:{block}"));
            for (int i = block * 32; i < Math.Min(data.Length, block * 32 + 32); i++)
                result[i] = (byte)(data[i] ^ pad[i - block * 32]);
        }
        return result;
    }
}
