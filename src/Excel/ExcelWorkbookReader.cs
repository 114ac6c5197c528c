/*
 * Loads an exported workbook back into a WorkbookData. It reads header values from the hidden info
 * sheet, then the sheet-to-category block, then the hidden baseline of original values, and
 * finally each data sheet. A data sheet is recognised by its hidden key row, takes its parameter
 * columns from the serialized keys in that row, and keys each row by the unique id in column A.
 * Problems found in the content go into data.ReadIssues as warnings or errors. A sheet without the
 * key row, a column with an unreadable key, and a row with a missing or repeated id are left out.
 */
using ParameterExchange.Core;
using ClosedXML.Excel;
using System.Globalization;

namespace ParameterExchange.Excel;

public sealed class ExcelWorkbookReader
{
    public WorkbookData Read(string filePath, Action<int, int, string>? progress = null)
    {
        var data = new WorkbookData();

        using var workbook = new XLWorkbook(filePath);
        ReadInfoSheet(workbook, data);
        var sheetCategoryMap = ReadSheetCategoryMap(workbook);
        var baseline = ReadBaseline(workbook);

        // Sheets whose names start with an underscore, such as the info and baseline sheets, are
        // never read as data sheets.
        var dataSheets = workbook.Worksheets
            .Where(ws => !ws.Name.StartsWith("_", StringComparison.Ordinal))
            .ToList();

        int i = 0;
        foreach (var ws in dataSheets)
        {
            // Progress is reported before each sheet with a zero-based index, so for three sheets
            // the last call is (2, 3, ...).
            progress?.Invoke(i++, dataSheets.Count, Strings.StatusReadingSheet(ws.Name));

            var sheet = ReadDataSheet(ws, data.ReadIssues);
            if (sheet == null) continue;

            // A sheet missing from the info sheet's category block gets category id -1.
            sheet.CategoryId = sheetCategoryMap.TryGetValue(ws.Name, out var cid) ? cid : -1;
            if (baseline.TryGetValue(ws.Name, out var sheetBase))
            {
                AttachBaseline(sheet, sheetBase);
            }
            data.Sheets.Add(sheet);
        }

        return data;
    }

    private static void ReadInfoSheet(XLWorkbook workbook, WorkbookData data)
    {
        if (!workbook.TryGetWorksheet(ExcelWorkbookWriter.InfoSheetName, out var ws))
        {
            data.ReadIssues.Add(ValidationIssue.Warning(ExcelWorkbookWriter.InfoSheetName, 0, "", "",
                Strings.IssueNoInfoSheet));
            return;
        }
        foreach (var row in ws.RowsUsed())
        {
            var key = row.Cell(1).GetString();
            var value = row.Cell(2).GetString();
            switch (key)
            {
                case "DocumentTitle": data.DocumentTitle = value; break;
                // Both version keys fill the same property. The writer stores FormatVersion, and
                // whichever of the two rows comes later wins.
                case "PluginVersion":
                case "FormatVersion": data.PluginVersion = value; break;
                case "ExportedUtc":
                    // The writer saves this in the round-trip "O" format; a value that does not
                    // parse leaves ExportedUtc unchanged.
                    if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var ts))
                        data.ExportedUtc = ts;
                    break;
            }
        }
    }

    private static Dictionary<string, long> ReadSheetCategoryMap(XLWorkbook workbook)
    {
        var result = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        if (!workbook.TryGetWorksheet(ExcelWorkbookWriter.InfoSheetName, out var ws)) return result;

        bool inSheetBlock = false;
        foreach (var row in ws.RowsUsed())
        {
            var a = row.Cell(1).GetString();
            // The block starts at the row whose column A is "Sheet". That header row itself is
            // skipped, as are all info rows before it.
            if (a == "Sheet") { inSheetBlock = true; continue; }
            if (!inSheetBlock) continue;
            if (string.IsNullOrEmpty(a)) continue;
            // Rows whose column B is not an integer are ignored; a repeated sheet name keeps the
            // last id.
            if (long.TryParse(row.Cell(2).GetString(), out var id)) result[a] = id;
        }
        return result;
    }

    private static WorkbookSheet? ReadDataSheet(IXLWorksheet ws, List<ValidationIssue> issues)
    {
        var sheet = new WorkbookSheet { SheetName = ws.Name };

        // The technical header on hidden row 2 is what makes the sheet usable: it restores the
        // exact parameter keys even if row 1 was translated or the file was re-saved by hand.
        var keyCell = ws.Cell(ExcelWorkbookWriter.KeyRow, ExcelWorkbookWriter.ColUniqueId).GetString();
        if (keyCell != "#UNIQUEID")
        {
            issues.Add(ValidationIssue.Warning(ws.Name, ExcelWorkbookWriter.KeyRow, "", "",
                Strings.IssueNoKeyRow));
            return null;
        }

        int lastCol = ws.LastColumnUsed()?.ColumnNumber() ?? 0;

        var columns = new Dictionary<int, string>(); // col -> serialized key
        for (int c = ExcelWorkbookWriter.FirstParamColumn; c <= lastCol; c++)
        {
            var raw = ws.Cell(ExcelWorkbookWriter.KeyRow, c).GetString();
            if (string.IsNullOrWhiteSpace(raw)) continue;

            // A key that ParameterKey.Deserialize rejects is reported with its column number, and
            // that column is not read. The raw string, not the parsed key, is stored and later
            // indexes row values and baseline entries.
            if (ParameterKey.Deserialize(raw) == null)
            {
                issues.Add(ValidationIssue.Warning(ws.Name, ExcelWorkbookWriter.KeyRow, "", raw,
                    Strings.IssueBadParameterKey(c)));
                continue;
            }

            columns[c] = raw;
            sheet.ParameterKeys.Add(raw);
        }

        int lastRow = ws.LastRowUsed()?.RowNumber() ?? 0;
        var seenIds = new HashSet<string>(StringComparer.Ordinal);

        for (int r = ExcelWorkbookWriter.FirstDataRow; r <= lastRow; r++)
        {
            var uid = ws.Cell(r, ExcelWorkbookWriter.ColUniqueId).GetString().Trim();
            if (string.IsNullOrEmpty(uid))
            {
                // Empty separator rows are normal; anything else without an id is worth flagging.
                if (!IsRowEmpty(ws, r, lastCol))
                    issues.Add(ValidationIssue.Warning(ws.Name, r, "", "",
                        Strings.IssueNoUniqueId));
                continue;
            }

            // Only the first row with a given unique id is kept; later ones are reported as errors
            // and skipped. Ids are trimmed and compared case-sensitively.
            if (!seenIds.Add(uid))
            {
                issues.Add(ValidationIssue.Error(ws.Name, r, uid, "",
                    Strings.IssueDuplicateUniqueId));
                continue;
            }

            var row = new WorkbookRow
            {
                ExcelRow = r,
                UniqueId = uid,
            };

            // A missing or non-numeric element id becomes -1.
            row.ElementId = long.TryParse(ws.Cell(r, ExcelWorkbookWriter.ColElementId).GetString(), out var eid) ? eid : -1;

            foreach (var col in columns)
            {
                // Each row gets an entry for every readable key column, with null for an empty
                // cell.
                row.Values[col.Value] = ToClrValue(ws.Cell(r, col.Key));
            }

            sheet.Rows.Add(row);
        }

        return sheet;
    }

    private static bool IsRowEmpty(IXLWorksheet ws, int row, int lastColumn)
    {
        for (int c = 1; c <= lastColumn; c++)
            if (!ws.Cell(row, c).IsEmpty()) return false;
        return true;
    }

    // Numbers stay numbers; date cells become their text in the current culture.
    private static object? ToClrValue(IXLCell cell)
    {
        // Blank cells and error cells both read as null, so they cannot be told apart from an
        // empty value.
        if (cell == null || cell.IsEmpty()) return null;
        var v = cell.Value;
        if (v.IsBlank) return null;
        if (v.IsNumber) return v.GetNumber();
        if (v.IsBoolean) return v.GetBoolean();
        if (v.IsDateTime) return v.GetDateTime().ToString("d", CultureInfo.CurrentCulture);
        if (v.IsError) return null;
        return v.GetText();
    }

    private static Dictionary<string, Dictionary<string, Dictionary<string, object>>> ReadBaseline(XLWorkbook workbook)
    {
        var result = new Dictionary<string, Dictionary<string, Dictionary<string, object>>>(StringComparer.OrdinalIgnoreCase);
        if (!workbook.TryGetWorksheet(ExcelWorkbookWriter.BaselineSheetName, out var ws)) return result;

        int lastRow = ws.LastRowUsed()?.RowNumber() ?? 0;
        // Row 1 holds the column titles written by the writer, so reading starts at row 2.
        for (int r = 2; r <= lastRow; r++)
        {
            var sheetName = ws.Cell(r, 1).GetString();
            var uid = ws.Cell(r, 2).GetString();
            var key = ws.Cell(r, 3).GetString();
            // Rows without a unique id or key are skipped.
            if (string.IsNullOrEmpty(uid) || string.IsNullOrEmpty(key)) continue;

            if (!result.TryGetValue(sheetName, out var sheet))
            {
                sheet = new Dictionary<string, Dictionary<string, object>>(StringComparer.Ordinal);
                result[sheetName] = sheet;
            }
            if (!sheet.TryGetValue(uid, out var rowVals))
            {
                rowVals = new Dictionary<string, object>(StringComparer.Ordinal);
                sheet[uid] = rowVals;
            }
            // A repeated sheet, id and key combination keeps the last value read. Sheet names
            // match case-insensitively; ids and keys match exactly.
            rowVals[key] = ToClrValue(ws.Cell(r, 4));
        }
        return result;
    }

    private static void AttachBaseline(WorkbookSheet sheet, Dictionary<string, Dictionary<string, object>> baseline)
    {
        foreach (var row in sheet.Rows)
        {
            // Rows with no baseline entry keep whatever Baseline they already had; the lookup by
            // unique id is exact.
            if (baseline.TryGetValue(row.UniqueId, out var vals))
                row.Baseline = vals;
        }
    }
}
