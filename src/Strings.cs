/*
 * Central catalog of text for the parameter exchange: ribbon labels, window captions, status
 * lines, import issues, write failures, and labels for scope, storage type and severity. Constants
 * are used as they stand; methods take counts, names or values and format them through F with the
 * current culture. A few entries begin with a space so they can be joined onto another message.
 * The class holds no state.
 */
using System;
using System.Globalization;

namespace ParameterExchange
{
    /// <summary>
    /// Every string the user can see, in one place.
    ///
    /// Everything is in English.
    ///
    /// No label, button text, status line or report entry is spelled out
    /// inline in the view: it is kept here so the whole interface can be
    /// changed, translated or shortened from a single place.
    /// </summary>
    internal static class Strings
    {
        public const string ProductTitle = "Parameter Exchange";
        public const string RibbonTab = "Syvonor";
        public const string RibbonPanel = "Syvonor Tools";
        /// <summary>
        /// The embedded newline splits the ribbon button label over two lines.
        /// </summary>
        public const string RibbonButton = "Parameter\nExchange";
        public const string RibbonToolTip =
            "Export parameters to Excel, edit them, and import them back.";
        /// <summary>
        /// Built from literals joined with +, so it is still a single compile-time constant.
        /// </summary>
        public const string RibbonLongDescription =
            "Pick categories and parameters, export an Excel file, edit it, " +
            "then apply the changes back to the model. The preview shows what " +
            "will change before anything is written.";

        public const string NoDocumentOpen = "No document is open.";

        public const string ProjectEnvironmentTitle = "Parameter Exchange";
        public const string ProjectEnvironmentRequired =
            "This tool runs in the project environment. Open an .rvt file and try again.";

        public const string StatusStart = "Pick one or more categories to begin.";
        public const string StatusReadingCategories = "Reading model categories…";
        public const string StatusNoCategorySelected = "No category selected.";
        public const string StatusFindingParameters = "Finding available parameters…";
        public const string StatusReadingModel = "Reading the model…";
        public const string StatusBuildingPreview = "Building preview…";
        public const string StatusWritingExcel = "Writing the Excel file…";
        public const string StatusReadingExcel = "Reading the Excel file…";
        public const string StatusComparing = "Comparing with the model…";
        public const string StatusUpdating = "Updating parameters…";
        public const string StatusSavingFile = "Saving file…";
        public const string StatusWritingBaseline = "Writing conflict reference data…";
        public const string StatusSelectSomething =
            "Select at least one category and one parameter.";
        public const string StatusNoElementsMatch =
            "No elements match the selection, so no file was created.";
        public const string StatusFileLocked =
            "The file is open in Excel. Close it and try again.";
        public const string StatusNoChanges = "Nothing to apply: the file matches the model.";
        public const string StatusImportCancelled = "Import cancelled. Nothing was written to the model.";
        public const string StatusNoPresets = "No saved presets yet. Save one first with \"Save preset\".";
        public const string PresetUnnamed = "A preset needs a name.";

        public const string WindowTitle = "Parameter Exchange";
        public const string HeaderEyebrow = "PARAMETER EXCHANGE";
        public const string CategoriesEyebrow = "1 · CATEGORIES";
        public const string ParametersEyebrow = "2 · PARAMETERS";
        public const string PreviewEyebrow = "3 · PREVIEW";
        public const string FilterEyebrow = "ROW FILTER";
        public const string ActiveViewOnlyLabel = "Active view only";
        public const string ReloadCategoriesButton = "Reload";
        public const string ParameterSearchToolTip = "Type part of a parameter name to narrow the list.";
        public const string ShowInstanceLabel = "Instance";
        public const string ShowTypeLabel = "Type";
        public const string HideReadOnlyLabel = "Hide read-only";
        public const string SelectAllButton = "Select all";
        public const string ClearButton = "Clear";
        public const string FilterParameterToolTip = "Export only the elements whose value of this parameter contains the text.";
        public const string FilterContainsToolTip = "Text the parameter value must contain; leave empty to keep every element.";
        public const string SavePresetButton = "Save preset";
        public const string LoadPresetButton = "Load preset";
        public const string RefreshPreviewButton = "Refresh preview";
        public const string PresetNameTitle = "Save preset";
        public const string PresetNamePrompt = "PRESET NAME";
        public const string PresetPickerTitle = "Load preset";
        public const string PresetPickerPrompt = "SAVED PRESETS";
        public const string OkButton = "OK";
        public const string CancelButton = "Cancel";

        public const string ConfirmTitle = "Apply changes?";
        public const string ConfirmApply = "Apply to the model";
        public const string ConfirmCancel = "Cancel and review the report";

        public const string ColumnUniqueId = "UniqueId";
        public const string ColumnElementId = "ElementId";
        public const string ColumnTypeName = "Family : Type";
        public const string ReadOnlyColumnComment =
            "Read-only parameter. Edits in this column will be ignored on import.";
        /// <summary>
        /// Begins with a space so it can follow a name directly, e.g. "Width" plus this suffix
        /// reads "Width (Type)".
        /// </summary>
        public const string TypeSuffix = " (Type)";

        /// <summary>
        /// Together with IssueNoKeyRow, this describes two levels of file structure: a metadata
        /// sheet that may be absent, and a key row on hidden row 2 that the reader falls back on.
        /// </summary>
        public const string IssueNoInfoSheet =
            "Metadata sheet is missing, so this file may not come from Parameter Exchange. " +
            "Reading it anyway using the key row.";
        /// <summary>
        /// Without the key row the whole sheet is dropped, unlike the per-row and per-column issues
        /// further down.
        /// </summary>
        public const string IssueNoKeyRow =
            "Sheet skipped: the technical header on hidden row 2 is missing. It may have been deleted.";
        public const string IssueNoUniqueId =
            "Row has no UniqueId, so it is not linked to any element and will be skipped. " +
            "This tool updates existing elements and cannot create new ones.";
        public const string IssueDuplicateUniqueId =
            "Duplicate UniqueId: this row was copied. Remove the duplicate before importing.";
        public const string IssueElementDeleted =
            "Element not found in the model. It was deleted after the export.";
        public const string IssueElementGoneAtWrite =
            "Element was no longer available when the value was written.";
        public const string IssueParameterMissing =
            "Parameter is not present on this element, so the column was skipped for this row.";
        /// <summary>
        /// Both conflict suffixes start with a space so they can be concatenated after
        /// IssueConflict's sentence without adding spacing.
        /// </summary>
        public const string IssueConflictSkipped =
            " The Excel value was not applied.";
        public const string IssueConflictOverwritten = " Overwritten as requested.";

        /// <summary>
        /// The Write messages give the reason a single value could not be set, with one rejection
        /// message per storage kind: text, Yes/No, whole number, number and reference.
        /// </summary>
        public const string WriteParameterMissing = "Parameter is not present on the element.";
        public const string WriteReadOnly = "Parameter is read-only.";
        public const string WriteUnsupportedType = "Unsupported data type.";
        public const string WriteRejectedText = "Revit rejected the text value.";
        public const string WriteRejectedYesNo = "Revit rejected the Yes/No value.";
        public const string WriteRejectedInteger = "Revit rejected the whole number.";
        public const string WriteRejectedNumber = "Revit rejected the numeric value.";
        public const string WriteRejectedReference = "Revit rejected the reference.";
        public const string WriteCannotClearReference = "Could not clear the reference.";

        public const string Yes = "Yes";
        public const string No = "No";
        public const string ScopeInstance = "Instance";
        public const string ScopeType = "Type";
        public const string StorageNumber = "Number";
        public const string StorageInteger = "Whole number";
        public const string StorageText = "Text";
        public const string StorageYesNo = "Yes/No";
        public const string StorageReference = "Reference";
        /// <summary>
        /// An unknown storage kind is shown as a dash rather than a word.
        /// </summary>
        public const string StorageUnknown = "—";
        public const string WritableLabel = "Editable";
        public const string ReadOnlyLabel = "Read-only";

        public const string SeverityError = "Error";
        public const string SeverityWarning = "Warning";
        public const string SeverityInfo = "Info";

        public const string SaveDialogTitle = "Export parameters to Excel";
        public const string OpenDialogTitle = "Import parameters from Excel";
        /// <summary>
        /// Uses the file-dialog filter convention of a description and a pattern separated by a
        /// pipe, which limits the dialog to .xlsx files.
        /// </summary>
        public const string ExcelFilter = "Excel workbook (*.xlsx)|*.xlsx";
        public const string TransactionName = "Import parameters from Excel";

        public static string RibbonSetupFailed(string detail) => F("Could not build the ribbon: {0}", detail);

        /// <summary>
        /// N0 formats with group separators and no decimals, so 1500 reads "1,500" under an English
        /// culture.
        /// </summary>
        public static string PreviewRows(int count) => F("{0:N0} rows", count);

        /// <summary>
        /// There is no singular branch here: the plural wording is used for every count, including
        /// 1.
        /// </summary>
        public static string StatusCategoriesFound(int count) =>
            F("{0} categories contain elements. Select one to see its parameters.", count);

        public static string StatusParametersFound(int count) =>
            F("{0} parameters available for the selected categories.", count);

        public static string StatusReadingCategory(string category) =>
            F("Reading {0}…", category);

        public static string StatusCategoryDone(string category) =>
            F("Finished reading {0}.", category);

        public static string StatusWritingSheet(string sheet) => F("Writing sheet {0}…", sheet);
        public static string StatusReadingSheet(string sheet) => F("Reading sheet {0}…", sheet);

        /// <summary>
        /// The 500-row preview limit is part of the text itself; rows is the full count, e.g. 1234
        /// with truncated true gives "1,234 elements ready to export (preview limited to the first
        /// 500 rows).".
        /// </summary>
        public static string StatusReadyToExport(long rows, bool truncated)
        {
            return truncated
                ? F("{0:N0} elements ready to export (preview limited to the first 500 rows).", rows)
                : F("{0:N0} elements ready to export.", rows);
        }

        /// <summary>
        /// Takes a long count, so totals beyond int range still format with N0.
        /// </summary>
        public static string StatusExported(long rows, string fileName) =>
            F("Exported {0:N0} elements to {1}.", rows, fileName);

        public static string StatusExportFailed(string reason) => F("Export failed: {0}", reason);
        public static string StatusImportFailed(string reason) => F("Import failed: {0}", reason);
        public static string StatusReadFailed(string reason) => F("Could not read the file: {0}", reason);
        public static string StatusModelReadFailed(string reason) => F("Could not read the model: {0}", reason);
        /// <summary>
        /// The error count is printed plainly without N0, so there is no group separator.
        /// </summary>
        public static string StatusRolledBack(int errors) =>
            F("Import rolled back after {0} errors. The model was not changed.", errors);

        public static string StatusApplied(long parameters, long elements) =>
            F("Updated {0:N0} parameters on {1:N0} elements.", parameters, elements);

        /// <summary>
        /// summary comes first and the count is appended after a space, e.g. "Updated 3 parameters
        /// on 2 elements. 1 errors listed in the report.".
        /// </summary>
        public static string StatusAppliedWithErrors(string summary, int errors) =>
            F("{0} {1} errors listed in the report.", summary, errors);

        public static string StatusAppliedWithWarnings(string summary, int warnings) =>
            F("{0} {1} warnings listed in the report.", summary, warnings);

        /// <summary>
        /// The id is formatted without N0, so 123456 prints as "123456" with no separator.
        /// </summary>
        public static string StatusElementGone(long id) => F("Element {0} no longer exists in the model.", id);

        public static string StatusPresetSaved(string name) => F("Preset \"{0}\" saved.", name);
        public static string StatusPresetFailed(string reason) => F("Could not save the preset: {0}", reason);
        public static string StatusPresetLoaded(string name) => F("Preset \"{0}\" applied.", name);
        /// <summary>
        /// The two missing counts are reported separately, e.g. 1 and 4 give "…but 1 categories and
        /// 4 parameters from it were not found in this model.".
        /// </summary>
        public static string StatusPresetLoadedPartial(string name, int missingCategories, int missingParameters) =>
            F("Preset \"{0}\" applied, but {1} categories and {2} parameters from it were " +
              "not found in this model.", name, missingCategories, missingParameters);

        public static string ConfirmInstruction(int changes) => F("{0:N0} values will be updated", changes);

        /// <summary>
        /// The \n sequences break the text into four count lines and a blank line before the undo
        /// note; matched and skipped use N0, while errors and warnings are printed plainly.
        /// </summary>
        public static string ConfirmDetails(long matched, long skipped, int errors, int warnings)
        {
            return F("Matching elements: {0:N0}\nRows with no match: {1:N0}\nErrors found: {2}\nWarnings: {3}\n\n" +
                     "All changes are grouped into a single operation you can undo with Ctrl+Z.",
                     matched, skipped, errors, warnings);
        }

        public static string IssueBadParameterKey(int column) =>
            F("Column {0} skipped: the parameter identifier is not recognised.", column);

        /// <summary>
        /// The value is wrapped in quotes, so an empty value shows as "" rather than disappearing
        /// from the sentence.
        /// </summary>
        public static string IssueReadOnly(string value) =>
            F("Read-only parameter. The value \"{0}\" cannot be written.", value);

        /// <summary>
        /// Both values are quoted, so a cleared value still shows, e.g. was "12", now "".
        /// </summary>
        public static string IssueConflict(string baseline, string current) =>
            F("Changed in Revit after the export (was \"{0}\", now \"{1}\").", baseline, current);

        /// <summary>
        /// Both titles are quoted in full; the message warns without stating that the import stops.
        /// </summary>
        public static string IssueWrongDocument(string exportedFrom, string current) =>
            F("This file was exported from \"{0}\" and the open document is \"{1}\". " +
              "Check you are in the right model before applying.", exportedFrom, current);

        public static string WriteRejectedByRevit(string detail) => F("Revit rejected the value: {0}", detail);
        public static string WriteExpectedYesNo(string found) => F("Expected Yes or No, found \"{0}\".", found);
        public static string WriteExpectedInteger(string found) => F("Expected a whole number, found \"{0}\".", found);
        public static string WriteUnreadableNumber(string found) => F("Could not read \"{0}\" as a number.", found);

        /// <summary>
        /// The name is shown exactly as it was found, inside quotes, so stray spaces in it remain
        /// visible.
        /// </summary>
        public static string WriteUnknownElementName(string name) =>
            F("No element named \"{0}\" exists in the model.", name);

        public static string WriteInvalidReference(string name) =>
            F("\"{0}\" is not a valid reference for this parameter.", name);

        /// <summary>
        /// Same helper as in ScheduleStrings: current-culture formatting for every parameterised
        /// message.
        /// </summary>
        private static string F(string format, params object[] args) =>
            string.Format(CultureInfo.CurrentCulture, format, args);
    }
}
