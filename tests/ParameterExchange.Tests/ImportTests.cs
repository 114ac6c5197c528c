/*
 * Drives ImportEngine over a workbook that the TestModel exported and the test then edited.
 * ExportEditRead writes chosen cells by parameter key and reads the file back, Preview lists
 * changes and issues without touching the model, and Apply writes them inside the engine's
 * transaction handling. The tests cover a plain import, conflicts with edits made in the model
 * after the export, rollback after a refused write, and rows that cannot be applied.
 */
using Autodesk.Revit.DB;
using ParameterExchange.Core;
using ParameterExchange.Excel;
using Xunit;

namespace ParameterExchange.Tests;

public class ImportTests
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets a fresh model. _w1 and _w2
    /// are its first and last walls, and the preview counts below show there are two.
    /// </summary>
    private readonly TestModel _model = new TestModel();
    private readonly Element _w1, _w2;

    public ImportTests()
    {
        _w1 = _model.Instances(_model.Walls).First();
        _w2 = _model.Instances(_model.Walls).Last();
    }

    private ParameterKey Key(Definition definition) => TestModel.Key(_w1, definition);

    /// <summary>Exports the walls, edits the file, and reads it back as the import does.</summary>
    private WorkbookData ExportEditRead(params (Element Element, Definition Definition, object Value)[] edits)
    {
        string path = _model.Export(new[] { _model.Walls }).Path;
        TestModel.EditWorkbook(path, workbook =>
        {
            foreach (var (element, definition, value) in edits)
                TestModel.Cell(workbook.Worksheet("Walls"), element, Key(definition)).Value = XLValue(value);
        });
        return new ExcelWorkbookReader().Read(path);
    }

    /// <summary>
    /// Doubles become numeric cells and any other value is cast to string. That is how "twelve"
    /// arrives as text in a number column.
    /// </summary>
    private static ClosedXML.Excel.XLCellValue XLValue(object value) =>
        value is double d ? d : (string)value;

    [Fact]
    public void Edited_cells_are_previewed_then_written_into_the_model()
    {
        var workbook = ExportEditRead((_w1, _model.Comments, "checked"), (_w1, _model.Length, 2500.0), (_w1, _model.FireRated, "Yes"));
        var engine = new ImportEngine(_model.Doc);

        var preview = engine.Preview(workbook, null);
        Assert.Equal(new[] { "Comments", "Fire Rated", "Length" }, preview.Changes.Select(c => c.ParameterName).OrderBy(n => n));
        Assert.All(preview.Changes, c => Assert.Equal(_w1.Id.Value, c.ElementId));
        Assert.Equal((2, 2, 0), (preview.RowsRead, preview.ElementsMatched, preview.RowsSkipped));
        Assert.Empty(preview.Issues);
        Assert.Equal("", _w1.get_Parameter(_model.Comments).AsString());

        var result = engine.Apply(workbook, preview, null);
        Assert.Equal((3, 1, false, 0), (result.ParametersUpdated, result.ElementsMatched, result.RolledBack, result.ErrorCount));
        Assert.Equal("checked", _w1.get_Parameter(_model.Comments).AsString());
        Assert.Equal(2500 / 304.8, _w1.get_Parameter(_model.Length).AsDouble(), 9);
        Assert.Equal(1, _w1.get_Parameter(_model.FireRated).AsInteger());
        Assert.Equal(20.0, _w2.get_Parameter(_model.Length).AsDouble());
    }

    [Fact]
    public void An_edit_of_a_value_changed_in_the_model_since_the_export_is_a_conflict()
    {
        var workbook = ExportEditRead((_w1, _model.Comments, "from excel"));
        _model.Edit(() => _w1.get_Parameter(_model.Comments).Set("from revit"));
        string conflict = Strings.IssueConflict("", "from revit");

        var skipped = new ImportEngine(_model.Doc).Preview(workbook, null);
        Assert.Empty(skipped.Changes);
        Assert.Equal(conflict + Strings.IssueConflictSkipped, skipped.Issues.Single().Message);
        Assert.Equal("Id " + _w1.Id.Value, skipped.Issues.Single().ElementRef);

        var engine = new ImportEngine(_model.Doc).WithPolicy(ConflictPolicy.Overwrite);
        var overwritten = engine.Preview(workbook, null);
        Assert.Equal(conflict + Strings.IssueConflictOverwritten, overwritten.Issues.Single().Message);
        engine.Apply(workbook, overwritten, null);
        Assert.Equal("from excel", _w1.get_Parameter(_model.Comments).AsString());
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void A_refused_write_rolls_back_every_write_only_when_asked(bool rollbackOnError)
    {
        var workbook = ExportEditRead((_w1, _model.Comments, "kept?"), (_w2, _model.Length, "twelve"));
        var engine = new ImportEngine(_model.Doc) { RollbackOnError = rollbackOnError };

        var result = engine.Apply(workbook, engine.Preview(workbook, null), null);

        Assert.Equal(rollbackOnError, result.RolledBack);
        var error = Assert.Single(result.Issues);
        Assert.Equal((IssueSeverity.Error, Strings.WriteUnreadableNumber("twelve")), (error.Severity, error.Message));
        Assert.Equal(rollbackOnError ? "" : "kept?", _w1.get_Parameter(_model.Comments).AsString());
        Assert.Equal(20.0, _w2.get_Parameter(_model.Length).AsDouble());
        Assert.False(_model.Doc.IsModifiable);
    }

    [Fact]
    public void Deleted_elements_read_only_edits_copied_rows_and_lost_key_rows_reach_the_report()
    {
        string path = _model.Export(new[] { _model.Walls, _model.Doors }).Path;
        TestModel.EditWorkbook(path, workbook =>
        {
            var walls = workbook.Worksheet("Walls");
            TestModel.Cell(walls, _w1, Key(_model.Area)).Value = 999;
            TestModel.Cell(walls, _w1, TestModel.Key(_model.DoorType, _model.Width, ParameterScope.Type)).Value = 800;
            walls.Row(ExcelWorkbookWriter.FirstDataRow).CopyTo(walls.Row(ExcelWorkbookWriter.FirstDataRow + 5));
            workbook.Worksheet("Doors").Row(ExcelWorkbookWriter.KeyRow).Clear();
        });
        _model.Edit(() => _model.Doc.Delete(_w2.Id));

        var preview = new ImportEngine(_model.Doc).Preview(new ExcelWorkbookReader().Read(path), null);

        var issues = preview.Issues.Select(i => (i.Severity, i.SheetName, i.ElementRef, i.Message)).ToList();
        Assert.Contains((IssueSeverity.Warning, "Walls", "Id " + _w2.Id.Value, Strings.IssueElementDeleted), issues);
        Assert.Contains((IssueSeverity.Warning, "Walls", "Id " + _w1.Id.Value, Strings.IssueReadOnly("999")), issues);
        Assert.Contains((IssueSeverity.Error, "Walls", _w1.UniqueId, Strings.IssueDuplicateUniqueId), issues);
        Assert.Contains((IssueSeverity.Warning, "Walls", "Id " + _w1.Id.Value, Strings.IssueParameterMissing), issues);
        Assert.Contains((IssueSeverity.Warning, "Doors", "", Strings.IssueNoKeyRow), issues);
        Assert.Equal(5, issues.Count);
        Assert.Equal((2, 1, 1), (preview.RowsRead, preview.ElementsMatched, preview.RowsSkipped));
        Assert.Empty(preview.Changes);
    }
}
