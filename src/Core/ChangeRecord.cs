namespace ParameterExchange.Core
{
    /// <summary>What an import does where the model's value and the workbook's edit meet.
    /// Skip comes first, so an unset policy skips.</summary>
    public enum ConflictPolicy
    {
        Skip,
        Overwrite,
    }

    /// <summary>One value an import writes: shown in the Changes grid, then written by Apply.</summary>
    public sealed class ChangeRecord
    {
        public string SheetName { get; set; }
        public int ExcelRow { get; set; }
        public string UniqueId { get; set; }
        public long ElementId { get; set; }
        public ParameterKey Key { get; set; }
        public string ParameterName { get; set; }
        public string OldValue { get; set; }
        public string NewValue { get; set; }
        /// <summary>The cell as read from the workbook, handed to ParameterAccessor.TryWrite.</summary>
        public object CellValue { get; set; }
    }
}
