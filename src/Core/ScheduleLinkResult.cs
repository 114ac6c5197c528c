using System.Collections.Generic;
using Autodesk.Revit.DB;
using ClosedXML.Excel;

namespace ParameterExchange.Core
{
    /// <summary>
    /// The outcome of linking one category's schedule to a workbook: whether it
    /// is supported, the columns written, the fields skipped, and the element count.
    /// </summary>
    public sealed class ScheduleLinkResult
    {
        public bool Supported { get; set; }
        public string UnsupportedReason { get; set; }

        public long CategoryId { get; set; }
        public string CategoryName { get; set; }

        /// <summary>Columns written, left to right.</summary>
        public List<ParameterDescriptor> Columns { get; set; }

        /// <summary>Fields the schedule has, that this add-in's exchange format cannot carry.</summary>
        public List<string> SkippedColumns { get; set; }

        public bool IsGrouped { get; set; }
        public int ElementCount { get; set; }

        /// <summary>
        /// Lists start empty so callers can add to them at once, and Unsupported results carry
        /// empty lists rather than null.
        /// </summary>
        public ScheduleLinkResult()
        {
            Columns = new List<ParameterDescriptor>();
            SkippedColumns = new List<string>();
        }

        public static ScheduleLinkResult Unsupported(string reason)
        {
            // In an unsupported result, CategoryId, the counts and the flags keep their defaults;
            // only the reason carries meaning.
            return new ScheduleLinkResult { Supported = false, UnsupportedReason = reason };
        }
    }
}
