// Stand-in for the Revit host's side of the API (Autodesk.Revit.UI, .UI.Selection,
// .ApplicationServices, .Attributes, .Exceptions). Revit is not rebuilt: the ribbon only records
// what an add-in makes, so it can be read back, and a task dialog prints its text to the console
// and answers Close, as a user closing it does.
namespace Autodesk.Revit.Exceptions
{
    public class ArgumentException : System.ArgumentException
    {
        public ArgumentException(string message) : base(message) { }
    }

    public class ModificationOutsideTransactionException : System.InvalidOperationException
    {
        public ModificationOutsideTransactionException(string message) : base(message) { }
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    public class Application
    {
        public string AllUsersAddinsLocation { get; set; } = "";
    }
}

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual, ReadOnly }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) { Mode = mode; }

        public TransactionMode Mode { get; }
    }
}

namespace Autodesk.Revit.UI.Selection
{
    using Autodesk.Revit.DB;

    public class Selection
    {
        /// <summary>Revit highlights the elements; nothing shows a selection here.</summary>
        public void SetElementIds(ICollection<ElementId> elementIds) { }
    }
}

namespace Autodesk.Revit.UI
{
    using Autodesk.Revit.DB;

    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public class UIDocument
    {
        public UIDocument(Document document) { Document = document; }

        public Document Document { get; }
        public Selection.Selection Selection { get; } = new Selection.Selection();

        /// <summary>Revit zooms its view to the element; there is no view to zoom here.</summary>
        public void ShowElements(ElementId elementId) { }
    }

    public class UIApplication
    {
        public UIApplication(UIDocument activeUIDocument) { ActiveUIDocument = activeUIDocument; }

        public UIDocument ActiveUIDocument { get; }
        /// <summary>Revit's main window; there is none here.</summary>
        public IntPtr MainWindowHandle => IntPtr.Zero;
    }

    public class ExternalCommandData
    {
        public ExternalCommandData(UIApplication application) { Application = application; }

        public UIApplication Application { get; }
    }

    public class UIControlledApplication
    {
        private readonly Dictionary<string, List<RibbonPanel>> _tabs = new Dictionary<string, List<RibbonPanel>>();

        public IEnumerable<string> TabNames => _tabs.Keys;

        public void CreateRibbonTab(string tabName)
        {
            if (_tabs.ContainsKey(tabName)) throw new Exceptions.ArgumentException("A tab named \"" + tabName + "\" already exists.");
            _tabs[tabName] = new List<RibbonPanel>();
        }

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            if (!_tabs.TryGetValue(tabName, out var panels)) throw new Exceptions.ArgumentException("No tab named \"" + tabName + "\".");
            var panel = new RibbonPanel(panelName);
            panels.Add(panel);
            return panel;
        }

        public List<RibbonPanel> GetRibbonPanels(string tabName) => _tabs[tabName].ToList();
    }

    public class RibbonPanel
    {
        private readonly List<PushButton> _items = new List<PushButton>();

        internal RibbonPanel(string name) { Name = name; }

        public string Name { get; }

        public PushButton AddItem(PushButtonData itemData)
        {
            var button = new PushButton
            {
                Name = itemData.Name,
                ItemText = itemData.Text,
                AssemblyName = itemData.AssemblyName,
                ClassName = itemData.ClassName,
                ToolTip = itemData.ToolTip,
                LongDescription = itemData.LongDescription,
            };
            _items.Add(button);
            return button;
        }

        public IList<PushButton> GetItems() => _items.ToList();
    }

    public class PushButtonData
    {
        public PushButtonData(string name, string text, string assemblyName, string className)
        {
            Name = name;
            Text = text;
            AssemblyName = assemblyName;
            ClassName = className;
        }

        public string Name { get; }
        public string Text { get; set; }
        public string AssemblyName { get; }
        public string ClassName { get; }
        public string ToolTip { get; set; }
        public string LongDescription { get; set; }
    }

    public class PushButton
    {
        public string Name { get; internal set; }
        public string ItemText { get; set; }
        public string AssemblyName { get; internal set; }
        public string ClassName { get; internal set; }
        public string ToolTip { get; set; }
        public string LongDescription { get; set; }
    }

    public enum TaskDialogResult { Close = 8, CommandLink1 = 1001 }

    public enum TaskDialogCommonButtons { None = 0 }

    public enum TaskDialogCommandLinkId { CommandLink1 = 1001, CommandLink2 = 1002 }

    public class TaskDialog
    {
        private readonly List<string> _links = new List<string>();

        public TaskDialog(string title) { Title = title; }

        public string Title { get; }
        public string MainInstruction { get; set; }
        public string MainContent { get; set; }
        public TaskDialogCommonButtons CommonButtons { get; set; }

        public void AddCommandLink(TaskDialogCommandLinkId id, string mainContent) => _links.Add(mainContent);

        public TaskDialogResult Show()
        {
            Console.WriteLine("[" + Title + "] " + MainInstruction);
            if (!string.IsNullOrEmpty(MainContent)) Console.WriteLine(MainContent);
            foreach (var link in _links) Console.WriteLine("  > " + link);
            return TaskDialogResult.Close;
        }

        public static TaskDialogResult Show(string title, string mainInstruction) =>
            new TaskDialog(title) { MainInstruction = mainInstruction }.Show();
    }
}
