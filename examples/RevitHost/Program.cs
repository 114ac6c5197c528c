// Does Revit's part and no more: builds a small model on the Revit stand-in, starts the add-in's
// application, prints the ribbon it made, and runs the command of the button named on the command
// line, as a click in Revit does. Where WPF is absent the command reports that it cannot open its window.
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ParameterExchange;

// Preview compares a workbook's title against this title, so a workbook exported from another
// title gets a warning.
var doc = new Document("Example tower", Path.Combine(Path.GetTempPath(), "Example tower.rvt"));
var walls = doc.AddCategory(BuiltInCategory.OST_Walls, "Walls");
var doors = doc.AddCategory(BuiltInCategory.OST_Doors, "Doors");
var mark = new InternalDefinition("Mark", StorageType.String, builtInParameter: BuiltInParameter.ALL_MODEL_MARK);
var length = new InternalDefinition("Length", StorageType.Double, SpecTypeId.Length, BuiltInParameter.CURVE_ELEM_LENGTH);
var width = new InternalDefinition("Width", StorageType.Double, SpecTypeId.Length, BuiltInParameter.DOOR_WIDTH);
var wallType = doc.Add(new ElementType(walls, "Basic Wall", "Generic 200mm"));
var doorType = doc.Add(new ElementType(doors, "Single-Flush", "0915 x 2134mm"));
// Width sits on the door type, not on the door, so only a Type-scoped column finds it.
doorType.AddParameter(width, 3.0);
// This makes three walls, marked W1 to W3, with lengths of 10, 20 and 30.
for (int i = 1; i <= 3; i++)
{
    var wall = doc.Add(new Element(walls, "Basic Wall", wallType));
    wall.AddParameter(mark, "W" + i);
    wall.AddParameter(length, 10.0 * i);
}
// The door gets a Mark but no Length, so a Length column finds nothing on it.
doc.Add(new Element(doors, "Single-Flush", doorType)).AddParameter(mark, "D1");
var schedule = new ScheduleDefinition(walls.Id);
schedule.AddField(ScheduleFieldType.Instance, new ElementId(BuiltInParameter.ALL_MODEL_MARK), "Mark");
schedule.AddField(ScheduleFieldType.Instance, new ElementId(BuiltInParameter.CURVE_ELEM_LENGTH), "Length");
doc.Add(new ViewSchedule("Wall Schedule", schedule));
doc.ActiveView = doc.Add(new View("Level 1"));

var ribbon = new UIControlledApplication();
var app = new App();
// OnStartup adds the tab, panel and buttons to ribbon, and the loop below reads them back from it.
Console.WriteLine("OnStartup: " + app.OnStartup(ribbon));
var buttons = new List<PushButton>();
foreach (string tab in ribbon.TabNames)
    foreach (RibbonPanel panel in ribbon.GetRibbonPanels(tab))
    {
        Console.WriteLine("Tab \"" + tab + "\", panel \"" + panel.Name + "\"");
        foreach (PushButton button in panel.GetItems())
        {
            // Newlines in a button's text print as spaces, so each button stays on one line.
            Console.WriteLine("  [" + button.Name + "] " + button.ItemText.Replace("\n", " ") + " -> " + button.ClassName);
            buttons.Add(button);
        }
    }

// Without an argument the program only lists the ribbon, shuts down and returns 0.
if (args.Length > 0)
{
    PushButton clicked = buttons.FirstOrDefault(b => b.Name == args[0]);
    if (clicked == null)
    {
        Console.WriteLine("No button named \"" + args[0] + "\".");
        return 1;
    }
    // The command class is loaded by the assembly path and full class name stored on the button.
    // The class needs a public parameterless constructor, and the cast throws unless it implements
    // IExternalCommand.
    var command = (IExternalCommand)Activator.CreateInstance(Assembly.LoadFrom(clicked.AssemblyName).GetType(clicked.ClassName));
    string message = "";
    // The model built above becomes the active UI document, so the command's guards pass unless
    // the document counts as a family document.
    Result result = command.Execute(new ExternalCommandData(new UIApplication(new UIDocument(doc))), ref message, new ElementSet());
    Console.WriteLine(clicked.Name + ": " + result + (string.IsNullOrEmpty(message) ? "" : " (" + message.Trim() + ")"));
}
// OnShutdown runs whether or not a command ran.
Console.WriteLine("OnShutdown: " + app.OnShutdown(ribbon));
return 0;
