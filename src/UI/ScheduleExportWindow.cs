/*
 * Builds the whole schedule round-trip window in code, with no XAML: a header, a schedule picker,
 * Preview, Changes and Report grids on tabs, option checkboxes, and a status bar with a progress
 * bar and the Export, Import and Close buttons. The constructor creates the
 * ScheduleExportViewModel and makes it the DataContext. The controls bind to it by property-name
 * strings, so renaming a view-model property breaks the matching binding at runtime without a
 * compile error. Work starts only once the window has loaded, through Initialize. The static
 * builders and the palette depend only on the inherited DataContext, so they can be reused by any
 * window in the assembly whose view model has the same property names.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Autodesk.Revit.UI;
using DalviRo.Licensing;

namespace ParameterExchange.UI
{
    /// <summary>
    /// Schedule export window. Pick one schedule, export it to an Excel file,
    /// or import the file back and write the edits into the model.
    /// </summary>
    public sealed class ScheduleExportWindow : Window
    {
        /// <summary>
        /// Created once in the constructor, used as the DataContext for every binding, and read
        /// directly only for SelectElementCommand and Initialize.
        /// </summary>
        private readonly ScheduleExportViewModel _viewModel;

        public ScheduleExportWindow(UIDocument uiDoc, Entitlement entitlement)
        {
            _viewModel = new ScheduleExportViewModel(uiDoc, entitlement);
            // Gives the view model a reference back to this window before Initialize runs on load.
            _viewModel.OwnerWindow = this;
            DataContext = _viewModel;

            Title = ScheduleStrings.WindowTitle;
            Width = 1040;
            Height = 700;
            MinWidth = 760;
            MinHeight = 480;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // Canvas here is the palette brush declared at the bottom of this class, not the WPF
            // Canvas panel type.
            Background = Canvas;
            FontFamily = new FontFamily("Segoe UI");
            FontSize = 12;

            // BuildLayout reads _viewModel.SelectElementCommand, so the view model must be created
            // before this call.
            Content = BuildLayout();
            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribes straight away so Initialize runs only on the first Loaded; WPF can
            // raise Loaded more than once for the same window.
            Loaded -= OnLoaded;
            // A failure is logged and its full text, stack trace included, is shown in a Revit
            // task dialog rather than escaping the event handler, so the window stays open in
            // whatever state Initialize reached.
            try { _viewModel.Initialize(); }
            catch (Exception ex) { MainWindow.LogException("ScheduleExportWindow", ex); TaskDialog.Show(Strings.ProductTitle, ex.ToString()); }
        }

        // ========================================================================
        // Layout
        // ========================================================================
        private UIElement BuildLayout()
        {
            // Five rows. Only the grids row is star-sized, so it takes whatever height the four
            // auto rows leave, and MinHeight 480 limits how far it can shrink.
            var root = new Grid();
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // header
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // picker
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // grids
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // options
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // status

            UIElement header = BuildHeader(ScheduleStrings.HeaderEyebrow);
            Grid.SetRow(header, 0);
            root.Children.Add(header);

            UIElement picker = BuildPickerPanel();
            Grid.SetRow(picker, 1);
            root.Children.Add(picker);

            // The select command is read once here and passed in rather than bound, so the grids
            // keep the instance that existed at build time.
            UIElement results = BuildResultsPanel(_viewModel.SelectElementCommand);
            Grid.SetRow(results, 2);
            root.Children.Add(results);

            UIElement options = BuildOptions();
            Grid.SetRow(options, 3);
            root.Children.Add(options);

            UIElement status = BuildStatusBar();
            Grid.SetRow(status, 4);
            root.Children.Add(status);

            return root;
        }

        /// <summary>
        /// A caption above a title bound to DocumentTitle on the inherited DataContext; a long
        /// title ends in an ellipsis instead of wrapping.
        /// </summary>
        internal static UIElement BuildHeader(string eyebrow)
        {
            var inner = new StackPanel { Margin = new Thickness(16, 12, 16, 12) };
            inner.Children.Add(new TextBlock
            {
                Text = eyebrow,
                Foreground = HeaderText,
                FontSize = 10.5,
                FontWeight = FontWeights.SemiBold,
            });

            var title = new TextBlock
            {
                Foreground = Brushes.White,
                FontSize = 17,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 2, 0, 0),
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            title.SetBinding(TextBlock.TextProperty, new Binding("DocumentTitle"));
            inner.Children.Add(title);

            return new Border { Background = Ink, Child = inner };
        }

        private UIElement BuildPickerPanel()
        {
            var panel = new StackPanel { Margin = new Thickness(12, 12, 12, 0) };
            panel.Children.Add(Eyebrow(ScheduleStrings.PickerEyebrow));

            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var combo = new ComboBox
            {
                ItemTemplate = ScheduleTemplate(),
                ToolTip = ScheduleStrings.PickerToolTip,
                Padding = new Thickness(6, 4, 6, 4),
                BorderBrush = Line,
                Background = Surface,
                VerticalContentAlignment = VerticalAlignment.Center,
            };
            // The items come from Schedules, and each one is drawn by ScheduleTemplate instead of
            // the item's ToString.
            combo.SetBinding(ItemsControl.ItemsSourceProperty, new Binding("Schedules"));
            // TwoWay lets a choice in the combo reach SelectedSchedule, and lets the view model
            // change the selection back.
            combo.SetBinding(Selector.SelectedItemProperty, new Binding("SelectedSchedule") { Mode = BindingMode.TwoWay });
            row.Children.Add(combo);

            // The button's command is resolved by name, so the button is enabled and disabled
            // through ReloadCommand's CanExecute.
            var reload = HeaderlessButton(ScheduleStrings.ReloadButton, "ReloadCommand");
            reload.Margin = new Thickness(8, 0, 0, 0);
            Grid.SetColumn(reload, 1);
            row.Children.Add(reload);
            panel.Children.Add(row);

            var detail = new TextBlock
            {
                Foreground = Faint,
                FontSize = 10.5,
                Margin = new Thickness(0, 6, 0, 0),
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            detail.SetBinding(TextBlock.TextProperty, new Binding("ScheduleDetail"));
            panel.Children.Add(detail);

            // Shown only when there is a note to read.
            var note = new TextBlock
            {
                Foreground = Warning,
                FontSize = 10.5,
                Margin = new Thickness(0, 4, 0, 0),
                TextWrapping = TextWrapping.Wrap,
            };
            note.SetBinding(TextBlock.TextProperty, new Binding("RoundTripNote"));
            // The same RoundTripNote value supplies both the text and the visibility. A null or
            // empty note collapses the block so it takes no space, but a note of only spaces still
            // shows.
            note.SetBinding(VisibilityProperty, new Binding("RoundTripNote")
                                                        { Converter = new EmptyToCollapsedConverter() });
            panel.Children.Add(note);

            return panel;
        }

        /// <summary>
        /// Builds the item template in code with FrameworkElementFactory: a bold Name line over a
        /// smaller, faint Summary line, both bound on each schedule item.
        /// </summary>
        private static DataTemplate ScheduleTemplate()
        {
            var stack = new FrameworkElementFactory(typeof(StackPanel));
            stack.SetValue(MarginProperty, new Thickness(2));

            var name = new FrameworkElementFactory(typeof(TextBlock));
            name.SetBinding(TextBlock.TextProperty, new Binding("Name"));
            name.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
            stack.AppendChild(name);

            var summary = new FrameworkElementFactory(typeof(TextBlock));
            summary.SetBinding(TextBlock.TextProperty, new Binding("Summary"));
            summary.SetValue(TextBlock.FontSizeProperty, 10.5);
            summary.SetValue(TextBlock.ForegroundProperty, Faint);
            stack.AppendChild(summary);

            return new DataTemplate { VisualTree = stack };
        }

        /// <summary>
        /// Three read-only tabs share one card. Changes and Report both use the same select command
        /// for double-clicks, and Preview has no double-click action.
        /// </summary>
        internal static UIElement BuildResultsPanel(ICommand selectCommand)
        {
            var tabs = new TabControl
            {
                Background = Brushes.Transparent,
                BorderBrush = Line,
            };
            tabs.Items.Add(new TabItem { Header = "Preview", Content = BuildPreviewGrid() });
            tabs.Items.Add(new TabItem { Header = "Changes", Content = BuildChangesGrid(selectCommand) });
            tabs.Items.Add(new TabItem { Header = "Report", Content = BuildIssuesGrid(selectCommand) });

            var card = Card(tabs);
            card.Margin = new Thickness(12);
            return card;
        }

        private static UIElement BuildPreviewGrid()
        {
            var grid = BaseGrid();
            // Overrides BaseGrid's fixed columns, so the columns follow whatever PreviewData holds
            // rather than a fixed set.
            grid.AutoGenerateColumns = true;
            // SizeToHeader sizes each column to its header text, so long cell values are cut off
            // rather than widening the column.
            grid.ColumnWidth = new DataGridLength(1, DataGridLengthUnitType.SizeToHeader);
            grid.SetBinding(ItemsControl.ItemsSourceProperty, new Binding("PreviewData"));
            return grid;
        }

        private static UIElement BuildChangesGrid(ICommand selectCommand)
        {
            var grid = BaseGrid();
            grid.Columns.Add(TextColumn("Id", "ElementId", width: 80));
            // A width of 0 makes this the star column. For example, with the 80, 140 and 140
            // columns taking 360 px of a 900 px grid, Parameter gets the remaining 540 px, less
            // the grid's own borders.
            grid.Columns.Add(TextColumn("Parameter", "ParameterName", width: 0));
            grid.Columns.Add(TextColumn("Old value", "OldValue", width: 140));
            grid.Columns.Add(TextColumn("New value", "NewValue", width: 140));
            grid.SetBinding(ItemsControl.ItemsSourceProperty, new Binding("Changes"));

            // Acts on the grid's current SelectedItem, not on the point clicked, so a double-click
            // on a header or on empty space reuses the last selected row, if there is one.
            grid.MouseDoubleClick += (s, e) => RunSelectCommand(selectCommand, grid.SelectedItem);
            return grid;
        }

        private static UIElement BuildIssuesGrid(ICommand selectCommand)
        {
            var grid = BaseGrid();
            // Built the same way TextColumn would build it with a width of 70.
            grid.Columns.Add(new DataGridTextColumn
            {
                Header = "Severity",
                Binding = new Binding("Severity"),
                Width = new DataGridLength(70),
            });
            grid.Columns.Add(TextColumn("Row", "ExcelRow", width: 55));
            grid.Columns.Add(TextColumn("Element", "ElementRef", width: 90));
            grid.Columns.Add(TextColumn("Parameter", "ParameterName", width: 130));
            // Detail is the star column, so long messages get all the width the four fixed columns
            // leave.
            grid.Columns.Add(TextColumn("Detail", "Message", width: 0));
            grid.SetBinding(ItemsControl.ItemsSourceProperty, new Binding("Issues"));

            // Double-clicking an issue selects the element it concerns.
            grid.MouseDoubleClick += (s, e) => RunSelectCommand(selectCommand, grid.SelectedItem);
            return grid;
        }

        /// <summary>
        /// Skips a null row, such as a double-click before anything is selected, and runs the
        /// command only when CanExecute accepts that same row object.
        /// </summary>
        private static void RunSelectCommand(ICommand selectCommand, object row)
        {
            if (row == null) return;
            if (selectCommand.CanExecute(row)) selectCommand.Execute(row);
        }

        /// <summary>
        /// Shared read-only grid setup. Row and column virtualization keep large schedules
        /// responsive, and RowHeaderWidth 0 with column-only headers removes the row selector
        /// strip.
        /// </summary>
        internal static DataGrid BaseGrid()
        {
            return new DataGrid
            {
                AutoGenerateColumns = false,
                IsReadOnly = true,
                GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
                HorizontalGridLinesBrush = Frozen(238, 241, 243),
                BorderBrush = Line,
                RowHeaderWidth = 0,
                Background = Surface,
                AlternatingRowBackground = Frozen(250, 251, 252),
                EnableRowVirtualization = true,
                EnableColumnVirtualization = true,
                HeadersVisibility = DataGridHeadersVisibility.Column,
            };
        }

        /// <summary>
        /// A positive width gives a fixed column in pixels. Zero or a negative width gives one star
        /// share, so the column fills the leftover space.
        /// </summary>
        private static DataGridTextColumn TextColumn(string header, string path, double width)
        {
            return new DataGridTextColumn
            {
                Header = header,
                Binding = new Binding(path),
                Width = width > 0 ? new DataGridLength(width) : new DataGridLength(1, DataGridLengthUnitType.Star),
            };
        }

        /// <summary>
        /// Three checkboxes bound TwoWay to WriteBaseline, OverwriteConflicts and RollbackOnError
        /// on the DataContext. The WrapPanel moves them onto a new line when the window is too
        /// narrow.
        /// </summary>
        internal static UIElement BuildOptions()
        {
            var row = new WrapPanel { Margin = new Thickness(16, 8, 16, 8) };
            var withBaseline = BoundCheckBox("Detect edits made in Revit", "WriteBaseline",
                new Thickness(0, 0, 14, 0));
            withBaseline.ToolTip = "Store the original values in the file so import can flag anything changed since.";
            row.Children.Add(withBaseline);

            var overwrite = BoundCheckBox("Overwrite conflicts", "OverwriteConflicts",
                new Thickness(0, 0, 14, 0));
            overwrite.ToolTip = "When off, values changed in Revit after the export are left untouched.";
            row.Children.Add(overwrite);

            // The last box gets no right margin because nothing follows it.
            row.Children.Add(BoundCheckBox("Cancel everything on error", "RollbackOnError",
                new Thickness(0, 0, 0, 0)));
            return new Border
            {
                Background = Surface,
                BorderBrush = Line,
                BorderThickness = new Thickness(0, 1, 0, 1),
                Child = row,
            };
        }

        internal static UIElement BuildStatusBar()
        {
            // The stripe is docked left, and the content grid, added last, fills the rest because
            // DockPanel fills with its last child by default.
            var outer = new DockPanel();

            // Left stripe reflects the operation kind.
            var statusStripe = new Border { Width = 4 };
            // The stripe colour follows StatusKind through StatusKindToBrushConverter, for example
            // Busy gives Accent and an unknown kind gives Neutral.
            statusStripe.SetBinding(Border.BackgroundProperty, new Binding("StatusKind") { Converter = new StatusKindToBrushConverter() });
            DockPanel.SetDock(statusStripe, Dock.Left);
            outer.Children.Add(statusStripe);

            var content = new Grid { Background = Surface };
            // The 3 px row stays reserved even when the progress bar is collapsed, so the status
            // text doesn't move as work starts and stops.
            content.RowDefinitions.Add(new RowDefinition { Height = new GridLength(3) });
            content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var progress = new ProgressBar
            {
                Height = 3,
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                Foreground = Accent,
                Maximum = 100,
            };
            progress.SetBinding(RangeBase.ValueProperty, new Binding("ProgressValue") { Mode = BindingMode.OneWay });
            // When ProgressIndeterminate is true, the bar animates and ProgressValue is ignored.
            progress.SetBinding(ProgressBar.IsIndeterminateProperty, new Binding("ProgressIndeterminate") { Mode = BindingMode.OneWay });
            // The bar shows only while the view model is busy.
            progress.SetBinding(VisibilityProperty, new Binding("IsBusy") { Converter = new BooleanToVisibilityConverter() });
            Grid.SetRow(progress, 0);
            content.Children.Add(progress);

            var inner = new Grid { Margin = new Thickness(14, 10, 14, 10) };
            inner.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            inner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var messages = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            var status = new TextBlock
            {
                Foreground = Ink,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            status.SetBinding(TextBlock.TextProperty, new Binding("StatusMessage"));
            messages.Children.Add(status);

            var path = new TextBlock
            {
                Foreground = Faint,
                FontSize = 10.5,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 2, 0, 0),
            };
            // The second line shows ExcelPath, trimmed with an ellipsis when the path is longer
            // than the space.
            path.SetBinding(TextBlock.TextProperty, new Binding("ExcelPath"));
            messages.Children.Add(path);
            inner.Children.Add(messages);

            var buttons = new StackPanel { Orientation = Orientation.Horizontal };
            // Export gets the accent fill as the main action, and Import keeps the plain outline
            // style.
            var export = HeaderlessButton(ScheduleStrings.ExportButton, "ExportCommand");
            export.Background = Accent;
            export.Foreground = Brushes.White;
            export.BorderBrush = Accent;
            export.FontWeight = FontWeights.SemiBold;
            export.Padding = new Thickness(20, 7, 20, 7);
            export.Margin = new Thickness(0, 0, 8, 0);
            buttons.Children.Add(export);

            var import = HeaderlessButton(ScheduleStrings.ImportButton, "ImportCommand");
            import.FontWeight = FontWeights.SemiBold;
            import.Padding = new Thickness(20, 7, 20, 7);
            import.Margin = new Thickness(0, 0, 8, 0);
            buttons.Children.Add(import);

            // Close has no command binding; it closes the window directly. IsCancel makes Escape
            // trigger it.
            var close = new Button
            {
                Content = ScheduleStrings.CloseButton,
                Padding = new Thickness(20, 7, 20, 7),
                Background = Brushes.Transparent,
                BorderBrush = Line,
                BorderThickness = new Thickness(1),
                Foreground = Ink,
                Cursor = Cursors.Hand,
                IsCancel = true,
            };
            // GetWindow finds whichever window hosts this status bar, so the Close button also
            // works when the bar is used in another window.
            close.Click += (s, e) => Window.GetWindow(close).Close();
            buttons.Children.Add(close);

            Grid.SetColumn(buttons, 1);
            inner.Children.Add(buttons);
            Grid.SetRow(inner, 1);
            content.Children.Add(inner);

            outer.Children.Add(content);
            return new Border
            {
                BorderBrush = Line,
                BorderThickness = new Thickness(0, 1, 0, 0),
                Child = outer,
            };
        }

        // ========================================================================
        // Shared building blocks
        // ========================================================================
        internal static Border Card(UIElement content)
        {
            return new Border
            {
                Background = Surface,
                BorderBrush = Line,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(10),
                Child = content,
            };
        }

        /// <summary>
        /// Small semibold muted caption with 6 px below it, placed above a control group.
        /// </summary>
        internal static TextBlock Eyebrow(string text)
        {
            return new TextBlock
            {
                Text = text,
                FontSize = 10.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = Muted,
                Margin = new Thickness(0, 0, 0, 6),
                VerticalAlignment = VerticalAlignment.Center,
            };
        }

        /// <summary>
        /// Checkbox whose checked state is bound TwoWay to the given property path, so clicking it
        /// writes back to the view model.
        /// </summary>
        internal static CheckBox BoundCheckBox(string label, string path, Thickness margin)
        {
            var box = new CheckBox
            {
                Content = label,
                Margin = margin,
                Foreground = Ink,
                VerticalContentAlignment = VerticalAlignment.Center,
            };
            box.SetBinding(ToggleButton.IsCheckedProperty, new Binding(path) { Mode = BindingMode.TwoWay });
            return box;
        }

        /// <summary>
        /// Outlined button whose Command is bound by path. The button enables and disables itself
        /// as that command's CanExecute changes, and does nothing if the path is missing.
        /// </summary>
        internal static Button HeaderlessButton(string label, string commandPath)
        {
            var button = new Button
            {
                Content = label,
                Padding = new Thickness(10, 5, 10, 5),
                Background = Brushes.Transparent,
                BorderBrush = Line,
                BorderThickness = new Thickness(1),
                Foreground = Ink,
                Cursor = Cursors.Hand,
            };
            button.SetBinding(ButtonBase.CommandProperty, new Binding(commandPath));
            return button;
        }

        // ========================================================================
        // Palette
        // ========================================================================
        internal static readonly Brush Accent = Frozen(31, 78, 121);
        internal static readonly Brush Ink = Frozen(27, 43, 52);
        internal static readonly Brush Muted = Frozen(95, 107, 114);
        internal static readonly Brush Line = Frozen(216, 220, 224);
        internal static readonly Brush Canvas = Frozen(245, 246, 247);
        /// <summary>
        /// Brushes.White is a predefined brush and needs no Frozen call.
        /// </summary>
        internal static readonly Brush Surface = Brushes.White;
        internal static readonly Brush Faint = Frozen(138, 149, 155);
        internal static readonly Brush HeaderText = Frozen(143, 166, 180);
        internal static readonly Brush Success = Frozen(46, 125, 50);
        internal static readonly Brush Warning = Frozen(178, 107, 0);
        internal static readonly Brush Danger = Frozen(179, 38, 30);
        internal static readonly Brush Neutral = Frozen(195, 203, 208);

        /// <summary>
        /// Freezing makes the brush read-only, which lets WPF share it across elements and threads
        /// without change tracking. Any attempt to modify it afterwards throws.
        /// </summary>
        internal static SolidColorBrush Frozen(byte r, byte g, byte b)
        {
            var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            brush.Freeze();
            return brush;
        }
    }

    /// <summary>
    /// The status stripe's colour for a view model's StatusKind. Any value not listed here,
    /// including null, falls back to the Neutral stripe.
    /// </summary>
    internal sealed class StatusKindToBrushConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The match is exact and case-sensitive, so "error" gives Neutral. A non-string value
            // becomes null through the as cast and also falls back.
            switch (value as string)
            {
                case "Busy": return ScheduleExportWindow.Accent;
                case "Success": return ScheduleExportWindow.Success;
                case "Warning": return ScheduleExportWindow.Warning;
                case "Error": return ScheduleExportWindow.Danger;
                default: return ScheduleExportWindow.Neutral;
            }
        }

        /// <summary>
        /// Only one-way use is supported; a two-way binding that writes back would throw here.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        { throw new NotSupportedException(); }
    }

    /// <summary>
    /// Collapses an element when the bound value is null, empty, or not a string, and shows it
    /// otherwise. Collapsed, unlike Hidden, frees the element's layout space.
    /// </summary>
    internal sealed class EmptyToCollapsedConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        { return string.IsNullOrEmpty(value as string) ? Visibility.Collapsed : Visibility.Visible; }
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        { throw new NotSupportedException(); }
    }
}
