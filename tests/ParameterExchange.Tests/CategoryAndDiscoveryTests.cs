/*
 * Checks three services against a small TestModel of walls and doors: turning category names into
 * sheet names, finding the categories that hold elements in the whole model or in the active view,
 * and discovering the parameters of chosen categories. Each test builds its own model, so no state
 * passes from one test to another.
 */
using ParameterExchange.Core;
using Xunit;

namespace ParameterExchange.Tests;

public class CategoryAndDiscoveryTests
{
    [Fact]
    public void Sheet_names_follow_excel_rules_and_never_clash()
    {
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        Assert.Equal("A-B-C-D-E-F-G-H", CategoryService.ToSheetName("A:B\\C/D?E*F[G]H", used));
        string longName = new string('x', 40);
        Assert.Equal(new string('x', 31), CategoryService.ToSheetName(longName, used));
        Assert.Equal(new string('x', 29) + "~2", CategoryService.ToSheetName(longName, used));
        Assert.Equal(new string('x', 29) + "~3", CategoryService.ToSheetName(longName, used));
        Assert.Equal("A-B-C-D-E-F-G-H~2", CategoryService.ToSheetName("A/B/C/D/E/F/G/H", used));
    }

    [Fact]
    public void Populated_categories_count_model_elements_of_the_model_or_the_active_view()
    {
        var model = new TestModel(wallCount: 3);
        var all = CategoryService.GetPopulatedCategories(model.Doc, false);
        Assert.Equal(new[] { "Doors:1", "Walls:3" }, all.Select(c => c.Name + ":" + c.ElementCount));
        Assert.Equal(Autodesk.Revit.DB.BuiltInCategory.OST_Walls, all[1].BuiltIn);

        model.Doc.ActiveView.Show(model.Instances(model.Walls).First(), model.WallType);
        var inView = CategoryService.GetPopulatedCategories(model.Doc, true);
        Assert.Equal(new[] { "Walls:1" }, inView.Select(c => c.Name + ":" + c.ElementCount));
    }

    [Fact]
    public void Discovery_lists_instance_then_type_parameters_and_keeps_same_names_apart()
    {
        var model = new TestModel();
        var found = ParameterDiscoveryService.Discover(model.Doc, new[] { model.Walls.Id.Value, model.Doors.Id.Value }, false);

        Assert.Equal(new[] { "Area", "Base Constraint", "Code", "Code", "Comments", "Fire Rated", "Length", "Mark", "Panels" },
                     found.Where(d => d.Scope == ParameterScope.Instance).Select(d => d.Name));
        Assert.Equal(new[] { "Finish", "Type Comments", "Width" },
                     found.Where(d => d.Scope == ParameterScope.Type).Select(d => d.Name));
        Assert.Equal(2, found.Where(d => d.Name == "Code").Select(d => d.Key).Distinct().Count());

        var length = found.Single(d => d.Name == "Length");
        Assert.Equal("Length [Millimeters]", length.ColumnHeader);
        Assert.Equal("Width (Type) [Millimeters]", found.Single(d => d.Name == "Width").ColumnHeader);
        Assert.True(found.Single(d => d.Name == "Fire Rated").IsYesNo);
        Assert.True(found.Single(d => d.Name == "Area").IsReadOnly);
    }
}
