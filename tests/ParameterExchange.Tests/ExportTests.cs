/*
 * Exports TestModel categories to a workbook, then opens the file both with ClosedXML and through
 * ExcelWorkbookReader. The tests check the sheet layout, the displayed values, the baseline stored
 * beside them, the trial row cap and the row filter.
 */
using ClosedXML.Excel;
using DalviRo.Licensing;
using ParameterExchange.Core;
using ParameterExchange.Excel;
using Xunit;

namespace ParameterExchange.Tests;

public class ExportTests
{
    [Fact]
    public void Export_writes_a_sheet_per_category_with_keys_display_values_and_baseline()
    {
        var model = new TestModel();
        var export = model.Export(new[] { model.Walls, model.Doors });
        var wall = model.Instances(model.Walls).First();
        Assert.False(export.Allowance.IsTruncated);

        using (var workbook = new XLWorkbook(export.Path))
        {
            Assert.Equal(new[] { ExcelWorkbookWriter.InfoSheetName, "Walls", "Doors", ExcelWorkbookWriter.BaselineSheetName },
                         workbook.Worksheets.Select(w => w.Name));
            var walls = workbook.Worksheet("Walls");
            Assert.True(walls.Row(ExcelWorkbookWriter.KeyRow).IsHidden);
            var lengthKey = TestModel.Key(wall, model.Length);
            Assert.Equal("Length [Millimeters]", walls.Cell(1, TestModel.Cell(walls, wall, lengthKey).Address.ColumnNumber).GetString());
            Assert.Equal(3048.0, TestModel.Cell(walls, wall, lengthKey).GetDouble(), 9);
            Assert.Equal("No", TestModel.Cell(walls, wall, TestModel.Key(wall, model.FireRated)).GetString());
            Assert.Equal("Level 1", TestModel.Cell(walls, wall, TestModel.Key(wall, model.BaseLevel)).GetString());
            Assert.Equal("Concrete", TestModel.Cell(walls, wall, TestModel.Key(model.WallType, model.Finish, ParameterScope.Type)).GetString());
            Assert.Equal("Basic Wall : Generic 200mm", walls.Cell(ExcelWorkbookWriter.FirstDataRow, ExcelWorkbookWriter.ColTypeName).GetString());
        }

        var data = new ExcelWorkbookReader().Read(export.Path);
        Assert.Equal("Tower A", data.DocumentTitle);
        Assert.Empty(data.ReadIssues);
        Assert.Equal(new[] { model.Walls.Id.Value, model.Doors.Id.Value }, data.Sheets.Select(s => s.CategoryId));
        var row = data.Sheets[0].Rows.Single(r => r.UniqueId == wall.UniqueId);
        Assert.Equal(wall.Id.Value, row.ElementId);
        string length = TestModel.Key(wall, model.Length).Serialize();
        Assert.Equal(3048.0, (double)row.Values[length], 9);
        Assert.Equal(3048.0, (double)row.Baseline[length], 9);
        Assert.False(row.Baseline.ContainsKey(TestModel.Key(wall, model.Area).Serialize()));
    }

    [Fact]
    public void The_trial_writes_only_its_row_cap_and_says_so()
    {
        var model = new TestModel(wallCount: ExportAllowance.TrialRowLimit + 10);
        var export = model.Export(new[] { model.Walls, model.Doors });

        Assert.True(export.Allowance.IsTruncated);
        Assert.Contains("parameter rows", export.Allowance.Message);
        Assert.Equal(ExportAllowance.TrialRowLimit + 11, export.Payload.TotalRows);
        var data = new ExcelWorkbookReader().Read(export.Path);
        Assert.Equal(ExportAllowance.TrialRowLimit, data.Sheets.Sum(s => s.Rows.Count));
        Assert.Empty(data.Sheets.Single(s => s.SheetName == "Doors").Rows);
    }

    [Fact]
    public void The_row_filter_keeps_elements_whose_value_contains_the_text()
    {
        var model = new TestModel(wallCount: 12);
        var mark = TestModel.Key(model.Instances(model.Walls).First(), model.Mark);
        var export = model.Export(new[] { model.Walls }, d => d.Name == "Length", mark.Serialize(), "w1");

        var marks = export.Payload.Sheets[0].Rows
            .Select(r => model.Doc.GetElement(r.UniqueId).get_Parameter(model.Mark).AsString());
        Assert.Equal(new[] { "W1", "W10", "W11", "W12" }, marks);
    }
}
