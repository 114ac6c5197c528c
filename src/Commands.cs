/*
 * Turns a ribbon click into a modal window. WindowCommand.Execute checks the active document, then
 * passes that document, an Entitlement from LicenseClient.Acquire and Revit's main window handle
 * to the subclass's Open. Open builds the window and hands it to ShowModal. The four sealed
 * commands differ only in the window they build and in their transaction attribute.
 */
using System;
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using DalviRo.Licensing;
using ParameterExchange.UI;

namespace ParameterExchange
{
    /// <summary>
    /// What every command does before its window opens: it needs an open project document and takes
    /// its Entitlement from the licence client. The window is made in <see cref="Open"/>, apart from
    /// these guards, so they run even where WPF is absent.
    /// </summary>
    public abstract class WindowCommand : IExternalCommand
    {
        /// <summary>
        /// The guards run in order: first a missing document, then a family document, and only
        /// after both pass is the window opened.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIDocument uiDoc = commandData.Application.ActiveUIDocument;
            // With no active UI document there is nothing to work on, so the reason goes back to
            // Revit through message together with Failed.
            if (uiDoc == null)
            {
                message = Strings.NoDocumentOpen;
                return Result.Failed;
            }
            // A family document gets a dialog and Cancelled instead of Failed, so message stays
            // untouched.
            if (uiDoc.Document.IsFamilyDocument)
            {
                TaskDialog.Show(Strings.ProjectEnvironmentTitle, Strings.ProjectEnvironmentRequired);
                return Result.Cancelled;
            }

            try
            {
                // Any exception from Acquire, from the window's constructor or from ShowDialog
                // becomes Failed with its text in message. This is how a host without WPF gets a
                // report instead of a crash.
                Open(uiDoc, LicenseClient.Acquire(), commandData.Application.MainWindowHandle);
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return Result.Failed;
            }
        }

        /// <summary>Shows the command's window modally, owned by Revit's main window.</summary>
        protected abstract void Open(UIDocument uiDoc, Entitlement entitlement, IntPtr revitWindow);

        protected static void ShowModal(System.Windows.Window window, IntPtr revitWindow)
        {
            // Setting Owner keeps the dialog above Revit's window, and the helper need not be kept
            // after that.
            new WindowInteropHelper(window) { Owner = revitWindow };
            window.ShowDialog();
        }
    }

    /// <summary>
    /// Manual transaction mode leaves the command to open its own transactions, as
    /// ImportEngine.Apply does.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class ExchangeCommand : WindowCommand
    {
        protected override void Open(UIDocument uiDoc, Entitlement entitlement, IntPtr revitWindow) =>
            ShowModal(new MainWindow(uiDoc, entitlement), revitWindow);
    }

    [Transaction(TransactionMode.Manual)]
    public sealed class ScheduleExportCommand : WindowCommand
    {
        protected override void Open(UIDocument uiDoc, Entitlement entitlement, IntPtr revitWindow) =>
            ShowModal(new ScheduleExportWindow(uiDoc, entitlement), revitWindow);
    }

    /// <summary>
    /// ReadOnly tells Revit this command does not change the document.
    /// </summary>
    [Transaction(TransactionMode.ReadOnly)]
    public sealed class DiagnosticCommand : WindowCommand
    {
        protected override void Open(UIDocument uiDoc, Entitlement entitlement, IntPtr revitWindow) =>
            ShowModal(new DiagnosticWindow(uiDoc), revitWindow);
    }

    [Transaction(TransactionMode.ReadOnly)]
    public sealed class ControlProbeCommand : WindowCommand
    {
        protected override void Open(UIDocument uiDoc, Entitlement entitlement, IntPtr revitWindow) =>
            ShowModal(new ControlProbeWindow(uiDoc), revitWindow);
    }
}
