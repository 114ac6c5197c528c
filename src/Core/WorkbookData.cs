using System;
using System.Collections.Generic;

namespace ParameterExchange.Core
{
    /// <summary>An edited workbook as ExcelWorkbookReader reads it.</summary>
    public sealed class WorkbookData
    {
        public string DocumentTitle { get; set; }
        public string PluginVersion { get; set; }
        public DateTime ExportedUtc { get; set; }
        public List<WorkbookSheet> Sheets { get; } = new List<WorkbookSheet>();
        public List<ValidationIssue> ReadIssues { get; } = new List<ValidationIssue>();
    }

    public sealed class WorkbookSheet
    {
        public string SheetName { get; set; }
        public long CategoryId { get; set; }
        /// <summary>Serialized keys of the sheet's parameter columns, left to right.</summary>
        public List<string> ParameterKeys { get; } = new List<string>();
        public List<WorkbookRow> Rows { get; } = new List<WorkbookRow>();
    }

    public sealed class WorkbookRow
    {
        public int ExcelRow { get; set; }
        public string UniqueId { get; set; }
        public long ElementId { get; set; }
        /// <summary>Cell values keyed by serialized parameter key.</summary>
        public Dictionary<string, object> Values { get; } = new Dictionary<string, object>(StringComparer.Ordinal);
        /// <summary>The values as exported, keyed the same way; null when the file has no baseline.</summary>
        public Dictionary<string, object> Baseline { get; set; }
    }
}
