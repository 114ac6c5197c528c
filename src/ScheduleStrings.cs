/*
 * Holds the user-visible text for the schedule export window as constants and small formatting
 * helpers. Fixed labels, status lines and link notes are plain constants. Messages that carry a
 * count, name or reason go through F, which formats with the current culture so number separators
 * follow the user's locale. The class keeps no state, so any member can be used at any time
 * without setup.
 */
using System.Collections.Generic;
using System.Globalization;

namespace ParameterExchange
{
    /// <summary>
    /// Everything the schedule extension says.
    ///
    /// Kept apart from <see cref="Strings"/>, which belongs to the parameter
    /// exchange. Same rule applies here as there: nothing
    /// is spelled inline in a control or in the report.
    /// </summary>
    internal static class ScheduleStrings
    {
        public const string WindowTitle = "Schedule export — Parameter Exchange";
        public const string HeaderEyebrow = "SCHEDULE EXPORT";
        public const string OpenButton = "Schedule export…";
        public const string OpenButtonToolTip =
            "Read an existing Revit schedule and export it to Excel exactly as it appears in the model.";

        /// <summary>
        /// The digits in these eyebrows order the window's panels: the schedule picker comes first
        /// and the preview second.
        /// </summary>
        public const string PickerEyebrow = "1 · SCHEDULE";
        public const string PreviewEyebrow = "2 · PREVIEW";

        public const string ReloadButton = "Reload list";
        public const string ExportButton = "Export to Excel";
        public const string CloseButton = "Close";
        public const string PickerToolTip =
            "Every schedule in the current model, view templates excluded.";

        public const string StatusStart = "Pick a schedule to see its contents.";
        public const string StatusLoadingSchedules = "Looking for schedules…";
        /// <summary>
        /// The text points the user at the reload action, which is what ReloadButton names.
        /// </summary>
        public const string StatusNoSchedules =
            "This model has no schedules yet. Create one in Revit, then reload the list.";
        public const string StatusScheduleGone =
            "That schedule is no longer in the model. Reload the list to refresh it.";
        public const string StatusEmptySchedule =
            "The schedule has no rows: its filters exclude everything in the model.";
        public const string StatusWritingExcel = "Writing the Excel file…";
        public const string StatusFileLocked = "The file is open in Excel. Close it and try again.";

        public const string ImportButton = "Import from Excel";
        public const string LinkNoDefinition = "This schedule couldn't be read.";
        /// <summary>
        /// Each Link message is built from literals joined with +, which the compiler folds into
        /// one constant string.
        /// </summary>
        public const string LinkKeyScheduleUnsupported =
            "Key schedules aren't supported for export/import yet — " +
            "the preview above still works.";
        public const string LinkMultiCategoryUnsupported =
            "Multi-category schedules aren't supported for export/import yet — " +
            "the preview above still works.";
        public const string LinkNoElements =
            "This schedule currently matches no elements in the model, " +
            "so there's nothing to export or import.";
        public const string LinkNoRealParameters =
            "None of this schedule's columns come from a real parameter " +
            "(they're calculated, counts, or combined), so there's " +
            "nothing to export or import.";
        /// <summary>
        /// Unlike the other Link messages, this one does not say export or import is unavailable;
        /// it describes how a grouped schedule is laid out in the file, one row per element.
        /// </summary>
        public const string LinkGroupedNote =
            "This schedule is grouped in Revit. The file lists one row per " +
            "model element instead of per group, so values can be " +
            "edited individually.";

        public const string SaveDialogTitle = "Export schedule to Excel";
        public const string InfoSheetName = "_ScheduleInfo";

        /// <summary>
        /// Only a count of exactly one takes the singular wording; zero and every other count use
        /// the plural, so 0 gives "0 schedules in this model.".
        /// </summary>
        public static string StatusSchedulesFound(int count) =>
            count == 1
                ? "1 schedule in this model."
                : F("{0} schedules in this model.", count);

        public static string StatusReadingSchedule(string name) => F("Reading \"{0}\"…", name);

        /// <summary>
        /// The line that tells the user what was just read. Matches the shape
        /// of <see cref="Strings.StatusReadyToExport"/> so both read alike.
        /// </summary>
        public static string StatusScheduleRead(string name, int rows) =>
            F("Read {0:N0} rows from \"{1}\".", rows, name);

        /// <summary>
        /// When truncated is true, both counts appear, e.g. shown 500 and total 2300 give "Showing
        /// the first 500 of 2,300 rows."; when false, shown is ignored and only total is reported.
        /// </summary>
        public static string StatusPreviewReady(int shown, int total, bool truncated)
        {
            return truncated
                ? F("Showing the first {0:N0} of {1:N0} rows. " +
                    "The export includes them all.", shown, total)
                : F("{0:N0} rows ready to export.", total);
        }

        public static string StatusExported(int rows, string fileName) =>
            F("Exported {0:N0} rows to {1}.", rows, fileName);
        public static string StatusReadFailed(string reason) =>
            F("Could not read the schedule: {0}", reason);
        public static string StatusExportFailed(string reason) =>
            F("Export failed: {0}", reason);

        /// <summary>
        /// Names are joined with a comma and a space in the order the sequence yields them; an
        /// empty sequence produces a message that names no columns.
        /// </summary>
        public static string LinkSkippedColumns(IEnumerable<string> columns)
        {
            var names = string.Join(", ", columns);
            return F("Not included in the file: {0} — Revit doesn't expose " +
                     "a parameter for these.", names);
        }

        /// <summary>
        /// Shared by every parameterised message here; passing CurrentCulture makes formats such as
        /// N0 follow the user's regional settings rather than a fixed locale.
        /// </summary>
        private static string F(string format, params object[] args) =>
            string.Format(CultureInfo.CurrentCulture, format, args);
    }
}
