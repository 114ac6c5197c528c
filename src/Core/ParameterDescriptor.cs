using Autodesk.Revit.DB;

namespace ParameterExchange.Core
{
    /// <summary>One parameter column as it is offered, exported and read back.</summary>
    public sealed class ParameterDescriptor
    {
        public ParameterKey Key { get; set; }
        public string Name { get; set; }
        public ParameterScope Scope { get; set; }
        public StorageType Storage { get; set; }
        public bool IsReadOnly { get; set; }
        public bool IsShared { get; set; }
        public bool IsYesNo { get; set; }
        /// <summary>Display unit of a number parameter; null for every other kind.</summary>
        public ForgeTypeId UnitTypeId { get; set; }
        public ForgeTypeId Spec { get; set; }

        /// <summary>The header-row text: "Width (Type) [Millimeters]".</summary>
        public string ColumnHeader
        {
            get
            {
                string header = Scope == ParameterScope.Type ? Name + Strings.TypeSuffix : Name;
                string unit = RevitCompat.UnitLabel(UnitTypeId);
                return unit.Length > 0 ? header + " [" + unit + "]" : header;
            }
        }
    }
}
