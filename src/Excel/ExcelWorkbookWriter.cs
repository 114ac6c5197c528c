/*
 * Writes an export payload to an .xlsx file in the layout the reader expects. The file holds a
 * hidden info sheet with header values and a sheet-to-category block, one protected data sheet per
 * payload sheet, and optionally a hidden baseline sheet with the original editable values. Each
 * data sheet has a visible header in row 1, serialized parameter keys in hidden row 2, and one
 * element per row from row 3, with the unique id in hidden column A. Write adds the sheets in that
 * order and saves the file only after all of them are built.
 */
using ParameterExchange.Core;
using ClosedXML.Excel;

namespace ParameterExchange.Excel;

public sealed class ExcelWorkbookWriter
{
    /// <summary>
    /// Both hidden sheet names start with an underscore, which is how the reader tells them apart
    /// from data sheets.
    /// </summary>
    public const string InfoSheetName = "_RexlInfo";
    public const string BaselineSheetName = "_Baseline";
    /// <summary>
    /// Stored under the FormatVersion key of the info sheet.
    /// </summary>
    public const string FormatVersion = "1.0";

    // Row layout is part of the file format. Keep in sync with ExcelWorkbookReader.
    public const int HeaderRow = 1;
    public const int KeyRow = 2;          // hidden technical header: serialized parameter keys
    public const int FirstDataRow = 3;

    public const int ColUniqueId = 1;      // A
    public const int ColElementId = 2;     // B
    public const int ColTypeName = 3;      // C
    public const int FirstParamColumn = 4; // D...

    public void Write(ExportPayload payload, string filePath, Action<int, int, string>? progress = null)
    {
        if (payload == null) throw new ArgumentNullException(nameof(payload));

        using var workbook = new XLWorkbook();

        WriteInfoSheet(workbook, payload);

        int i = 0;
        foreach (var sheet in payload.Sheets)
        {
            // Progress reports the index of the sheet about to be written out of
            // payload.Sheets.Count; the baseline and save steps both report Count of Count.
            progress?.Invoke(i, payload.Sheets.Count, Strings.StatusWritingSheet(sheet.SheetName));
            WriteDataSheet(workbook, sheet);
            i++;
        }

        if (payload.Definition.WriteBaseline)
        {
            progress?.Invoke(i, payload.Sheets.Count, Strings.StatusWritingBaseline);
            WriteBaselineSheet(workbook, payload);
        }

        progress?.Invoke(payload.Sheets.Count, payload.Sheets.Count, Strings.StatusSavingFile);
        workbook.SaveAs(filePath);
    }

    // Editable parameter cells are plain ungrayed cells. The identity columns and read-only
    // parameter columns are grayed out as locked context, and type-scope headers get a
    // distinct tint as a hint.
    private static readonly XLColor LockedFill = XLColor.FromArgb(242, 242, 242);
    /// <summary>
    /// Used for the identity headers and instance-scope parameter headers; type-scope headers use
    /// TypeHeaderFill.
    /// </summary>
    private static readonly XLColor HeaderFill = XLColor.FromArgb(31, 78, 121);
    private static readonly XLColor TypeHeaderFill = XLColor.FromArgb(68, 114, 148);

    private static void WriteInfoSheet(XLWorkbook workbook, ExportPayload payload)
    {
        var ws = workbook.Worksheets.Add(InfoSheetName);
        // Key-value rows start at row 1. The reader matches these keys by name, so their order can
        // change but their names cannot.
        var rows = new List<Tuple<string, string>>
        {
            Tuple.Create("FormatVersion", FormatVersion),
            Tuple.Create("LinkName", payload.Definition.Name ?? ""),
            Tuple.Create("DocumentTitle", payload.DocumentTitle ?? ""),
            Tuple.Create("DocumentPath", payload.DocumentPath ?? ""),
            Tuple.Create("ExportedUtc", payload.ExportedUtc.ToString("O", System.Globalization.CultureInfo.InvariantCulture)),
            Tuple.Create("ActiveViewOnly", payload.Definition.ActiveViewOnly.ToString()),
            Tuple.Create("HasBaseline", payload.Definition.WriteBaseline.ToString()),
        };
        for (int i = 0; i < rows.Count; i++)
        {
            ws.Cell(i + 1, 1).Value = rows[i].Item1;
            ws.Cell(i + 1, 2).Value = rows[i].Item2;
        }

        // Sheet-to-category block, read back by ExcelWorkbookReader.
        int r0 = rows.Count + 2;
        // With the seven key rows above, this block header lands on row 9 after one blank row, and
        // the entries start at row 10.
        ws.Cell(r0, 1).Value = "Sheet";
        ws.Cell(r0, 2).Value = "CategoryId";
        r0++;
        foreach (var s in payload.Sheets)
        {
            ws.Cell(r0, 1).Value = s.SheetName;
            // The id is written as a number; the reader accepts it if its text parses as a long.
            ws.Cell(r0, 2).Value = s.CategoryId;
            r0++;
        }

        ws.Columns().AdjustToContents();
        ws.Hide();
    }

    private static void WriteDataSheet(XLWorkbook workbook, SheetData sheet)
    {
        var ws = workbook.Worksheets.Add(sheet.SheetName);

        // Header row: identity columns + one column per parameter.
        ws.Cell(HeaderRow, ColUniqueId).Value = Strings.ColumnUniqueId;
        ws.Cell(HeaderRow, ColElementId).Value = Strings.ColumnElementId;
        ws.Cell(HeaderRow, ColTypeName).Value = Strings.ColumnTypeName;

        for (int i = 0; i < sheet.Columns.Count; i++)
        {
            var col = sheet.Columns[i];
            var cell = ws.Cell(HeaderRow, FirstParamColumn + i);
            cell.Value = col.ColumnHeader;
            // Parameter headers are tinted by scope, and read-only ones also get a cell comment.
            cell.Style.Fill.BackgroundColor = col.Scope == ParameterScope.Type ? TypeHeaderFill : HeaderFill;
            if (col.IsReadOnly)
            {
                cell.GetComment().AddText(Strings.ReadOnlyColumnComment);
            }
        }

        // With no parameter columns the range ends at column C and covers only the identity
        // headers.
        var headerRange = ws.Range(HeaderRow, ColUniqueId, HeaderRow, FirstParamColumn + sheet.Columns.Count - 1);
        headerRange.Style.Font.Bold = true;
        headerRange.Style.Font.FontColor = XLColor.White;
        headerRange.Style.Alignment.WrapText = true;
        headerRange.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
        // Identity headers get the plain header fill here, because the loop above only colors
        // parameter headers.
        for (int c = ColUniqueId; c <= ColTypeName; c++)
            ws.Cell(HeaderRow, c).Style.Fill.BackgroundColor = HeaderFill;

        // Technical header row: exact parameter keys. Protected together with column A.
        ws.Cell(KeyRow, ColUniqueId).Value = "#UNIQUEID";
        ws.Cell(KeyRow, ColElementId).Value = "#ELEMENTID";
        ws.Cell(KeyRow, ColTypeName).Value = "#TYPENAME";
        for (int i = 0; i < sheet.Columns.Count; i++)
            ws.Cell(KeyRow, FirstParamColumn + i).Value = sheet.Columns[i].Key.Serialize();
        ws.Row(KeyRow).Hide();

        // Data. Inserted in bulk: per-cell writes are the slow part of large exports.
        if (sheet.Rows.Count > 0)
        {
            var data = new List<object?[]>(sheet.Rows.Count);
            foreach (var row in sheet.Rows)
            {
                // One array per element: unique id, element id, family and type, then one value
                // for each parameter column in column order.
                var vals = new object?[3 + sheet.Columns.Count];
                vals[0] = row.UniqueId;
                vals[1] = row.ElementId;
                vals[2] = row.FamilyAndType;
                for (int i = 0; i < sheet.Columns.Count; i++)
                    vals[3 + i] = row.Get(sheet.Columns[i].Key.Serialize());
                data.Add(vals);
            }
            // InsertData lays out each array as one row starting at A3, which matches FirstDataRow
            // and the column constants.
            ws.Cell(FirstDataRow, ColUniqueId).InsertData(data);
        }

        ApplyProtectionAndLook(ws, sheet);
    }

    // Hidden copy of each editable value so the plugin can tell which cells the user actually
    // changed. Grouped by sheet so the lookup stays small.
    private static void WriteBaselineSheet(XLWorkbook workbook, ExportPayload payload)
    {
        var ws = workbook.Worksheets.Add(BaselineSheetName);
        ws.Cell(1, 1).Value = "Sheet";
        ws.Cell(1, 2).Value = "UniqueId";
        ws.Cell(1, 3).Value = "ParameterKey";
        ws.Cell(1, 4).Value = "Value";

        var data = new List<object?[]>();
        foreach (var sheet in payload.Sheets)
        {
            // Only editable columns are recorded, so read-only values never appear in the
            // baseline.
            var editable = sheet.Columns.Where(c => !c.IsReadOnly).ToList();
            foreach (var row in sheet.Rows)
                foreach (var col in editable)
                {
                    var key = col.Key.Serialize();
                    // One baseline row per element and editable parameter: 200 elements with 5
                    // editable columns give 1,000 rows.
                    data.Add(new object?[] { sheet.SheetName, row.UniqueId, key, row.Get(key) });
                }
        }

        if (data.Count > 0) ws.Cell(2, 1).InsertData(data);
        ws.Hide();
    }

    private static void ApplyProtectionAndLook(IXLWorksheet ws, SheetData sheet)
    {
        // With 10 rows the last data row is 12. With no rows, Max keeps it at 3, so the ranges
        // below never end above where they start.
        int lastRow = Math.Max(FirstDataRow, FirstDataRow + sheet.Rows.Count - 1);
        // With no parameter columns this is column C.
        int lastCol = FirstParamColumn + sheet.Columns.Count - 1;

        ws.SheetView.FreezeRows(1);
        // Freezing three columns keeps columns A to C in place while scrolling.
        ws.SheetView.FreezeColumns(ColTypeName); // UniqueId / ElementId / Type name stay visible
        ws.Range(1, 1, lastRow, lastCol).SetAutoFilter();

        // Column A is the row identity: hidden, locked.
        ws.Column(ColUniqueId).Width = 6;
        ws.Column(ColUniqueId).Hide();
        ws.Column(ColElementId).Width = 12;
        ws.Column(ColTypeName).Width = 38;

        // Act as locked context: grayed out.
        var idRange = ws.Range(FirstDataRow, ColElementId, lastRow, ColTypeName);
        idRange.Style.Fill.BackgroundColor = LockedFill;
        idRange.Style.Font.FontColor = XLColor.FromArgb(90, 90, 90);

        for (int i = 0; i < sheet.Columns.Count; i++)
        {
            var col = sheet.Columns[i];
            var range = ws.Column(FirstParamColumn + i);
            range.Width = 20;

            // Read-only data cells get the locked gray; editable ones keep no fill.
            if (col.IsReadOnly)
                ws.Range(FirstDataRow, FirstParamColumn + i, lastRow, FirstParamColumn + i)
                    .Style.Fill.BackgroundColor = LockedFill;

            if (col.Storage == Autodesk.Revit.DB.StorageType.Double)
                range.Style.NumberFormat.Format = "0.###"; // display rounding only
        }

        ws.Row(HeaderRow).Height = 34;

        // Real Excel protection on top, so copy-paste can't write into locked cells.
        ws.Cells().Style.Protection.SetLocked(true);
        // Every cell is locked first, and then only the data cells of editable parameter columns
        // are unlocked. Once the sheet is protected, identity and read-only cells reject edits.
        if (sheet.Columns.Count > 0)
        {
            var editable = sheet.Columns
                .Select((col, index) => new { col, index })
                .Where(x => !x.col.IsReadOnly)
                .ToList();
            foreach (var x in editable)
                ws.Range(FirstDataRow, FirstParamColumn + x.index, lastRow, FirstParamColumn + x.index)
                    .Style.Protection.SetLocked(false);
        }
        // The protection still allows using the auto filter and selecting unlocked cells.
        ws.Protect(XLProtectionAlgorithm.Algorithm.SimpleHash)
            .AllowElement(XLSheetProtectionElements.AutoFilter | XLSheetProtectionElements.SelectUnlockedCells, true);
    }
}
