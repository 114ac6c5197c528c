/*
 * Builds a diagnostic window in code, with a log and one button, and on click exercises the
 * model-reading services in stages. Stage 2 asks CategoryService for populated categories and
 * lists up to 15 of them. Stage 3 runs ParameterDiscoveryService on the first category and lists
 * up to 15 parameters. Each stage writes to the log before moving on, and any exception is caught
 * and written out with its type, message and stack trace.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using ParameterExchange.Core;

namespace ParameterExchange.UI
{
    /// <summary>
    /// Finestra di diagnostica in costruzione PROGRAMMATICA.
    ///
    /// NIENTE xaml: serve a isolare l'errore che chiude Revit.
    ///
    ///   - Se Revit si chiude anche aprendo SOLO questa finestra,
    ///     il problema e' nella catena WPF/AddIn base, non nella
    ///     lettura modello.
    ///   - Se la finestra si apre e POI Revit si chiude sul pulsante,
    ///     il problema e' nella lettura modello (categorie/parametri).
    ///   - Se tutto funziona, Revit mostra categorie, parametri e conteggi.
    /// </summary>
    public sealed class DiagnosticWindow : Window
    {
        private readonly TextBox _log;
        private readonly Autodesk.Revit.UI.UIDocument _uiDoc;
        /// <summary>
        /// Holds the whole log text; each Write replaces _log.Text with the buffer's contents.
        /// </summary>
        private readonly StringBuilder _buffer = new StringBuilder();

        public DiagnosticWindow(Autodesk.Revit.UI.UIDocument uiDoc)
        {
            _uiDoc = uiDoc;

            Title = "Parameter Exchange — diagnostica";
            Width = 700;
            Height = 500;
            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;

            // The button is docked to the bottom first and _log is added last, so the log fills
            // the rest of the window.
            var dock = new DockPanel();

            var run = new Button
            {
                Content = "Esegui test di lettura modello",
                Padding = new System.Windows.Thickness(12, 6, 12, 6),
                Margin = new System.Windows.Thickness(8)
            };
            run.Click += OnRunTest;
            DockPanel.SetDock(run, Dock.Bottom);
            dock.Children.Add(run);

            _log = new TextBox
            {
                IsReadOnly = true,
                AcceptsReturn = true,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Margin = new System.Windows.Thickness(8),
                FontFamily = new System.Windows.Media.FontFamily("Consolas"),
                FontSize = 12
            };
            dock.Children.Add(_log);

            Content = dock;

            Write("Fase 1 — finestra costruita in codice: OK");
            Write("Documento: " + uiDoc.Document.Title);
            Write("");
            Write("Premi il pulsante per testare la lettura delle categorie.");
        }

        /// <summary>
        /// Unlike the probe window's Write, this does not scroll to the end, so long output stays
        /// at the top until the user scrolls.
        /// </summary>
        private void Write(string line)
        {
            _buffer.AppendLine(line);
            _log.Text = _buffer.ToString();
        }

        private void OnRunTest(object sender, RoutedEventArgs e)
        {
            try
            {
                Write("");
                Write("Fase 2 — avvio lettura categorie…");

                var doc = _uiDoc.Document;
                var categories = CategoryService.GetPopulatedCategories(doc, false);

                Write("Fase 2 OK — categorie con elementi: " + categories.Count);
                int shown = 0;
                // With the check placed after the write, exactly 15 categories still produce the
                // ellipsis: the 15th line makes shown 15, writes "…" and breaks.
                foreach (var c in categories)
                {
                    Write("   " + c.Name + "  (" + c.ElementCount + " elementi)");
                    if (++shown >= 15) { Write("   …"); break; }
                }

                // Stops on an empty result, because stage 3 reads categories[0].
                if (categories.Count == 0)
                {
                    Write("Nessuna categoria: il modello è vuoto, il test si ferma qui.");
                    return;
                }

                Write("");
                Write("Fase 3 — lettura parametri della prima categoria…");
                var first = categories[0];
                // Only the first category's Id is passed, so stage 3 covers one category however
                // many were found.
                var parameters = ParameterDiscoveryService.Discover(doc, new long[] { first.Id }, false);

                Write("Fase 3 OK — parametri trovati su '" + first.Name + "': " + parameters.Count);
                shown = 0;
                foreach (var p in parameters)
                {
                    Write("   " + p.Name + "  [" + p.Scope + " / " + p.Storage + "]");
                    if (++shown >= 15) { Write("   …"); break; }
                }

                Write("");
                Write("TUTTE LE FASI COMPLETATE. Il motore di lettura funziona.");
            }
            catch (Exception ex)
            {
                // Catching every exception keeps the window open so the details can be read;
                // StackTrace can be null, hence the fallback text.
                Write("");
                Write("ECCEZIONE CATTURATA:");
                Write(ex.GetType().FullName);
                Write(ex.Message);
                Write("");
                Write(ex.StackTrace ?? "(nessuno stack trace)");
            }
        }
    }
}
