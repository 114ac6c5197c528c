/*
 * Builds a window entirely in code, with a read-only log, a staging panel and a run button, and on
 * click creates common WPF controls one at a time. Each probe writes its label before constructing
 * the control, adds the control to the staging panel and forces a layout pass, so a failure can be
 * matched to the last label written. A managed exception thrown by a probe is caught and logged,
 * and the next probe still runs.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace ParameterExchange.UI
{
    /// <summary>
    /// Cerca quale controllo WPF fa cadere Revit.
    ///
    /// La finestra di diagnostica verifica solo la costruzione
    /// di una Window e di un TextBox: la finestra vera, poi, usa molti
    /// controlli che non sono mai stati istanziati. Questa finestra li
    /// prova UNO PER UNO, scrivendo nel campo di testo PRIMA di ognuno.
    ///
    /// Se Revit si chiude durante il test, l'ULTIMA riga del journal
    /// e' il colpevole.
    /// </summary>
    public sealed class ControlProbeWindow : Window
    {
        private readonly TextBox _log;
        private readonly StackPanel _stage;
        /// <summary>
        /// Holds the whole log text; every Write rebuilds _log.Text from it.
        /// </summary>
        private readonly StringBuilder _buffer = new StringBuilder();

        public ControlProbeWindow(Autodesk.Revit.UI.UIDocument uiDoc)
        {
            Title = "Parameter Exchange — test controlli";
            Width = 760;
            Height = 560;
            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;

            // The button and then _stage are docked to the bottom, and _log is added last, so as
            // the final DockPanel child it fills the remaining space (LastChildFill is true by
            // default).
            var dock = new DockPanel();

            var run = new Button
            {
                Content = "Esegui test controlli uno per uno",
                Padding = new Thickness(12, 6, 12, 6),
                Margin = new Thickness(8)
            };
            run.Click += OnRun;
            DockPanel.SetDock(run, Dock.Bottom);
            dock.Children.Add(run);

            _stage = new StackPanel { Margin = new Thickness(8) };
            DockPanel.SetDock(_stage, Dock.Bottom);
            dock.Children.Add(_stage);

            _log = new TextBox
            {
                IsReadOnly = true,
                AcceptsReturn = true,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Margin = new Thickness(8),
                FontFamily = new System.Windows.Media.FontFamily("Consolas"),
                FontSize = 12
            };
            dock.Children.Add(_log);

            Content = dock;

            // By this point the window already holds a Button, TextBox and DockPanel, which this
            // first log line records as constructed.
            Write("Finestra di test aperta (Button + TextBox + DockPanel): OK");
            // uiDoc and its Document must be non-null, since Title is read here during
            // construction.
            Write("Documento: " + uiDoc.Document.Title);
            Write("");
            Write("Premi il pulsante. Se Revit si chiude, l'ultima riga scritta");
            Write("nel journal indica il controllo responsabile.");
        }

        /// <summary>
        /// Replaces the whole TextBox text on each call, so cost grows with log length; ScrollToEnd
        /// keeps the newest line in view.
        /// </summary>
        private void Write(string line)
        {
            _buffer.AppendLine(line);
            _log.Text = _buffer.ToString();
            _log.ScrollToEnd();
        }

        private void OnRun(object sender, RoutedEventArgs e)
        {
            // Removes controls from an earlier run so that repeated clicks do not pile probed
            // controls into the panel.
            _stage.Children.Clear();
            Write("");
            Write("--- inizio test ---");

            Probe("TextBlock",        () => new TextBlock { Text = "prova" });
            Probe("CheckBox",         () => new CheckBox { Content = "prova" });
            Probe("Border",           () => new Border { Width = 20, Height = 10 });
            Probe("StackPanel",       () => new StackPanel());
            Probe("WrapPanel",        () => new WrapPanel());
            Probe("Grid",             () => new Grid());
            Probe("GridSplitter",     () => new GridSplitter { Width = 4, Height = 10 });
            Probe("ProgressBar",      () => new ProgressBar { Width = 60, Height = 6 });
            Probe("ComboBox",         () => new ComboBox { Width = 80 });
            Probe("ListBox",          () => new ListBox { Width = 80, Height = 40 });
            Probe("TabControl",       () => new TabControl { Width = 120, Height = 60 });
            // Repeats the TabControl probe with a populated TabItem, so a failure that only
            // appears once a tab has content shows up separately.
            Probe("TabItem in TabControl", () =>
            {
                var t = new TabControl { Width = 120, Height = 60 };
                t.Items.Add(new TabItem { Header = "uno", Content = new TextBlock { Text = "x" } });
                return t;
            });
            Probe("DataGrid vuoto",   () => new DataGrid { Width = 200, Height = 60 });
            Probe("DataGrid con colonna", () =>
            {
                var d = new DataGrid { Width = 200, Height = 60, AutoGenerateColumns = false };
                // Binding(".") binds the column to each row item itself; no items are added, so
                // the column exists with no rows.
                d.Columns.Add(new DataGridTextColumn { Header = "col", Binding = new Binding(".") });
                return d;
            });

            // Reached only if no probe brought down the process, since Probe catches managed
            // exceptions itself.
            Write("--- fine test ---");
            Write("");
            Write("Se leggi questa riga, tutti i controlli si sono creati.");
        }

        /// <summary>
        /// The label is written before factory runs, so a crash during construction or layout
        /// leaves "prova: label …" as the last line, with no matching OK or FALLITO after it.
        /// </summary>
        private void Probe(string label, Func<UIElement> factory)
        {
            try
            {
                Write("prova: " + label + " …");
                var element = factory();
                _stage.Children.Add(element);

                if (element is FrameworkElement fe)
                {
                    // Measuring and arranging in a fixed 400 by 200 area makes the control apply
                    // its template and lay out immediately, rather than on the dispatcher's later
                    // layout pass.
                    fe.Measure(new Size(400, 200));
                    fe.Arrange(new Rect(0, 0, 400, 200));
                    fe.UpdateLayout();
                }

                Write("   OK  " + label);
            }
            catch (Exception ex)
            {
                // The failure is logged with the exception type and message, and the method
                // returns normally so OnRun continues with the next probe.
                Write("   FALLITO  " + label);
                Write("   " + ex.GetType().FullName + ": " + ex.Message);
            }
        }
    }
}
