/*
 * Describes one line of an import report. ImportEngine builds issues through the Warning and Error
 * factories, which differ only in severity. The fields place each issue by sheet, workbook row,
 * element reference and parameter name.
 */
namespace ParameterExchange.Core
{
    /// <summary>Ordered by weight: reports sort errors first.</summary>
    public enum IssueSeverity
    {
        /// <summary>
        /// Info is the first member, so a ValidationIssue built without a severity counts as Info.
        /// </summary>
        Info,
        Warning,
        Error,
    }

    /// <summary>One line of an import report.</summary>
    public sealed class ValidationIssue
    {
        public IssueSeverity Severity { get; set; }
        public string SheetName { get; set; }
        /// <summary>
        /// A row of 0 with an empty sheet name marks an issue about the whole document, such as
        /// Preview's wrong-document warning.
        /// </summary>
        public int ExcelRow { get; set; }
        /// <summary>"Id 123" when the issue is about one element, so the report can select it.</summary>
        public string ElementRef { get; set; }
        public string ParameterName { get; set; }
        public string Message { get; set; }

        /// <summary>
        /// Warnings mark cells that were skipped or conflicts that were noted; Apply uses Error for
        /// writes that failed.
        /// </summary>
        public static ValidationIssue Warning(string sheet, int row, string elementRef, string parameterName, string message) =>
            Create(IssueSeverity.Warning, sheet, row, elementRef, parameterName, message);

        public static ValidationIssue Error(string sheet, int row, string elementRef, string parameterName, string message) =>
            Create(IssueSeverity.Error, sheet, row, elementRef, parameterName, message);

        /// <summary>
        /// Every field is set from its argument as given; null arguments stay null.
        /// </summary>
        private static ValidationIssue Create(IssueSeverity severity, string sheet, int row, string elementRef,
                                              string parameterName, string message)
        {
            return new ValidationIssue
            {
                Severity = severity,
                SheetName = sheet,
                ExcelRow = row,
                ElementRef = elementRef,
                ParameterName = parameterName,
                Message = message,
            };
        }
    }
}
