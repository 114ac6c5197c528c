/*
 * Plain data an export carries. ExportPayload holds the document's metadata and a list of sheets.
 * Each SheetData holds one category's columns and rows, and each ElementRow holds one element's
 * identity and its cells.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ParameterExchange.Core
{
    /// <summary>Everything an export writes: one sheet per category.</summary>
    public sealed class ExportPayload
    {
        public LinkDefinition Definition { get; set; }
        public string DocumentTitle { get; set; }
        public string DocumentPath { get; set; }
        public DateTime ExportedUtc { get; set; }
        public List<SheetData> Sheets { get; set; } = new List<SheetData>();

        /// <summary>
        /// Counts rows over all sheets, so trimming or filtering shows here; with no sheets it is
        /// 0.
        /// </summary>
        public int TotalRows => Sheets.Sum(s => s.Rows.Count);
    }

    public sealed class SheetData
    {
        public long CategoryId { get; set; }
        public string SheetName { get; set; }
        public List<ParameterDescriptor> Columns { get; set; } = new List<ParameterDescriptor>();
        public List<ElementRow> Rows { get; set; } = new List<ElementRow>();
    }

    public sealed class ElementRow
    {
        public string UniqueId { get; set; }
        public long ElementId { get; set; }
        public string CategoryName { get; set; }
        public string FamilyAndType { get; set; }
        /// <summary>Cell values keyed by serialized parameter key.</summary>
        public Dictionary<string, object> Values { get; set; } = new Dictionary<string, object>(StringComparer.Ordinal);

        /// <summary>
        /// A key the row lacks reads as null, the same as a cell whose value was read as null.
        /// </summary>
        public object Get(string key) => Values.TryGetValue(key, out var value) ? value : null;
    }
}
