/*
 * Tests the schedule path: listing the model's schedules, previewing a schedule's cells, and
 * analysing which columns can become parameter columns. It also runs a full export, edit and
 * import of a wall schedule. The constructor builds a three-wall model with one wall schedule
 * covering many field kinds. It adds schedules that the listing or analysis must leave out or
 * refuse: a window schedule with no elements, a door key schedule, a multi-category one, a
 * template and a revision schedule.
 */
using Autodesk.Revit.DB;
using ParameterExchange.Core;
using ParameterExchange.Excel;
using Xunit;

namespace ParameterExchange.Tests;

public class ScheduleTests
{
    private readonly TestModel _model = new TestModel(wallCount: 3);
    private readonly ViewSchedule _walls;

    public ScheduleTests()
    {
        var doc = _model.Doc;
        // Schedule fields refer to shared parameters through a parameter element, so Fire Rated is
        // added as one and its id goes into the field.
        var fireRated = doc.Add(new ParameterElement(_model.FireRated));
        var definition = new ScheduleDefinition(_model.Walls.Id);
        definition.AddField(ScheduleFieldType.Instance, new ElementId(BuiltInParameter.ALL_MODEL_MARK), "Mark");
        // Length gets its own heading, which preview and analysis must use in place of the field
        // name.
        definition.AddField(ScheduleFieldType.Instance, new ElementId(BuiltInParameter.CURVE_ELEM_LENGTH), "Length").ColumnHeading = "Wall length";
        // A hidden field, which is absent from the column count, the preview and the analysis.
        definition.AddField(ScheduleFieldType.Instance, new ElementId(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS), "Comments").IsHidden = true;
        // An element-type field, which analysis maps to Type scope.
        definition.AddField(ScheduleFieldType.ElementType, new ElementId(BuiltInParameter.ALL_MODEL_TYPE_COMMENTS), "Type Comments");
        definition.AddField(ScheduleFieldType.Instance, fireRated.Id, "Fire Rated");
        // A calculated field has no parameter id. Preview shows it as an empty cell and analysis
        // lists it as skipped.
        definition.AddField(ScheduleFieldType.CalculatedField, ElementId.InvalidElementId, "Double length");
        _walls = doc.Add(new ViewSchedule("Wall Schedule", definition));

        var windows = doc.AddCategory(BuiltInCategory.OST_Windows, "Windows");
        doc.Add(new ViewSchedule("Window Schedule", Schedule(windows.Id)));
        doc.Add(new ViewSchedule("Door Key", Schedule(_model.Doors.Id))).Definition.IsKeySchedule = true;
        // An invalid category id makes this the multi-category schedule.
        doc.Add(new ViewSchedule("Multi", Schedule(ElementId.InvalidElementId)));
        doc.Add(new ViewSchedule("Template", Schedule(_model.Walls.Id))).IsTemplate = true;
        doc.Add(new ViewSchedule("Revisions", Schedule(_model.Walls.Id))).IsTitleblockRevisionSchedule = true;
    }

    /// <summary>
    /// Builds a one-column schedule on a category, for the schedules that only need to exist.
    /// </summary>
    private static ScheduleDefinition Schedule(ElementId categoryId)
    {
        var definition = new ScheduleDefinition(categoryId);
        definition.AddField(ScheduleFieldType.Instance, new ElementId(BuiltInParameter.ALL_MODEL_MARK), "Mark");
        return definition;
    }

    /// <summary>
    /// Single throws unless exactly one schedule has the name.
    /// </summary>
    private ViewSchedule Named(string name) =>
        new FilteredElementCollector(_model.Doc).OfClass(typeof(ViewSchedule)).Cast<ViewSchedule>().Single(s => s.Name == name);

    [Fact]
    public void Listing_leaves_out_templates_and_revision_schedules_and_sorts_by_name()
    {
        var schedules = ScheduleService.GetSchedules(_model.Doc);

        // Template and revision schedules are dropped and the rest are sorted by name, so index 2
        // is the wall schedule and index 0 the door key.
        Assert.Equal(new[] { "Door Key", "Multi", "Wall Schedule", "Window Schedule" }, schedules.Select(s => s.Name));
        // The count is five because the hidden Comments field is not counted among the six fields.
        Assert.Equal("Walls · 5 columns", schedules[2].Summary);
        Assert.Equal("Doors · 1 column · key schedule", schedules[0].Summary);
        Assert.Equal("Multi-category · 1 column", schedules[1].Summary);
        Assert.Same(_walls, ScheduleService.Resolve(_model.Doc, schedules[2].Id));
    }

    [Fact]
    public void Preview_reads_the_cells_under_their_headings_up_to_the_limit()
    {
        var table = new ScheduleTableExtractor(_model.Doc).Extract(_walls);
        Assert.Equal("Wall Schedule", table.Title);
        Assert.Equal(new[] { "Mark", "Wall length", "Type Comments", "Fire Rated", "Double length" }, table.Columns);
        // W1's 10 ft reads as 3048 mm, the type comment comes from the wall type, and the unset
        // flag reads No.
        Assert.Equal(new[] { "W1", "3048", "load bearing", "No", "" }, table.Rows[0]);
        Assert.Equal((3, 3, false), (table.Rows.Count, table.TotalRowCount, table.Truncated));

        var limited = new ScheduleTableExtractor(_model.Doc).Extract(_walls, maxRows: 2);
        // With a limit of 2, two rows come back while the total still counts all three and
        // Truncated marks the cut.
        Assert.Equal((2, 3, true), (limited.Rows.Count, limited.TotalRowCount, limited.Truncated));
    }

    [Fact]
    public void Analysis_maps_parameter_columns_and_names_what_it_cannot_carry()
    {
        var analysis = ScheduleLinkBuilder.Analyze(_model.Doc, _walls);
        Assert.True(analysis.Supported);
        Assert.Equal(("Walls", 3, false), (analysis.CategoryName, analysis.ElementCount, analysis.IsGrouped));
        Assert.Equal(new[] { "Mark", "Wall length", "Type Comments", "Fire Rated" }, analysis.Columns.Select(c => c.Name));
        Assert.Equal(new[] { ParameterScope.Instance, ParameterScope.Instance, ParameterScope.Type, ParameterScope.Instance },
                     analysis.Columns.Select(c => c.Scope));
        Assert.Equal(new[] { "Double length" }, analysis.SkippedColumns);

        Assert.StartsWith("Key schedules aren't supported", ScheduleLinkBuilder.Analyze(_model.Doc, Named("Door Key")).UnsupportedReason);
        Assert.StartsWith("Multi-category schedules", ScheduleLinkBuilder.Analyze(_model.Doc, Named("Multi")).UnsupportedReason);
        // The window category has no elements, so the window schedule is refused as empty.
        Assert.StartsWith("This schedule currently matches no elements", ScheduleLinkBuilder.Analyze(_model.Doc, Named("Window Schedule")).UnsupportedReason);
    }

    [Fact]
    public void A_schedule_exports_and_its_edited_file_imports_back()
    {
        var analysis = ScheduleLinkBuilder.Analyze(_model.Doc, _walls);
        var payload = ScheduleLinkBuilder.BuildPayload(_model.Doc, _walls, analysis);
        // The family and type text joins the type's family name and type name with " : ".
        Assert.Equal("Basic Wall : Generic 200mm", payload.Sheets[0].Rows[0].FamilyAndType);
        // The payload is trimmed to what the licence allows before it is written.
        var allowance = DalviRo.Licensing.ExportAllowance.For(DalviRo.Licensing.LicenseClient.Acquire(), payload.TotalRows, "parameter rows", "dataset");
        string path = TestModel.TempFile();
        new ExcelWorkbookWriter().Write(ExportTrimmer.Trim(payload, allowance), path);

        var w1 = _model.Instances(_model.Walls).First();
        TestModel.EditWorkbook(path, workbook =>
            TestModel.Cell(workbook.Worksheet("Wall Schedule"), w1, TestModel.Key(w1, _model.Length)).Value = 2000);
        var workbookData = new ExcelWorkbookReader().Read(path);
        var engine = new ImportEngine(_model.Doc);
        // Preview builds the change set from the read workbook, and Apply carries it out.
        var result = engine.Apply(workbookData, engine.Preview(workbookData, null), null);

        // Only one value differs from the model, so exactly one parameter is updated, stored as
        // 2000 / 304.8 feet.
        Assert.Equal(1, result.ParametersUpdated);
        Assert.Equal(2000 / 304.8, w1.get_Parameter(_model.Length).AsDouble(), 9);
    }
}
