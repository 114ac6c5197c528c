using System;
using Autodesk.Revit.UI;

namespace ParameterExchange
{
    /// <summary>What Revit starts through ParameterExchange.addin: the ribbon tab, panel and buttons.</summary>
    public sealed class App : IExternalApplication
    {
        public Result OnStartup(UIControlledApplication application)
        {
            try
            {
                // Another add-in of the same maker may have made the tab already: Revit then
                // refuses a second one, and the panel goes onto the existing tab.
                try { application.CreateRibbonTab(Strings.RibbonTab); }
                catch (Autodesk.Revit.Exceptions.ArgumentException) { }

                RibbonPanel panel = application.CreateRibbonPanel(Strings.RibbonTab, Strings.RibbonPanel);
                panel.AddItem(Button("ParameterExchange", Strings.RibbonButton, typeof(ExchangeCommand),
                                     Strings.RibbonToolTip, Strings.RibbonLongDescription));
                panel.AddItem(Button("ScheduleExport", ScheduleStrings.OpenButton, typeof(ScheduleExportCommand),
                                     ScheduleStrings.OpenButtonToolTip, null));
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                TaskDialog.Show(Strings.ProductTitle, Strings.RibbonSetupFailed(ex.Message));
                return Result.Failed;
            }
        }

        public Result OnShutdown(UIControlledApplication application) => Result.Succeeded;

        private static PushButtonData Button(string name, string text, Type command, string toolTip, string longDescription)
        {
            return new PushButtonData(name, text, typeof(App).Assembly.Location, command.FullName)
            {
                ToolTip = toolTip,
                LongDescription = longDescription,
            };
        }
    }
}
