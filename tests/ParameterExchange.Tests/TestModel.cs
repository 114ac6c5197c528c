/*
 * Builds a small model for the tests: wall and door categories with types, instances and
 * parameters of every storage kind, plus two levels, two materials, an internal category holding
 * one sketch line, and an active view. Helpers list a category's instances, run edits inside a
 * transaction, and export chosen categories to a temporary workbook trimmed to the licence
 * allowance. Other helpers edit a saved workbook, find one element's cell in it, and build a
 * parameter key from an element. Tests create their own TestModel, so values written by one test
 * stay within it.
 */
using Autodesk.Revit.DB;
using ClosedXML.Excel;
using DalviRo.Licensing;
using ParameterExchange.Core;
using ParameterExchange.Excel;

// Static caches (ElementIdResolver), the environment and the console are shared by the tests.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ParameterExchange.Tests;

/// <summary>
/// A small model on the Revit stand-in: walls and doors with instance and type parameters, two
/// levels, two materials, and an internal category that lists no elements.
/// </summary>
internal sealed class TestModel
{
    /// <summary>
    /// A fixed GUID, so tests can spell out the serialized key of the shared Fire Rated parameter.
    /// </summary>
    public static readonly Guid FireRatedGuid = new Guid("0b6a3c4e-1f2d-4a5b-9c8d-7e6f5a4b3c2d");

    public readonly Document Doc;
    public readonly Category Walls, Doors, Lines;
    public readonly Level Level1, Level2;
    public readonly Material Concrete, Brick;
    public readonly ElementType WallType, DoorType;

    /// <summary>
    /// Definitions are instance fields, so each model has its own. The same definition object is
    /// added to every element that carries the parameter, and tests fetch parameters by it.
    /// </summary>
    public readonly InternalDefinition Comments = new("Comments", StorageType.String, builtInParameter: BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
    public readonly InternalDefinition Mark = new("Mark", StorageType.String, builtInParameter: BuiltInParameter.ALL_MODEL_MARK);
    public readonly InternalDefinition Length = new("Length", StorageType.Double, SpecTypeId.Length, BuiltInParameter.CURVE_ELEM_LENGTH);
    public readonly InternalDefinition BaseLevel = new("Base Constraint", StorageType.ElementId, builtInParameter: BuiltInParameter.WALL_BASE_CONSTRAINT);
    /// <summary>
    /// Fire Rated is a shared yes/no stored as an integer, while Panels is a plain integer with no
    /// built-in id or GUID, which gives the NAME key form.
    /// </summary>
    public readonly InternalDefinition FireRated = new("Fire Rated", StorageType.Integer, SpecTypeId.Boolean.YesNo, sharedGuid: FireRatedGuid);
    public readonly InternalDefinition Panels = new("Panels", StorageType.Integer);
    public readonly InternalDefinition Area = new("Area", StorageType.Double, SpecTypeId.Area, BuiltInParameter.HOST_AREA_COMPUTED);
    public readonly InternalDefinition TypeComments = new("Type Comments", StorageType.String, builtInParameter: BuiltInParameter.ALL_MODEL_TYPE_COMMENTS);
    public readonly InternalDefinition Width = new("Width", StorageType.Double, SpecTypeId.Length, BuiltInParameter.DOOR_WIDTH);
    /// <summary>
    /// Finish stores an element id and sits only on the wall type, where it points at the Concrete
    /// material.
    /// </summary>
    public readonly InternalDefinition Finish = new("Finish", StorageType.ElementId);
    /// <summary>Two parameters named "Code": a shared one on walls, a project one on doors.</summary>
    public readonly InternalDefinition WallCode = new("Code", StorageType.String, sharedGuid: new Guid("5d4c3b2a-1f0e-4d9c-8b7a-6f5e4d3c2b1a"));
    public readonly InternalDefinition DoorCode = new("Code", StorageType.String);

    /// <summary>
    /// wallCount sets the number of walls, and isFamilyDocument marks the document as a family,
    /// which the commands must refuse.
    /// </summary>
    public TestModel(int wallCount = 2, bool isFamilyDocument = false)
    {
        Doc = new Document("Tower A", @"C:\Projects\Tower A.rvt", isFamilyDocument);
        Walls = Doc.AddCategory(BuiltInCategory.OST_Walls, "Walls");
        Doors = Doc.AddCategory(BuiltInCategory.OST_Doors, "Doors");
        // Lines is marked Internal and gets one element further down.
        Lines = Doc.AddCategory(BuiltInCategory.OST_GenericAnnotation, "Lines", CategoryType.Internal);
        Level1 = Doc.Add(new Level("Level 1"));
        Level2 = Doc.Add(new Level("Level 2"));
        Concrete = Doc.Add(new Material("Concrete"));
        Brick = Doc.Add(new Material("Brick"));

        WallType = Doc.Add(new ElementType(Walls, "Basic Wall", "Generic 200mm"));
        WallType.AddParameter(TypeComments, "load bearing");
        WallType.AddParameter(Finish, Concrete.Id);
        DoorType = Doc.Add(new ElementType(Doors, "Single-Flush", "0915 x 2134mm"));
        // Door width is in feet, 3.0 here.
        DoorType.AddParameter(Width, 3.0);
        DoorType.AddParameter(TypeComments, "");

        // Wall i is 10 × i feet long, so W1 is 10 ft (3048 mm), W2 is 20 ft and W3 is 30 ft.
        for (int i = 1; i <= wallCount; i++) AddWall("W" + i, 10.0 * i);
        AddDoor("D1");
        Doc.Add(new Element(Lines, "Sketch line"));
        Doc.ActiveView = Doc.Add(new View("Level 1 plan"));
    }

    public Element AddWall(string mark, double lengthFeet)
    {
        var wall = Doc.Add(new Element(Walls, "Basic Wall", WallType));
        wall.AddParameter(Mark, mark);
        wall.AddParameter(Comments, "");
        wall.AddParameter(Length, lengthFeet);
        // Area is set to length times 10 at creation and marked read-only, so writes to it are
        // refused. Later length edits don't change it.
        wall.AddParameter(Area, lengthFeet * 10, isReadOnly: true);
        wall.AddParameter(BaseLevel, Level1.Id);
        wall.AddParameter(FireRated, 0);
        wall.AddParameter(Panels, 3);
        // Walls carry the shared Code and doors the project Code, so the same name gives a GUID
        // key on walls and a NAME key on doors.
        wall.AddParameter(WallCode, "WC");
        return wall;
    }

    public Element AddDoor(string mark)
    {
        var door = Doc.Add(new Element(Doors, "Single-Flush", DoorType));
        door.AddParameter(Mark, mark);
        door.AddParameter(Comments, "");
        door.AddParameter(DoorCode, "DC");
        return door;
    }

    /// <summary>
    /// Element types are excluded, so only placed walls or doors come back, in the collector's
    /// order.
    /// </summary>
    public IEnumerable<Element> Instances(Category category) =>
        new FilteredElementCollector(Doc).WhereElementIsNotElementType().OfCategoryId(category.Id);

    /// <summary>Sets a value as a user does in Revit, inside a transaction.</summary>
    public void Edit(Action change)
    {
        using var transaction = new Transaction(Doc, "Edit");
        transaction.Start();
        change();
        transaction.Commit();
    }

    /// <summary>
    /// The export job as the exchange window joins it: discover, extract, trim to the trial's
    /// allowance, write. Returns the file and the allowance.
    /// </summary>
    public (string Path, ExportAllowance Allowance, ExportPayload Payload) Export(
        IEnumerable<Category> categories, Func<ParameterDescriptor, bool> pick = null, string filterKey = null, string filterContains = "")
    {
        // Category ids are taken as raw long values, the form LinkDefinition stores.
        var ids = categories.Select(c => c.Id.Value).ToList();
        // With no pick, every discovered parameter becomes a column.
        var columns = ParameterDiscoveryService.Discover(Doc, ids, false).Where(pick ?? (_ => true)).ToList();
        var definition = new LinkDefinition
        {
            Name = "Export",
            CategoryIds = ids,
            ParameterKeys = columns.Select(c => c.Key.Serialize()).ToList(),
            WriteBaseline = true,
            FilterParameterKey = filterKey,
            FilterContains = filterContains,
        };
        // The untrimmed payload is returned alongside, so tests can compare what was extracted
        // with what the allowance let into the file.
        var payload = new ElementDataExtractor(Doc).Extract(definition, columns, null);
        // The allowance is sized from the payload's total rows, and ExportTrimmer then cuts the
        // payload to it before writing.
        var allowance = ExportAllowance.For(LicenseClient.Acquire(), payload.TotalRows, "parameter rows", "dataset");
        string path = TempFile();
        new ExcelWorkbookWriter().Write(ExportTrimmer.Trim(payload, allowance), path);
        return (path, allowance, payload);
    }

    public static string TempFile()
    {
        string folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "parameter-exchange-tests");
        Directory.CreateDirectory(folder);
        // A new GUID name per call keeps files apart. The folder is created if missing, and files
        // are not deleted afterwards.
        return System.IO.Path.Combine(folder, Guid.NewGuid().ToString("N") + ".xlsx");
    }

    /// <summary>Edits a saved workbook the way a user does in Excel.</summary>
    public static void EditWorkbook(string path, Action<XLWorkbook> edit)
    {
        using var workbook = new XLWorkbook(path);
        edit(workbook);
        // Save writes back to the same path the workbook was opened from.
        workbook.Save();
    }

    /// <summary>The cell of one element's row in the column of one key.</summary>
    public static IXLCell Cell(IXLWorksheet sheet, Element element, ParameterKey key)
    {
        // Rows are found by the element's UniqueId in column A and columns by the serialized key
        // in the writer's key row. First throws if either is absent.
        int row = sheet.Column(1).CellsUsed().First(c => c.GetString() == element.UniqueId).Address.RowNumber;
        int column = sheet.Row(ExcelWorkbookWriter.KeyRow).CellsUsed().First(c => c.GetString() == key.Serialize()).Address.ColumnNumber;
        return sheet.Cell(row, column);
    }

    /// <summary>
    /// The key is taken from the parameter the host carries for the definition, with the scope
    /// given by the caller.
    /// </summary>
    public static ParameterKey Key(Element host, Definition definition, ParameterScope scope = ParameterScope.Instance) =>
        ParameterKey.FromParameter(host.get_Parameter(definition), scope);
}
