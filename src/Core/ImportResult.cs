/*
 * Holds the counts, change records and validation issues of one import, and derives error and
 * warning totals by counting Issues per severity.
 */
using System.Collections.Generic;
using System.Linq;

namespace ParameterExchange.Core
{
    public sealed class ImportResult
    {
        public int RowsRead { get; set; }
        public int ElementsMatched { get; set; }
        public int ParametersUpdated { get; set; }
        public int RowsSkipped { get; set; }
        public bool RolledBack { get; set; }

        public List<ChangeRecord> Changes { get; set; }
        public List<ValidationIssue> Issues { get; set; }

        public ImportResult()
        {
            Changes = new List<ChangeRecord>();
            Issues = new List<ValidationIssue>();
        }

        /// <summary>
        /// Recounted on every read; Issues must stay non-null, as the constructor sets it, or these
        /// totals throw.
        /// </summary>
        public int ErrorCount { get { return Issues.Count(i => i.Severity == IssueSeverity.Error); } }
        public int WarningCount { get { return Issues.Count(i => i.Severity == IssueSeverity.Warning); } }
    }
}
