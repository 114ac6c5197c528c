/*
 * Drives a Revit window that exports chosen categories and parameters of the open model to an
 * Excel workbook and imports an edited workbook back into the model. Ticking categories triggers
 * parameter discovery. The ticked categories, ticked parameters and the options are packed into a
 * LinkDefinition, which ElementDataExtractor turns into a payload; that payload feeds both the
 * preview grid and the export. Export trims a copy of the payload to the amount the entitlement
 * allows, then writes it on a worker thread. Import reads the workbook on a worker thread,
 * previews changes with ImportEngine, asks for confirmation and then applies them, with IsBusy
 * gating most commands throughout.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using DalviRo.Licensing;
using Microsoft.Win32;
using ParameterExchange.Core;
using ParameterExchange.Excel;
using System.IO;

namespace ParameterExchange.UI
{
    /// <summary>
    /// Backing state of the exchange window.
    /// </summary>
    public sealed class MainViewModel : ViewModelBase
    {
        /// <summary>
        /// Used for selecting and zooming to elements; _doc is the model that is read and changed.
        /// </summary>
        private readonly UIDocument _uiDoc;
        private readonly Document _doc;

        /// <summary>
        /// StatusKind is one of the plain strings passed to SetStatus in this class: "Idle",
        /// "Busy", "Warning", "Success" or "Error".
        /// </summary>
        private string _statusMessage = Strings.StatusStart;
        private string _statusKind = "Idle";
        private double _progressValue;
        private bool _progressIndeterminate;
        private bool _isBusy;

        private string _parameterSearch = "";
        private bool _showInstance = true;
        private bool _showType = true;
        private bool _hideReadOnly;
        private bool _activeViewOnly;
        private bool _writeBaseline = true;
        private bool _rollbackOnError;
        /// <summary>
        /// Starts at the enum's default value until OverwriteConflicts is set; it only ever becomes
        /// Overwrite or Skip.
        /// </summary>
        private ConflictPolicy _conflictPolicy;
        /// <summary>
        /// This and _filterContains are only copied into LinkDefinitions and presets here; the
        /// filtering itself happens in the extractor.
        /// </summary>
        private string _filterParameterKey;
        private string _filterContains = "";
        private string _excelPath = "";
        private DataView _previewData;
        private int _previewRowCount;

        /// <summary>
        /// Consulted only at export, to decide how many rows the written file may contain.
        /// </summary>
        private readonly Entitlement _entitlement;

        /// <summary>Owner for the dialogs opened by this view model.</summary>
        public System.Windows.Window OwnerWindow { get; set; }

        /// <summary>
        /// Builds the collections, filter and commands but loads nothing; Initialize must be called
        /// afterwards to fill the category list.
        /// </summary>
        public MainViewModel(UIDocument uiDoc, Entitlement entitlement)
        {
            _uiDoc = uiDoc;
            _doc = uiDoc.Document;
            _entitlement = entitlement;

            Categories = new ObservableCollection<CategoryItem>();
            Parameters = new ObservableCollection<ParameterItem>();
            Issues = new ObservableCollection<ValidationIssue>();
            Changes = new ObservableCollection<ChangeRecord>();
            // The default view is shared by every binding to Parameters, so the filter set on the
            // next line applies wherever Parameters is shown through it.
            ParametersView = CollectionViewSource.GetDefaultView(Parameters);
            ParametersView.Filter = FilterParameter;

            // Most commands are disabled while IsBusy is set, and some also need HasSelection.
            // CommandRefresh and the Raise calls prompt the UI to re-evaluate them.
            LoadCategoriesCommand = new RelayCommand(_ => LoadCategories(), _ => !IsBusy);
            RefreshPreviewCommand = new RelayCommand(async _ => await RefreshPreviewAsync(), _ => !IsBusy && HasSelection);
            ExportCommand = new RelayCommand(async _ => await ExportAsync(), _ => !IsBusy && HasSelection);
            ImportCommand = new RelayCommand(async _ => await ImportAsync(), _ => !IsBusy);
            SelectAllParametersCommand = new RelayCommand(_ => SetAllParameters(true), _ => !IsBusy);
            ClearParametersCommand = new RelayCommand(_ => SetAllParameters(false), _ => !IsBusy);
            // Has no CanExecute predicate, so jumping to an element stays available during long
            // operations.
            SelectElementCommand = new RelayCommand(SelectInModel);
            SavePresetCommand = new RelayCommand(_ => SavePreset(), _ => !IsBusy && HasSelection);
            LoadPresetCommand = new RelayCommand(_ => LoadPreset(), _ => !IsBusy);
        }

        public void Initialize() => LoadCategories();

        public ObservableCollection<CategoryItem> Categories { get; }
        public ObservableCollection<ParameterItem> Parameters { get; }

        /// <summary>Filtered view over <see cref="Parameters"/> for the list control.</summary>
        public ICollectionView ParametersView { get; }

        public ObservableCollection<ValidationIssue> Issues { get; }
        public ObservableCollection<ChangeRecord> Changes { get; }

        public RelayCommand LoadCategoriesCommand { get; }
        public RelayCommand RefreshPreviewCommand { get; }
        public RelayCommand ExportCommand { get; }
        public RelayCommand ImportCommand { get; }
        public RelayCommand SelectAllParametersCommand { get; }
        public RelayCommand ClearParametersCommand { get; }
        public RelayCommand SelectElementCommand { get; }
        public RelayCommand SavePresetCommand { get; }
        public RelayCommand LoadPresetCommand { get; }

        public string DocumentTitle => _doc.Title;

        public string StatusMessage
        {
            get => _statusMessage;
            private set => Set(ref _statusMessage, value);
        }

        public string StatusKind
        {
            get => _statusKind;
            private set => Set(ref _statusKind, value);
        }

        public double ProgressValue
        {
            get => _progressValue;
            private set => Set(ref _progressValue, value);
        }

        public bool ProgressIndeterminate
        {
            get => _progressIndeterminate;
            private set => Set(ref _progressIndeterminate, value);
        }

        public bool IsBusy
        {
            get => _isBusy;
            // IsIdle has no setter of its own, so its change is raised here, and only when IsBusy
            // actually changed.
            private set { if (Set(ref _isBusy, value)) Raise(nameof(IsIdle)); }
        }

        public bool IsIdle => !_isBusy;

        public string ParameterSearch
        {
            get => _parameterSearch;
            // Each filter option re-runs FilterParameter over the whole list as soon as it
            // changes.
            set { if (Set(ref _parameterSearch, value)) ParametersView.Refresh(); }
        }

        public bool ShowInstance
        {
            get => _showInstance;
            set { if (Set(ref _showInstance, value)) ParametersView.Refresh(); }
        }

        public bool ShowType
        {
            get => _showType;
            set { if (Set(ref _showType, value)) ParametersView.Refresh(); }
        }

        public bool HideReadOnly
        {
            get => _hideReadOnly;
            set { if (Set(ref _hideReadOnly, value)) ParametersView.Refresh(); }
        }

        public bool ActiveViewOnly
        {
            get => _activeViewOnly;
            // Unlike the other options this reloads categories, which also clears the parameters
            // and the preview.
            set { if (Set(ref _activeViewOnly, value)) LoadCategories(); }
        }

        public bool WriteBaseline
        {
            get => _writeBaseline;
            set => Set(ref _writeBaseline, value);
        }

        public bool RollbackOnError
        {
            get => _rollbackOnError;
            set => Set(ref _rollbackOnError, value);
        }

        /// <summary>
        /// Backed by _conflictPolicy instead of a bool field; Raise is called even when the value
        /// is unchanged.
        /// </summary>
        public bool OverwriteConflicts
        {
            get => _conflictPolicy == ConflictPolicy.Overwrite;
            set
            {
                _conflictPolicy = value ? ConflictPolicy.Overwrite : ConflictPolicy.Skip;
                Raise();
            }
        }

        public string FilterParameterKey
        {
            get => _filterParameterKey;
            set => Set(ref _filterParameterKey, value);
        }

        public string FilterContains
        {
            get => _filterContains;
            set => Set(ref _filterContains, value);
        }

        public DataView PreviewData
        {
            get => _previewData;
            private set => Set(ref _previewData, value);
        }

        public int PreviewRowCount
        {
            get => _previewRowCount;
            private set => Set(ref _previewRowCount, value);
        }

        public string ExcelPath
        {
            get => _excelPath;
            set => Set(ref _excelPath, value);
        }

        /// <summary>
        /// Computed on every read, so code that changes a selection must call
        /// Raise(nameof(HasSelection)) itself.
        /// </summary>
        public bool HasSelection =>
            Categories.Any(c => c.IsSelected) && Parameters.Any(p => p.IsSelected);

        // ------------------------------------------------------------------ loading

        private void LoadCategories()
        {
            // Rebuilds the category list from scratch, so every category starts unticked.
            SetStatus(Strings.StatusReadingCategories, "Busy");
            Categories.Clear();
            var found = CategoryService.GetPopulatedCategories(_doc, ActiveViewOnly);
            foreach (var info in found)
            {
                var item = new CategoryItem { Id = info.Id, Name = info.Name, ElementCount = info.ElementCount };
                // Each new item reports tick changes back so the parameter list follows the
                // category selection.
                item.SelectionChanged += (_, __) => OnCategorySelectionChanged();
                Categories.Add(item);
            }
            // Parameters and preview depend on the selected categories, which were just reset.
            Parameters.Clear();
            PreviewData = null;
            PreviewRowCount = 0;
            SetStatus(Strings.StatusCategoriesFound(Categories.Count), "Idle");
        }

        /// <summary>
        /// Rediscovers parameters for the ticked categories each time any category tick changes.
        /// </summary>
        private void OnCategorySelectionChanged()
        {
            var categoryIds = Categories.Where(c => c.IsSelected).Select(c => c.Id).ToList();
            // With nothing ticked there is nothing to discover, so the list is emptied and
            // discovery skipped.
            if (categoryIds.Count == 0)
            {
                Parameters.Clear();
                SetStatus(Strings.StatusNoCategorySelected, "Idle");
                Raise(nameof(HasSelection));
                return;
            }

            SetStatus(Strings.StatusFindingParameters, "Busy");

            // Remember what was ticked so switching categories keeps your choices.
            var previouslySelected = new HashSet<string>(
                Parameters.Where(p => p.IsSelected).Select(p => p.KeyText), StringComparer.Ordinal);

            Parameters.Clear();
            var descriptors = ParameterDiscoveryService.Discover(_doc, categoryIds, ActiveViewOnly);
            foreach (var d in descriptors)
            {
                // An item is ticked again when its serialized key matches the KeyText of an item
                // ticked before the rebuild.
                var item = new ParameterItem { Descriptor = d, IsSelected = previouslySelected.Contains(d.Key.Serialize()) };
                // Refreshes command availability on parameter ticks, since Export and Save depend
                // on HasSelection.
                item.SelectionChanged += (_, __) => { Raise(nameof(HasSelection)); CommandRefresh(); };
                Parameters.Add(item);
            }
            ParametersView.Refresh();
            SetStatus(Strings.StatusParametersFound(Parameters.Count), "Idle");
            Raise(nameof(HasSelection));
        }

        /// <summary>
        /// Filter predicate for ParametersView; an item is shown only if it passes every check.
        /// Example: a search of "  width " is trimmed to "width" and matches "Overall Width"
        /// regardless of case.
        /// </summary>
        private bool FilterParameter(object obj)
        {
            if (!(obj is ParameterItem p)) return false;
            if (!ShowInstance && p.Descriptor.Scope == ParameterScope.Instance) return false;
            if (!ShowType && p.Descriptor.Scope == ParameterScope.Type) return false;
            if (HideReadOnly && p.IsReadOnly) return false;
            if (!string.IsNullOrWhiteSpace(ParameterSearch)
                && p.Name.IndexOf(ParameterSearch.Trim(), StringComparison.CurrentCultureIgnoreCase) < 0)
                return false;
            return true;
        }

        /// <summary>
        /// Only items that pass the current filter are changed; for instance, with ShowType off,
        /// type parameters keep their ticks. The filtered items are copied to a list before the
        /// loop sets them.
        /// </summary>
        private void SetAllParameters(bool selected)
        {
            foreach (ParameterItem p in ParametersView.Cast<ParameterItem>().ToList())
                p.IsSelected = selected;
            Raise(nameof(HasSelection));
        }

        // ------------------------------------------------------------------ preview & export

        private async Task RefreshPreviewAsync()
        {
            // RunExtractionAsync returns null after it has already set the status, so there is
            // nothing more to report here.
            var payload = await RunExtractionAsync(Strings.StatusBuildingPreview);
            if (payload == null) return;
            // The grid holds at most PreviewRowLimit rows, while PreviewRowCount and the status
            // use the full total.
            PreviewData = BuildPreviewTable(payload, maxRows: ScheduleExportViewModel.PreviewRowLimit).DefaultView;
            PreviewRowCount = payload.TotalRows;
            // The second argument tells the message whether the preview was cut short; an empty
            // result is shown as a warning.
            SetStatus(Strings.StatusReadyToExport(payload.TotalRows, payload.TotalRows > ScheduleExportViewModel.PreviewRowLimit),
                      payload.TotalRows == 0 ? "Warning" : "Success");
        }

        /// <summary>
        /// Builds three fixed columns, then one column per distinct parameter key in first-seen
        /// order across all sheets. Rows are taken sheet by sheet until maxRows rows are added.
        /// Example: with maxRows 2, rows one and two are added, and the third check sees shown
        /// equal to 2 and returns. A maxRows of 0 gives a table with columns but no rows.
        /// </summary>
        private static DataTable BuildPreviewTable(ExportPayload payload, int maxRows)
        {
            var table = new DataTable();
            table.Columns.Add("Category");
            table.Columns.Add("Id", typeof(long));
            table.Columns.Add(Strings.ColumnTypeName);

            var columns = new List<ParameterDescriptor>();
            foreach (var sheet in payload.Sheets)
                foreach (var c in sheet.Columns)
                    if (!columns.Any(existing => existing.Key.Equals(c.Key)))
                    {
                        columns.Add(c);
                        // Distinct keys can share a header text, so headers are made unique before
                        // use as column names.
                        table.Columns.Add(UniqueColumnName(table, c.ColumnHeader));
                    }

            int shown = 0;
            foreach (var sheet in payload.Sheets)
                foreach (ElementRow row in sheet.Rows)
                {
                    if (shown++ >= maxRows) return table;
                    var dataRow = table.NewRow();
                    dataRow[0] = row.CategoryName;
                    dataRow[1] = row.ElementId;
                    dataRow[2] = row.FamilyAndType;
                    for (int i = 0; i < columns.Count; i++)
                        dataRow[3 + i] = ParameterAccessor.ToText(row.Get(columns[i].Key.Serialize()));
                    table.Rows.Add(dataRow);
                }
            return table;
        }

        /// <summary>
        /// Appends a counter until the name is free. Example: a second "Mark" becomes "Mark (2)"
        /// and a third becomes "Mark (3)".
        /// </summary>
        private static string UniqueColumnName(DataTable table, string proposed)
        {
            string candidate = proposed;
            int n = 2;
            while (table.Columns.Contains(candidate))
                candidate = proposed + " (" + n++ + ")";
            return candidate;
        }

        /// <summary>
        /// The file dialog comes first, so cancelling it costs no model read. An empty extraction
        /// ends with a warning and no file is written.
        /// </summary>
        private async Task ExportAsync()
        {
            var dialog = new SaveFileDialog
            {
                Title = Strings.SaveDialogTitle,
                Filter = Strings.ExcelFilter,
                FileName = SuggestFileName(),
                AddExtension = true,
            };
            if (dialog.ShowDialog() != true) return;

            var payload = await RunExtractionAsync(Strings.StatusReadingModel);
            if (payload == null) return;
            if (payload.TotalRows == 0)
            {
                SetStatus(Strings.StatusNoElementsMatch, "Warning");
                return;
            }

            try
            {
                // RunExtractionAsync clears IsBusy in its own finally, so it is set again for the
                // writing phase.
                IsBusy = true;
                ProgressIndeterminate = true;
                SetStatus(Strings.StatusWritingExcel, "Busy");

                var writer = new ExcelWorkbookWriter();
                string path = dialog.FileName;

                // Decide how many rows this plan may export, then trim a copy of the data to
                // exactly that many. The model itself is never changed; only the file contents.
                var allowance = ExportAllowance.For(_entitlement, payload.TotalRows, "parameter rows", "dataset");
                var toWrite = ExportTrimmer.Trim(payload, allowance);

                // Only the trimmed copy and the path are captured, and the file is written on the
                // thread pool while the window keeps responding.
                await Task.Run(() => writer.Write(toWrite, path));

                ExcelPath = path;
                // The preview is rebuilt from the untrimmed payload, so the grid and count show
                // the model data, not just the rows written.
                PreviewData = BuildPreviewTable(payload, ScheduleExportViewModel.PreviewRowLimit).DefaultView;
                PreviewRowCount = payload.TotalRows;
                // Reports the allowed row count, which can be lower than payload.TotalRows.
                SetStatus(Strings.StatusExported(allowance.Allowed, Path.GetFileName(path)), "Success");
                if (allowance.IsTruncated) TrialLimitNotice.Show(OwnerWindow, allowance.Message);
            }
            catch (IOException)
            {
                SetStatus(Strings.StatusFileLocked, "Error");
            }
            catch (Exception ex)
            {
                SetStatus(Strings.StatusExportFailed(ex.Message), "Error");
            }
            finally
            {
                ProgressIndeterminate = false;
                IsBusy = false;
            }
        }

        /// <summary>
        /// Collects the current selection into a LinkDefinition and extracts the matching model
        /// data. It returns null after setting a warning or error status when nothing is selected
        /// or extraction throws, so callers only need to test for null.
        /// </summary>
        private async Task<ExportPayload> RunExtractionAsync(string busyMessage)
        {
            var categoryIds = Categories.Where(c => c.IsSelected).Select(c => c.Id).ToList();
            var selectedParameters = Parameters.Where(p => p.IsSelected).Select(p => p.Descriptor).ToList();

            if (categoryIds.Count == 0 || selectedParameters.Count == 0)
            {
                SetStatus(Strings.StatusSelectSomething, "Warning");
                return null;
            }

            // The name only carries a timestamp; parameters are identified by their serialized
            // keys.
            var definition = new LinkDefinition
            {
                Name = "Export " + DateTime.Now.ToString("yyyy-MM-dd HH:mm"),
                CategoryIds = categoryIds,
                ParameterKeys = selectedParameters.Select(d => d.Key.Serialize()).ToList(),
                ActiveViewOnly = ActiveViewOnly,
                WriteBaseline = WriteBaseline,
                FilterParameterKey = FilterParameterKey,
                FilterContains = FilterContains,
            };

            try
            {
                IsBusy = true;
                SetStatus(busyMessage, "Busy");
                // Yields once so the busy status can be shown before Extract runs; the extraction
                // itself stays on the calling thread.
                await Task.Yield();
                var extractor = new ElementDataExtractor(_doc);
                return extractor.Extract(definition, selectedParameters, ReportProgress);
            }
            catch (Exception ex)
            {
                SetStatus(Strings.StatusModelReadFailed(ex.Message), "Error");
                return null;
            }
            finally
            {
                // Resets the bar filled by ReportProgress whether extraction succeeded or failed.
                ProgressValue = 0;
                IsBusy = false;
            }
        }

        // ------------------------------------------------------------------ import

        private async Task ImportAsync()
        {
            var dialog = new OpenFileDialog
            {
                Title = Strings.OpenDialogTitle,
                Filter = Strings.ExcelFilter,
                FileName = ExcelPath,
            };
            if (dialog.ShowDialog() != true) return;

            Issues.Clear();
            Changes.Clear();

            // Assigned on the only path that reaches the compare phase, because both catch blocks
            // return.
            WorkbookData workbook;
            try
            {
                IsBusy = true;
                ProgressIndeterminate = true;
                SetStatus(Strings.StatusReadingExcel, "Busy");
                string path = dialog.FileName;
                var reader = new ExcelWorkbookReader();
                workbook = await Task.Run(() => reader.Read(path));
                ExcelPath = path;
            }
            catch (IOException)
            {
                SetStatus(Strings.StatusFileLocked, "Error");
                IsBusy = false;
                ProgressIndeterminate = false;
                return;
            }
            catch (Exception ex)
            {
                SetStatus(Strings.StatusReadFailed(ex.Message), "Error");
                IsBusy = false;
                ProgressIndeterminate = false;
                return;
            }
            finally
            {
                ProgressIndeterminate = false;
            }

            try
            {
                SetStatus(Strings.StatusComparing, "Busy");
                await Task.Yield();
                // The same engine and policy are used for the preview and for the Apply call
                // later, so both judge conflicts the same way.
                var engine = new ImportEngine(_doc) { RollbackOnError = RollbackOnError };
                engine.WithPolicy(OverwriteConflicts ? ConflictPolicy.Overwrite : ConflictPolicy.Skip);

                var preview = engine.Preview(workbook, ReportProgress);
                // Shown before the confirmation so the issues and planned changes are visible
                // while the user decides.
                ShowReport(preview);

                if (preview.Changes.Count == 0)
                {
                    // No changes is a success unless the preview found errors, which makes it a
                    // warning.
                    SetStatus(Strings.StatusNoChanges,
                              preview.ErrorCount > 0 ? "Warning" : "Success");
                    return;
                }

                if (!ConfirmApply(preview))
                {
                    SetStatus(Strings.StatusImportCancelled, "Idle");
                    return;
                }

                SetStatus(Strings.StatusUpdating, "Busy");
                await Task.Yield();
                // Apply receives both the workbook and the preview it is confirming.
                var result = engine.Apply(workbook, preview, ReportProgress);
                ShowReport(result);

                if (result.RolledBack)
                {
                    SetStatus(Strings.StatusRolledBack(result.ErrorCount), "Error");
                    return;
                }
                // Errors take precedence over warnings for the status kind; only a run with
                // neither is reported as success.
                string summary = Strings.StatusApplied(result.ParametersUpdated, result.ElementsMatched);
                if (result.ErrorCount > 0)
                    SetStatus(Strings.StatusAppliedWithErrors(summary, result.ErrorCount), "Warning");
                else if (result.WarningCount > 0)
                    SetStatus(Strings.StatusAppliedWithWarnings(summary, result.WarningCount), "Warning");
                else
                    SetStatus(summary, "Success");
            }
            catch (Exception ex)
            {
                SetStatus(Strings.StatusImportFailed(ex.Message), "Error");
            }
            finally
            {
                ProgressValue = 0;
                IsBusy = false;
            }
        }

        /// <summary>
        /// Asks with a Revit TaskDialog that has two command links and no common buttons. Any
        /// result other than the first link, including closing the dialog, counts as cancel.
        /// </summary>
        private bool ConfirmApply(ImportResult preview)
        {
            var dialog = new TaskDialog(Strings.ConfirmTitle)
            {
                MainInstruction = Strings.ConfirmInstruction(preview.Changes.Count),
                MainContent = Strings.ConfirmDetails(
                    preview.ElementsMatched, preview.RowsSkipped,
                    preview.ErrorCount, preview.WarningCount),
                CommonButtons = TaskDialogCommonButtons.None,
            };
            dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, Strings.ConfirmApply);
            dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, Strings.ConfirmCancel);
            return dialog.Show() == TaskDialogResult.CommandLink1;
        }

        /// <summary>
        /// Issues are sorted by descending severity, then sheet name, then Excel row. The change
        /// list is capped at its first 2000 records, while the confirmation text uses the full
        /// count.
        /// </summary>
        private void ShowReport(ImportResult result)
        {
            Issues.Clear();
            foreach (ValidationIssue issue in result.Issues
                                                    .OrderByDescending(i => i.Severity)
                                                    .ThenBy(i => i.SheetName)
                                                    .ThenBy(i => i.ExcelRow))
                Issues.Add(issue);

            Changes.Clear();
            foreach (ChangeRecord change in result.Changes.Take(2000))
                Changes.Add(change);
        }

        /// <summary>
        /// Accepts a ChangeRecord, or a ValidationIssue whose ElementRef reads like "Id 12345",
        /// which gives id 12345. Any other value, or text that fails to parse, leaves id at 0 and
        /// nothing happens.
        /// </summary>
        private void SelectInModel(object parameter)
        {
            long id = 0;
            if (parameter is ChangeRecord change) id = change.ElementId;
            if (parameter is ValidationIssue issue && issue.ElementRef != null
                && issue.ElementRef.StartsWith("Id "))
                long.TryParse(issue.ElementRef.Substring(3), out id);

            if (id <= 0) return;
            ElementId revitId = RevitCompat.MakeId(id);
            // The element may have been deleted since the report was made, so a missing element
            // gives a warning instead of a selection.
            if (_doc.GetElement(revitId) == null)
            {
                SetStatus(Strings.StatusElementGone(id), "Warning");
                return;
            }
            // Selects the element and then brings it into view.
            _uiDoc.Selection.SetElementIds(new List<ElementId> { revitId });
            _uiDoc.ShowElements(revitId);
        }

        // ------------------------------------------------------------------ presets & misc

        private void SavePreset()
        {
            try
            {
                var existing = LinkDefinitionStore.LoadAll();
                var prompt = new PresetNameWindow(SuggestPresetName(), existing.Select(p => p.Name).ToList());
                if (OwnerWindow != null) prompt.Owner = OwnerWindow;
                if (prompt.ShowDialog() != true) return;

                var definition = new LinkDefinition
                {
                    Name = prompt.PresetName,
                    CategoryIds = Categories.Where(c => c.IsSelected).Select(c => c.Id).ToList(),
                    ParameterKeys = Parameters.Where(p => p.IsSelected).Select(p => p.KeyText).ToList(),
                    ActiveViewOnly = ActiveViewOnly,
                    WriteBaseline = WriteBaseline,
                    FilterParameterKey = FilterParameterKey,
                    FilterContains = FilterContains,
                };
                LinkDefinitionStore.Save(definition);
                SetStatus(Strings.StatusPresetSaved(definition.Name), "Success");
            }
            catch (Exception ex)
            {
                SetStatus(Strings.StatusPresetFailed(ex.Message), "Error");
            }
        }

        /// <summary>
        /// Example: with Walls, Doors and Windows ticked, the suggestion is "Walls +2"; with only
        /// Walls it is "Walls"; with none it is "Preset " followed by today's date.
        /// </summary>
        private string SuggestPresetName()
        {
            var first = Categories.FirstOrDefault(c => c.IsSelected);
            if (first == null) return "Preset " + DateTime.Now.ToString("yyyy-MM-dd");
            int count = Categories.Count(c => c.IsSelected);
            return count <= 1 ? first.Name : first.Name + " +" + (count - 1);
        }

        /// <summary>
        /// An empty store gives a warning; cancelling the picker, or confirming with no preset
        /// selected, returns without a message.
        /// </summary>
        private void LoadPreset()
        {
            try
            {
                var presets = LinkDefinitionStore.LoadAll();
                if (presets.Count == 0)
                {
                    SetStatus(Strings.StatusNoPresets, "Warning");
                    return;
                }
                var picker = new PresetPickerWindow(presets);
                if (OwnerWindow != null) picker.Owner = OwnerWindow;
                if (picker.ShowDialog() != true || picker.Selected == null) return;
                ApplyPreset(picker.Selected);
            }
            catch (Exception ex)
            {
                SetStatus(Strings.StatusPresetFailed(ex.Message), "Error");
            }
        }

        private void ApplyPreset(LinkDefinition preset)
        {
            // Options first; flipping ActiveViewOnly rebuilds the category list.
            if (ActiveViewOnly != preset.ActiveViewOnly) ActiveViewOnly = preset.ActiveViewOnly;

            // Categories are ticked before parameters, because the parameter items come from the
            // selected categories.
            var wantedCategories = new HashSet<long>(preset.CategoryIds);
            int missing = 0;
            foreach (CategoryItem c in Categories)
                c.IsSelected = wantedCategories.Contains(c.Id);
            // Counts preset categories absent from the current list. Example: preset ids {1, 2, 3}
            // with only 1 and 2 loaded gives missing = 1.
            foreach (long id in preset.CategoryIds)
                if (!Categories.Any(c => c.Id == id)) missing++;

            // Parameters are selected by their serialized key.
            var wantedParameters = new HashSet<string>(preset.ParameterKeys, StringComparer.Ordinal);
            foreach (ParameterItem p in Parameters)
                p.IsSelected = wantedParameters.Contains(p.KeyText);

            // Same count for parameter keys that match no current item's KeyText.
            int missingParameters = preset.ParameterKeys.Count(
                k => !Parameters.Any(p => p.KeyText == k));

            // Only these options come from the preset; RollbackOnError and OverwriteConflicts keep
            // their current values.
            WriteBaseline = preset.WriteBaseline;
            FilterParameterKey = preset.FilterParameterKey;
            FilterContains = preset.FilterContains;

            // Ticks set in code may not pass through the per-item handlers, so HasSelection and
            // command state are refreshed explicitly.
            Raise(nameof(HasSelection));
            CommandRefresh();

            if (missing > 0 || missingParameters > 0)
                SetStatus(Strings.StatusPresetLoadedPartial(preset.Name, missing, missingParameters), "Warning");
            else
                SetStatus(Strings.StatusPresetLoaded(preset.Name), "Success");
        }

        /// <summary>
        /// Replaces characters not allowed in file names with '_'. Example: a title of "A/B"
        /// becomes "A_B_parameters_" followed by the date and time and ".xlsx".
        /// </summary>
        private string SuggestFileName()
        {
            var name = new string(_doc.Title.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
            return name + "_parameters_" + DateTime.Now.ToString("yyyyMMdd_HHmm") + ".xlsx";
        }

        /// <summary>
        /// Example: 25 of 200 gives 12.5. A total of 0 gives 0 instead of dividing by zero, and
        /// StatusKind is left as it was.
        /// </summary>
        private void ReportProgress(int current, int total, string message)
        {
            ProgressValue = total > 0 ? 100.0 * current / total : 0;
            StatusMessage = message;
        }

        private void SetStatus(string message, string kind)
        {
            StatusMessage = message;
            StatusKind = kind;
        }

        /// <summary>
        /// Makes WPF's CommandManager raise RequerySuggested, so commands listening to it re-check
        /// CanExecute.
        /// </summary>
        private static void CommandRefresh()
        {
            CommandManager.InvalidateRequerySuggested();
        }
    }

}
