/*
 * Compares an edited workbook with the model, then writes the result. Preview finds each row's
 * element by UniqueId and resolves the sheet's keys once per category. For each cell, CompareCell
 * yields a ChangeRecord, a warning or nothing. Apply takes that preview result and writes its
 * changes, finding each element again by UniqueId. The policy from WithPolicy must be set before
 * Preview, and RollbackOnError before Apply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace ParameterExchange.Core
{
    /// <summary>
    /// Compares an edited workbook with the model (<see cref="Preview"/>, which writes nothing) and
    /// writes the changes the user confirmed (<see cref="Apply"/>, in one transaction).
    /// </summary>
    public sealed class ImportEngine
    {
        private readonly Document _doc;
        /// <summary>
        /// The default value is Skip, so an engine without WithPolicy skips conflicts.
        /// </summary>
        private ConflictPolicy _policy;

        public ImportEngine(Document doc)
        {
            _doc = doc ?? throw new ArgumentNullException(nameof(doc));
        }

        /// <summary>When set, one failed write rolls back every write of the import.</summary>
        public bool RollbackOnError { get; set; }

        /// <summary>
        /// It returns the same engine, so the call can follow the constructor directly.
        /// </summary>
        public ImportEngine WithPolicy(ConflictPolicy policy)
        {
            _policy = policy;
            return this;
        }

        public ImportResult Preview(WorkbookData workbook, Action<int, int, string> progress)
        {
            var result = new ImportResult();
            // Problems found while reading the workbook come first in the report.
            result.Issues.AddRange(workbook.ReadIssues);
            // A workbook without a title skips this check, and a different title only warns; the
            // comparison still runs.
            if (!string.IsNullOrEmpty(workbook.DocumentTitle) && workbook.DocumentTitle != _doc.Title)
                result.Issues.Add(ValidationIssue.Warning("", 0, "", "",
                    Strings.IssueWrongDocument(workbook.DocumentTitle, _doc.Title)));

            for (int s = 0; s < workbook.Sheets.Count; s++)
            {
                progress?.Invoke(s, workbook.Sheets.Count, Strings.StatusComparing);
                WorkbookSheet sheet = workbook.Sheets[s];
                // Keys resolve per category, so a Doors row never writes into a Walls parameter.
                var resolvedByCategory = new Dictionary<long, Dictionary<string, ParameterDescriptor>>();

                foreach (WorkbookRow row in sheet.Rows)
                {
                    result.RowsRead++;
                    // Rows match by UniqueId. The row's ElementId only labels the warning when the
                    // element is gone.
                    Element element = _doc.GetElement(row.UniqueId);
                    if (element == null)
                    {
                        result.Issues.Add(ValidationIssue.Warning(sheet.SheetName, row.ExcelRow, "Id " + row.ElementId, "",
                            Strings.IssueElementDeleted));
                        result.RowsSkipped++;
                        continue;
                    }
                    result.ElementsMatched++;

                    long categoryId = RevitCompat.IdValue(element.Category?.Id);
                    // Elements of one category share one resolution, made on the first row that
                    // needs it.
                    if (!resolvedByCategory.TryGetValue(categoryId, out var resolved))
                    {
                        resolved = ParameterDiscoveryService.ResolveForImport(_doc, categoryId, sheet.ParameterKeys, false);
                        resolvedByCategory[categoryId] = resolved;
                    }

                    foreach (string key in sheet.ParameterKeys)
                        CompareCell(result, sheet, row, element, key, resolved, row.Values.TryGetValue(key, out var cell) ? cell : null);
                }
            }
            progress?.Invoke(workbook.Sheets.Count, workbook.Sheets.Count, Strings.StatusComparing);
            return result;
        }

        private void CompareCell(ImportResult result, WorkbookSheet sheet, WorkbookRow row, Element element, string key,
                                 Dictionary<string, ParameterDescriptor> resolved, object cell)
        {
            string elementRef = "Id " + RevitCompat.IdValue(element.Id);
            // A key that does not resolve for this category leaves descriptor and parameter null,
            // and the cell falls back to the raw key as its name.
            resolved.TryGetValue(key, out ParameterDescriptor descriptor);
            Parameter parameter = descriptor == null
                ? null
                : ParameterAccessor.Find(ParameterAccessor.Host(_doc, element, descriptor.Scope), descriptor.Key);
            string name = descriptor != null ? descriptor.Name : key;
            object current = ParameterAccessor.ReadForExcel(parameter);
            object baseline = null;
            // hasBaseline is true only when the row carries a baseline that holds this key.
            bool hasBaseline = row.Baseline != null && row.Baseline.TryGetValue(key, out baseline);
            // With a baseline, a cell equal to it was not edited; without one, a cell equal to the
            // model has nothing to change. So a blank cell in another category's column is no issue.
            if (ParameterAccessor.AreEquivalent(cell, hasBaseline ? baseline : current)) return;

            // This is reached only for an edited cell, so a missing parameter is worth a warning.
            if (parameter == null)
            {
                result.Issues.Add(ValidationIssue.Warning(sheet.SheetName, row.ExcelRow, elementRef, name, Strings.IssueParameterMissing));
                return;
            }

            if (parameter.IsReadOnly)
            {
                result.Issues.Add(ValidationIssue.Warning(sheet.SheetName, row.ExcelRow, elementRef, name,
                    Strings.IssueReadOnly(ParameterAccessor.ToText(cell))));
                return;
            }

            // For example, with baseline "W1", model "W9" and cell "W2", someone changed the model
            // after export. Skip warns and drops the edit, while Overwrite warns and still writes
            // "W2".
            if (hasBaseline && !ParameterAccessor.AreEquivalent(current, baseline))
            {
                string conflict = Strings.IssueConflict(ParameterAccessor.ToText(baseline), ParameterAccessor.ToText(current));
                bool overwrite = _policy == ConflictPolicy.Overwrite;
                result.Issues.Add(ValidationIssue.Warning(sheet.SheetName, row.ExcelRow, elementRef, name,
                    conflict + (overwrite ? Strings.IssueConflictOverwritten : Strings.IssueConflictSkipped)));
                if (!overwrite) return;
            }

            // descriptor is not null here, because a non-null parameter needs a resolved
            // descriptor.
            result.Changes.Add(new ChangeRecord
            {
                SheetName = sheet.SheetName,
                ExcelRow = row.ExcelRow,
                UniqueId = element.UniqueId,
                ElementId = RevitCompat.IdValue(element.Id),
                Key = descriptor.Key,
                ParameterName = name,
                OldValue = ParameterAccessor.ToText(current),
                NewValue = ParameterAccessor.ToText(cell),
                CellValue = cell,
            });
        }

        /// <summary>
        /// Writes the preview's changes in one transaction. The result carries the preview's issues
        /// and the writes' errors; with <see cref="RollbackOnError"/> a failed write undoes them all.
        /// </summary>
        public ImportResult Apply(WorkbookData workbook, ImportResult preview, Action<int, int, string> progress)
        {
            // Row counts come from the preview, while ElementsMatched is counted again below from
            // actual writes.
            var result = new ImportResult { RowsRead = preview.RowsRead, RowsSkipped = preview.RowsSkipped };
            result.Issues.AddRange(preview.Issues);
            // Names of referenced elements may have changed since the last import.
            ElementIdResolver.Invalidate();

            var writtenElements = new HashSet<long>();
            int failedWrites = 0;
            using (var transaction = new Transaction(_doc, Strings.TransactionName))
            {
                transaction.Start();
                for (int i = 0; i < preview.Changes.Count; i++)
                {
                    progress?.Invoke(i, preview.Changes.Count, Strings.StatusUpdating);
                    ChangeRecord change = preview.Changes[i];
                    string elementRef = "Id " + change.ElementId;
                    // The element may have been deleted since Preview, so it is looked up again
                    // and counted as a failed write if it is gone.
                    Element element = _doc.GetElement(change.UniqueId);
                    if (element == null)
                    {
                        failedWrites++;
                        result.Issues.Add(ValidationIssue.Error(change.SheetName, change.ExcelRow, elementRef, change.ParameterName,
                            Strings.IssueElementGoneAtWrite));
                        continue;
                    }

                    Parameter parameter = ParameterAccessor.Find(ParameterAccessor.Host(_doc, element, change.Key.Scope), change.Key);
                    // TryWrite reports its reason in error instead of throwing, so one bad cell
                    // does not stop the loop.
                    if (!ParameterAccessor.TryWrite(_doc, parameter, change.CellValue, out string error))
                    {
                        failedWrites++;
                        result.Issues.Add(ValidationIssue.Error(change.SheetName, change.ExcelRow, elementRef, change.ParameterName, error));
                        continue;
                    }
                    result.ParametersUpdated++;
                    writtenElements.Add(change.ElementId);
                    result.Changes.Add(change);
                }
                // ElementsMatched now counts distinct elements with at least one successful write.
                result.ElementsMatched = writtenElements.Count;

                // Without RollbackOnError, the successful writes commit even if others failed.
                // With it, the counts and Changes still describe the writes, and RolledBack marks
                // that none of them remain.
                if (RollbackOnError && failedWrites > 0)
                {
                    transaction.RollBack();
                    result.RolledBack = true;
                }
                else
                {
                    transaction.Commit();
                }
            }
            // The final call reports the full count, so a progress display reaches its end.
            progress?.Invoke(preview.Changes.Count, preview.Changes.Count, Strings.StatusUpdating);
            return result;
        }
    }
}
