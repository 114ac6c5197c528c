/*
 * Backs a WPF window that lists a Revit model's schedules, previews the chosen one, exports it to
 * an Excel workbook and imports an edited workbook back into the model. Choosing a schedule
 * resolves it from the document, extracts at most PreviewRowLimit rows into a DataTable, and runs
 * a link analysis whose Supported flag gates the Export command. Export builds a payload from the
 * live schedule on the calling thread, trims it to the entitlement's allowance and writes the file
 * with Task.Run. Import reads the workbook with Task.Run, previews the changes with ImportEngine,
 * asks for confirmation, then applies them. Every operation updates the shared IsBusy, status and
 * progress state, and the schedule list stays empty until Initialize or the Reload command runs
 * LoadSchedules.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using DalviRo.Licensing;
using Microsoft.Win32;
using ParameterExchange.Core;
using ParameterExchange.Excel;

namespace ParameterExchange.UI
{
    /// <summary>
    /// Backs the Schedule Export window and its Export and Import tabs: the list of
    /// schedules, their preview, and the two round trip operations.
    ///
    /// The selected schedule's preview table is resolved into plain strings up
    /// front, so the window binds to ordinary collections rather than to a live
    /// Revit schedule table.
    /// </summary>
    public sealed class ScheduleExportViewModel : ViewModelBase
    {
        /// <summary>
        /// Row cap passed to the extractor and used in the status text. For example, a 1,200 row
        /// schedule shows 500 rows, and the status is built from 500, 1,200 and a truncation flag
        /// of true.
        /// </summary>
        public const int PreviewRowLimit = 500;

        /// <summary>
        /// Used only for selection and zooming in SelectInModel; all reads go through _doc.
        /// </summary>
        private readonly UIDocument _uiDoc;
        private readonly Autodesk.Revit.DB.Document _doc;
        /// <summary>
        /// Not null-checked here; its only use is being passed to ExportAllowance.For during
        /// export.
        /// </summary>
        private readonly Entitlement _entitlement;

        /// <summary>
        /// The window that owns this view model. Set from the code behind so a
        /// capped export can show the shared <see cref="TrialLimitNotice"/> over
        /// it. Null when there is no owner to pass.
        /// </summary>
        public Window OwnerWindow { get; set; }

        private ScheduleInfo _selectedSchedule;
        /// <summary>
        /// Analysis of the current selection, or null when nothing is selected or reading failed.
        /// Export reuses it to build the payload, so it must always belong to _selectedSchedule;
        /// RefreshSelection and ClearSelection keep the two in step.
        /// </summary>
        private ScheduleLinkResult _linkAnalysis;
        private DataView _previewData;
        private string _statusMessage = ScheduleStrings.StatusStart;
        /// <summary>
        /// Kinds used in this class are "Idle", "Busy", "Warning", "Error" and "Success".
        /// </summary>
        private string _statusKind = "Idle";
        private bool _isBusy;
        private bool _progressIndeterminate;
        private double _progressValue;
        private string _scheduleDetail = "";
        private string _roundTripNote = "";
        private int _totalRowCount;
        /// <summary>
        /// Copied into the payload definition at export time, so changing it afterwards does not
        /// affect a file already written.
        /// </summary>
        private bool _writeBaseline = true;
        private string _excelPath = "";
        /// <summary>
        /// Read when an import starts: true maps to ConflictPolicy.Overwrite and false to
        /// ConflictPolicy.Skip.
        /// </summary>
        private bool _overwriteConflicts;
        private bool _rollbackOnError;

        public ScheduleExportViewModel(UIDocument uiDoc, Entitlement entitlement)
        {
            // Only uiDoc is validated; the entitlement is stored as given.
            _uiDoc = uiDoc ?? throw new ArgumentNullException(nameof(uiDoc));
            _doc = uiDoc.Document;
            _entitlement = entitlement;

            Schedules = new ObservableCollection<ScheduleInfo>();
            Issues = new ObservableCollection<ValidationIssue>();
            Changes = new ObservableCollection<ChangeRecord>();

            // Reload and Import are blocked only while busy. Export also needs CanRoundTrip, so it
            // stays disabled until a supported schedule has been analysed.
            ReloadCommand = new RelayCommand(_ => LoadSchedules(), _ => !IsBusy);
            // The async lambdas run without being awaited by the command, so ExportAsync and
            // ImportAsync catch their own exceptions and report them through the status instead of
            // letting them escape.
            ExportCommand = new RelayCommand(async _ => await ExportAsync(), _ => !IsBusy && CanRoundTrip);
            ImportCommand = new RelayCommand(async _ => await ImportAsync(), _ => !IsBusy);
            // Gets no can-execute predicate here; SelectInModel ignores parameters it cannot turn
            // into an element id.
            SelectElementCommand = new RelayCommand(SelectInModel);
        }

        /// <summary>
        /// Reads the model's schedules. Called once when the window opens.
        /// </summary>
        public void Initialize()
        {
            LoadSchedules();
        }

        public ObservableCollection<ScheduleInfo> Schedules { get; private set; }
        public ObservableCollection<ValidationIssue> Issues { get; private set; }
        public ObservableCollection<ChangeRecord> Changes { get; private set; }

        public RelayCommand ReloadCommand { get; private set; }
        public RelayCommand ExportCommand { get; private set; }
        public RelayCommand ImportCommand { get; private set; }
        public RelayCommand SelectElementCommand { get; private set; }

        public string DocumentTitle => _doc.Title;
        public bool HasSchedule => _selectedSchedule != null;

        /// <summary>
        /// Whether the chosen schedule can be exported and written back. Disabled
        /// when the schedule has no analysis yet, or when the analysis reports
        /// that it cannot be round tripped.
        /// </summary>
        public bool CanRoundTrip => _linkAnalysis != null && _linkAnalysis.Supported;

        /// <summary>
        /// The schedule the user has chosen. Changing it re-resolves its preview
        /// table and its round trip analysis from the live Revit schedule.
        /// </summary>
        public ScheduleInfo SelectedSchedule
        {
            get { return _selectedSchedule; }
            set
            {
                // Assigning the same schedule again returns here, so the preview is not
                // re-extracted. HasSchedule is derived from the field, so it has to be raised by
                // hand.
                if (!Set(ref _selectedSchedule, value, nameof(SelectedSchedule))) return;
                Raise(nameof(HasSchedule));
                RefreshSelection();
            }
        }

        /// <summary>
        /// Up to <see cref="PreviewRowLimit"/> rows of the schedule, already
        /// formatted for display. Built synchronously on the Revit UI thread;
        /// it is bounded by the preview limit no matter how large the schedule is.
        /// </summary>
        public DataView PreviewData
        {
            get { return _previewData; }
            private set { Set(ref _previewData, value); }
        }

        /// <summary>A one line description of the selected schedule's shape.</summary>
        public string ScheduleDetail
        {
            get { return _scheduleDetail; }
            private set { Set(ref _scheduleDetail, value); }
        }

        /// <summary>
        /// A short note above the Export button about what the export will and
        /// will not map: columns skipped, or a grouped schedule detail.
        /// </summary>
        public string RoundTripNote
        {
            get { return _roundTripNote; }
            private set { Set(ref _roundTripNote, value); }
        }

        /// <summary>How many rows the schedule has in total, as opposed to how many the preview shows.</summary>
        public int TotalRowCount
        {
            get { return _totalRowCount; }
            private set { Set(ref _totalRowCount, value); }
        }

        public string StatusMessage
        {
            get { return _statusMessage; }
            private set { Set(ref _statusMessage, value); }
        }

        public string StatusKind
        {
            get { return _statusKind; }
            private set { Set(ref _statusKind, value); }
        }

        public bool IsBusy
        {
            get { return _isBusy; }
            // Command availability depends on IsBusy, so every actual change asks WPF to re-query
            // CanExecute.
            private set { if (Set(ref _isBusy, value)) CommandRefresh(); }
        }

        public bool ProgressIndeterminate
        {
            get { return _progressIndeterminate; }
            private set { Set(ref _progressIndeterminate, value); }
        }

        public double ProgressValue
        {
            get { return _progressValue; }
            private set { Set(ref _progressValue, value); }
        }

        public string ExcelPath
        {
            get { return _excelPath; }
            private set { Set(ref _excelPath, value); }
        }

        public bool WriteBaseline
        {
            get { return _writeBaseline; }
            set { Set(ref _writeBaseline, value); }
        }

        public bool OverwriteConflicts
        {
            get { return _overwriteConflicts; }
            set { Set(ref _overwriteConflicts, value); }
        }

        public bool RollbackOnError
        {
            get { return _rollbackOnError; }
            set { Set(ref _rollbackOnError, value); }
        }

        private void LoadSchedules()
        {
            try
            {
                IsBusy = true;
                SetStatus(ScheduleStrings.StatusLoadingSchedules, "Busy");

                // -1 stands for "no previous selection" and is compared against the freshly loaded
                // Ids below.
                long previouslySelected = _selectedSchedule != null ? _selectedSchedule.Id : -1;

                Schedules.Clear();
                foreach (ScheduleInfo info in ScheduleService.GetSchedules(_doc))
                {
                    Schedules.Add(info);
                }

                if (Schedules.Count == 0)
                {
                    // Setting null runs RefreshSelection, which clears the selection only when the
                    // old value was non-null. The explicit ClearSelection covers the case where it
                    // was already null and the setter returned early.
                    SelectedSchedule = null;
                    ClearSelection();
                    SetStatus(ScheduleStrings.StatusNoSchedules,
                              "Warning");
                    return;
                }

                // Keep the previous choice across a reload if the schedule is
                // still there; otherwise leave nothing selected.
                ScheduleInfo match = null;
                foreach (ScheduleInfo info in Schedules)
                {
                    if (info.Id == previouslySelected) { match = info; break; }
                }

                // When the setter accepts the match, RefreshSelection sets the status, so no
                // status is set on this path.
                if (match != null) SelectedSchedule = match;
                else
                {
                    SetStatus(ScheduleStrings.StatusSchedulesFound(Schedules.Count), "Idle");
                    SelectedSchedule = null;
                    ClearSelection();
                }
            }
            catch (Exception ex)
            {
                // A failure partway through the loop leaves whatever schedules were already added
                // in the list.
                SetStatus(ScheduleStrings.StatusReadFailed(ex.Message), "Error");
            }
            finally
            {
                // The busy flag is not counted: the nested RefreshSelection call already clears
                // IsBusy in its own finally before this line runs.
                IsBusy = false;
            }
        }

        /// <summary>
        /// Resets everything derived from a selection but leaves the status untouched, so callers
        /// set their own message afterwards.
        /// </summary>
        private void ClearSelection()
        {
            PreviewData = null;
            ScheduleDetail = "";
            RoundTripNote = "";
            TotalRowCount = 0;
            _linkAnalysis = null;
            Issues.Clear();
            Changes.Clear();
            // _linkAnalysis is a plain field, so the derived CanRoundTrip is not notified unless
            // it is raised here.
            Raise(nameof(CanRoundTrip));
        }

        /// <summary>Resolves the selected schedule's preview and round trip support.</summary>
        private void RefreshSelection()
        {
            // The import report from an earlier schedule is cleared first, even when the new
            // selection is null.
            Issues.Clear();
            Changes.Clear();

            if (_selectedSchedule == null)
            {
                ClearSelection();
                return;
            }

            try
            {
                IsBusy = true;
                ProgressIndeterminate = true;

                // A null result means the Id no longer resolves to a schedule, for example after
                // it was deleted between loading the list and choosing it.
                ViewSchedule schedule = ScheduleService.Resolve(_doc, _selectedSchedule.Id);
                if (schedule == null)
                {
                    ClearSelection();
                    SetStatus(ScheduleStrings.StatusScheduleGone, "Warning");
                    return;
                }

                // The order matters: LoadPreview sets TotalRowCount, which the status below
                // depends on. If it throws, the analysis is skipped and the catch clears the whole
                // selection.
                LoadPreview(schedule);
                LoadRoundTripAnalysis(schedule);

                if (_linkAnalysis != null && !_linkAnalysis.Supported)
                {
                    RoundTripNote = _linkAnalysis.UnsupportedReason;
                }
                else if (_linkAnalysis != null)
                {
                    RoundTripNote = BuildRoundTripNote(_linkAnalysis);
                }

                if (TotalRowCount == 0)
                {
                    SetStatus(ScheduleStrings.StatusEmptySchedule, "Warning");
                }
                else
                {
                    // The first argument is the number of rows actually shown. For 80 rows it gets
                    // 80, 80 and false; for 1,200 rows it gets 500, 1,200 and true.
                    SetStatus(ScheduleStrings.StatusPreviewReady(Math.Min(TotalRowCount, PreviewRowLimit),
                                                                 TotalRowCount,
                                                                 TotalRowCount > PreviewRowLimit),
                              "Success");
                }
            }
            catch (Exception ex)
            {
                ClearSelection();
                SetStatus(ScheduleStrings.StatusReadFailed(ex.Message), "Error");
            }
            finally
            {
                ProgressIndeterminate = false;
                IsBusy = false;
            }
        }

        private void LoadPreview(ViewSchedule schedule)
        {
            var extractor = new ScheduleTableExtractor(_doc);
            ScheduleTable table = extractor.Extract(schedule, PreviewRowLimit, null, null);

            // Strings end up in one DataTable rather than a DataGrid bound to the
            // schedule's own table, so no live Revit object is held by the view.
            PreviewData = BuildPreviewTable(table).DefaultView;
            // This is the schedule's full row count from the extractor, not the number of preview
            // rows.
            TotalRowCount = table.TotalRowCount;
            ScheduleDetail = DescribeSchedule(_selectedSchedule, table);

        }

        private void LoadRoundTripAnalysis(ViewSchedule schedule)
        {
            _linkAnalysis = ScheduleLinkBuilder.Analyze(_doc, schedule);
            // CanRoundTrip is derived from this field, so the Export button only updates when it
            // is raised here.
            Raise(nameof(CanRoundTrip));
        }

        private static string BuildRoundTripNote(ScheduleLinkResult analysis)
        {
            var notes = new List<string>();
            if (analysis.SkippedColumns.Count > 0)
                notes.Add(ScheduleStrings.LinkSkippedColumns(analysis.SkippedColumns));
            if (analysis.IsGrouped)
                notes.Add(ScheduleStrings.LinkGroupedNote);
            // The notes are joined with two spaces; the result is an empty string when no columns
            // are skipped and the schedule is not grouped.
            return string.Join("  ", notes);
        }

        private static DataTable BuildPreviewTable(ScheduleTable table)
        {
            var dataTable = new DataTable();
            foreach (string column in table.Columns)
            {
                dataTable.Columns.Add(UniqueColumnName(dataTable, column));
            }

            foreach (string[] row in table.Rows)
            {
                DataRow dataRow = dataTable.NewRow();
                // Bounded by both the column count and the row length: with 4 columns, a 3 cell
                // row leaves the last cell DBNull, and cells beyond column 4 are dropped.
                for (int c = 0; c < dataTable.Columns.Count && c < row.Length; c++)
                {
                    dataRow[c] = row[c];
                }
                dataTable.Rows.Add(dataRow);
            }

            return dataTable;
        }

        /// <summary>
        /// DataTable refuses duplicate column names, which schedules can produce
        /// when several columns share the same heading or when a heading is blank.
        /// </summary>
        private static string UniqueColumnName(DataTable table, string proposed)
        {
            // Headings "Mark", "Mark", "", "" become "Mark", "Mark (2)", "Column", "Column (2)".
            // The counter starts at 2 so the first duplicate reads as the second occurrence.
            string candidate = string.IsNullOrWhiteSpace(proposed) ? "Column" : proposed;
            string name = candidate;
            int counter = 2;
            while (table.Columns.Contains(name))
            {
                name = candidate + " (" + counter++ + ")";
            }
            return name;
        }

        private static string DescribeSchedule(ScheduleInfo info, ScheduleTable table)
        {
            var parts = new List<string>();
            if (!string.IsNullOrEmpty(info.CategoryName)) parts.Add(info.CategoryName);
            // Produces, for example, "Doors  ·  5 columns  ·  1,234 rows  ·  grouped". The row
            // count uses the current culture's digit grouping, and the singular form is used only
            // for exactly 1.
            parts.Add(table.ColumnCount + (table.ColumnCount == 1 ? " column" : " columns"));
            parts.Add(table.TotalRowCount.ToString("N0", CultureInfo.CurrentCulture) +
                      (table.TotalRowCount == 1 ? " row" : " rows"));
            if (info.IsKeySchedule) parts.Add("key schedule");
            if (!info.IsItemized) parts.Add("grouped");
            return string.Join("  ·  ", parts.ToArray());
        }

        private async Task ExportAsync()
        {
            // Re-checks what the command predicate checks, since the selection can change between
            // CanExecute and execution.
            if (_selectedSchedule == null || _linkAnalysis == null || !_linkAnalysis.Supported) return;

            var dialog = new SaveFileDialog
            {
                Title = ScheduleStrings.SaveDialogTitle,
                Filter = Strings.ExcelFilter,
                FileName = SuggestFileName(),
                AddExtension = true
            };
            // ShowDialog returns a nullable bool, so cancelling and a null result both end the
            // export here.
            if (dialog.ShowDialog() != true) return;

            ExportPayload payload;
            try
            {
                IsBusy = true;
                SetStatus(ScheduleStrings.StatusReadingSchedule(_selectedSchedule.Name), "Busy");
                // Hands control back to the dispatcher once, so the busy status can be drawn
                // before the synchronous schedule read blocks this thread.
                await Task.Yield();

                // The schedule is resolved again because it may have been deleted after it was
                // selected.
                ViewSchedule schedule = ScheduleService.Resolve(_doc, _selectedSchedule.Id);
                if (schedule == null)
                {
                    SetStatus(ScheduleStrings.StatusScheduleGone, "Warning");
                    return;
                }

                // The Revit reads stay on this thread; only the file write further down moves to
                // Task.Run. The payload is built from the cached analysis taken at selection time.
                payload = ScheduleLinkBuilder.BuildPayload(
                    _doc, schedule, _linkAnalysis,
                    (current, total, message) => ReportProgress(current, total, message), null);
                payload.Definition.WriteBaseline = WriteBaseline;
            }
            catch (Exception ex)
            {
                SetStatus(ScheduleStrings.StatusReadFailed(ex.Message), "Error");
                return;
            }
            finally
            {
                // Also runs on the early return for a missing schedule, so IsBusy is cleared on
                // every path out of this block.
                ProgressValue = 0;
                IsBusy = false;
            }

            // An empty payload writes no file and leaves ExcelPath unchanged.
            if (payload.TotalRows == 0)
            {
                SetStatus(ScheduleStrings.StatusEmptySchedule, "Warning");
                return;
            }

            try
            {
                IsBusy = true;
                ProgressIndeterminate = true;
                SetStatus(ScheduleStrings.StatusWritingExcel, "Busy");

                var writer = new ExcelWorkbookWriter();
                string path = dialog.FileName;
                // The trial exports a limited number of parameter rows: the
                // payload is trimmed to what the entitlement allows, and the
                // user is told so afterwards.
                ExportAllowance allowance = ExportAllowance.For(_entitlement, payload.TotalRows,
                                                                "parameter rows", "dataset");
                ExportPayload toWrite = ExportTrimmer.Trim(payload, allowance);
                // The writer only receives the trimmed payload and path, with no Revit objects,
                // which is why it can run off the UI thread.
                await Task.Run(() => writer.Write(toWrite, path, null));

                // Remembered so the import dialog opens on the file that was just exported.
                ExcelPath = path;
                SetStatus(ScheduleStrings.StatusExported(allowance.Allowed, Path.GetFileName(path)), "Success");
                if (allowance.IsTruncated) TrialLimitNotice.Show(OwnerWindow, allowance.Message);
            }
            catch (IOException)
            {
                SetStatus(ScheduleStrings.StatusFileLocked, "Error");
            }
            catch (Exception ex)
            {
                SetStatus(ScheduleStrings.StatusExportFailed(ex.Message), "Error");
            }
            finally
            {
                ProgressIndeterminate = false;
                IsBusy = false;
            }
        }

        private string SuggestFileName()
        {
            // A model titled "Tower A" and a schedule named "Door/Window" give "Tower A -
            // Door-Window.xlsx", because '/' is an invalid file name character.
            string model = SanitiseFileName(_doc.Title);
            string schedule = SanitiseFileName(_selectedSchedule.Name);
            return model + " - " + schedule + ".xlsx";
        }

        private static string SanitiseFileName(string text)
        {
            // Blank input becomes "Schedule", even when the text is the model title.
            if (string.IsNullOrWhiteSpace(text)) return "Schedule";
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                text = text.Replace(c, '-');
            }
            return text.Trim();
        }

        private async Task ImportAsync()
        {
            var dialog = new OpenFileDialog
            {
                Title = Strings.OpenDialogTitle,
                Filter = Strings.ExcelFilter,
                FileName = ExcelPath
            };
            if (dialog.ShowDialog() != true) return;

            // Cleared before reading, so a failed read leaves an empty report rather than the
            // previous one.
            Issues.Clear();
            Changes.Clear();

            WorkbookData workbook;
            try
            {
                IsBusy = true;
                ProgressIndeterminate = true;
                SetStatus(Strings.StatusReadingExcel, "Busy");

                string path = dialog.FileName;
                var reader = new ExcelWorkbookReader();
                // The read touches only the file, not the Revit document, so it runs on a worker
                // thread.
                workbook = await Task.Run(() => reader.Read(path, null));
                ExcelPath = path;
            }
            catch (IOException)
            {
                SetStatus(ScheduleStrings.StatusFileLocked, "Error");
                // This block's finally resets only the progress flag, so both catch blocks clear
                // IsBusy themselves. On success IsBusy stays true into the next block, whose
                // finally clears it.
                IsBusy = false;
                ProgressIndeterminate = false;
                return;
            }
            catch (Exception ex)
            {
                SetStatus(ScheduleStrings.StatusReadFailed(ex.Message), "Error");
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

                var engine = new ImportEngine(_doc)
                {
                    RollbackOnError = RollbackOnError
                };
                // The policy and the rollback flag are fixed when the engine is created; toggling
                // them during the import has no effect on it.
                engine.WithPolicy(OverwriteConflicts ? ConflictPolicy.Overwrite : ConflictPolicy.Skip);

                // Runs before asking the user, so the grids already show the pending changes and
                // issues if the user then cancels.
                ImportResult preview = engine.Preview(workbook,
                    (current, total, message) => ReportProgress(current, total, message));
                ShowReport(preview);

                if (preview.Changes.Count == 0)
                {
                    // Nothing to apply: this counts as a warning only if the preview found errors.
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
                // Applies the same workbook together with the confirmed preview, and the final
                // report replaces the preview report in the grids.
                ImportResult result = engine.Apply(workbook, preview,
                    (current, total, message) => ReportProgress(current, total, message));
                ShowReport(result);

                if (result.RolledBack)
                {
                    SetStatus(Strings.StatusRolledBack(result.ErrorCount), "Error");
                    return;
                }

                // Errors take precedence over warnings when choosing the status kind; the summary
                // counts come from the result, not from the capped Changes list.
                string summary = Strings.StatusApplied(result.ParametersUpdated, result.ElementsMatched);
                if (result.ErrorCount > 0)
                {
                    SetStatus(Strings.StatusAppliedWithErrors(summary, result.ErrorCount), "Warning");
                }
                else if (result.WarningCount > 0)
                {
                    SetStatus(Strings.StatusAppliedWithWarnings(summary, result.WarningCount), "Warning");
                }
                else
                {
                    SetStatus(summary, "Success");
                }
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

        private bool ConfirmApply(ImportResult preview)
        {
            // With no common buttons, only the two command links are offered. Closing the dialog
            // any other way does not return CommandLink1, so it counts as a cancel.
            var dialog = new TaskDialog(Strings.ConfirmTitle)
            {
                MainInstruction = Strings.ConfirmInstruction(preview.Changes.Count),
                MainContent = Strings.ConfirmDetails(preview.ElementsMatched,
                                                     preview.RowsSkipped,
                                                     preview.ErrorCount,
                                                     preview.WarningCount),
                CommonButtons = TaskDialogCommonButtons.None
            };
            dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, Strings.ConfirmApply);
            dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, Strings.ConfirmCancel);
            return dialog.Show() == TaskDialogResult.CommandLink1;
        }

        private void ShowReport(ImportResult result)
        {
            Issues.Clear();
            // Highest Severity value first, then by sheet name and Excel row, so issues from the
            // same sheet stay together in row order.
            foreach (ValidationIssue issue in result.Issues
                .OrderByDescending(i => i.Severity).ThenBy(i => i.SheetName).ThenBy(i => i.ExcelRow))
            {
                Issues.Add(issue);
            }

            Changes.Clear();
            // A large import produces thousands of change rows; the grid only
            // needs to show a sample, and a hard cap keeps the window responsive.
            foreach (ChangeRecord change in result.Changes.Take(2000))
            {
                Changes.Add(change);
            }
        }

        private void SelectInModel(object parameter)
        {
            // The parameter may be a ChangeRecord or a ValidationIssue. An issue reference such as
            // "Id 345" yields 345; any other form, or a failed parse, leaves 0.
            long elementId = 0;

            ChangeRecord change = parameter as ChangeRecord;
            if (change != null) elementId = change.ElementId;

            ValidationIssue issue = parameter as ValidationIssue;
            if (issue != null && issue.ElementRef != null && issue.ElementRef.StartsWith("Id "))
            {
                long.TryParse(issue.ElementRef.Substring("Id ".Length), out elementId);
            }

            // Zero or negative ids mean nothing could be resolved, so nothing is selected.
            if (elementId <= 0) return;

            // The element may have been removed from the model since the report
            // was made; say so instead of trying to select it.
            Autodesk.Revit.DB.ElementId id = RevitCompat.MakeId(elementId);
            if (_doc.GetElement(id) == null)
            {
                SetStatus(Strings.StatusElementGone(elementId), "Warning");
                return;
            }

            // The element is selected first and then shown, so the view frames the element that is
            // now selected.
            _uiDoc.Selection.SetElementIds(new List<Autodesk.Revit.DB.ElementId> { id });
            _uiDoc.ShowElements(id);
        }

        private void ReportProgress(int current, int total, string message)
        {
            // 25 of 200 gives 12.5. A zero total gives 0 instead of the NaN or infinity that the
            // division would produce.
            ProgressValue = total > 0 ? 100.0 * current / total : 0;
            StatusMessage = message;
        }

        private void SetStatus(string message, string kind)
        {
            StatusMessage = message;
            StatusKind = kind;
        }

        /// <summary>
        /// Affects every command that listens to CommandManager.RequerySuggested, not just the
        /// commands of this view model.
        /// </summary>
        private static void CommandRefresh()
        {
            CommandManager.InvalidateRequerySuggested();
        }
    }
}
