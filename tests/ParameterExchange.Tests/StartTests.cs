/*
 * Tests the add-in's start. OnStartup must add one panel with two buttons bound to the two
 * commands, even when the ribbon tab already exists. Each command must refuse to run without a
 * project document.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

namespace ParameterExchange.Tests;

public class StartTests
{
    [Fact]
    public void Startup_adds_two_buttons_running_the_commands_even_when_the_tab_exists()
    {
        var application = new UIControlledApplication();
        // The tab is created beforehand, so startup must reuse it rather than fail on creating it
        // again.
        application.CreateRibbonTab(Strings.RibbonTab);

        Assert.Equal(Result.Succeeded, new App().OnStartup(application));

        var panel = Assert.Single(application.GetRibbonPanels(Strings.RibbonTab));
        Assert.Equal(Strings.RibbonPanel, panel.Name);
        var buttons = panel.GetItems();
        Assert.Equal(new[] { Strings.RibbonButton, ScheduleStrings.OpenButton }, buttons.Select(b => b.ItemText));
        Assert.Equal(new[] { typeof(ExchangeCommand).FullName, typeof(ScheduleExportCommand).FullName }, buttons.Select(b => b.ClassName));
        Assert.All(buttons, b => Assert.Equal(typeof(App).Assembly.Location, b.AssemblyName));
        Assert.Equal((Strings.RibbonToolTip, Strings.RibbonLongDescription), (buttons[0].ToolTip, buttons[0].LongDescription));
        Assert.Equal(ScheduleStrings.OpenButtonToolTip, buttons[1].ToolTip);
    }

    [Fact]
    public void A_command_needs_an_open_project_document()
    {
        string message = "";
        var noDocument = new ExternalCommandData(new UIApplication(null));
        // With no active document, the exchange command fails and puts its reason in the message.
        Assert.Equal(Result.Failed, new ExchangeCommand().Execute(noDocument, ref message, new ElementSet()));
        Assert.Equal(Strings.NoDocumentOpen, message);

        var family = new ExternalCommandData(new UIApplication(new UIDocument(new TestModel(isFamilyDocument: true).Doc)));
        var console = new StringWriter();
        var previous = Console.Out;
        // The schedule command reports the family-document refusal on the console, so output is
        // captured here and restored in finally.
        Console.SetOut(console);
        try
        {
            Assert.Equal(Result.Cancelled, new ScheduleExportCommand().Execute(family, ref message, new ElementSet()));
        }
        finally
        {
            Console.SetOut(previous);
        }
        Assert.Contains(Strings.ProjectEnvironmentRequired, console.ToString());
    }
}
