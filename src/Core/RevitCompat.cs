using System;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;

namespace ParameterExchange.Core
{
    /// <summary>
    /// Keeps the Revit API calls whose form differs between releases in one place,
    /// so the rest of the codebase does not depend on them directly.
    /// </summary>
    internal static class RevitCompat
    {
        // --- Application.AllUsersAddinsLocation ------------------------------

        public static string AllUsersAddinsLocation(Autodesk.Revit.ApplicationServices.Application app)
        {
            // An unavailable property is reported as an empty folder.
            try { return app.AllUsersAddinsLocation; }
            catch { return string.Empty; }
        }

        // --- ElementId.Value (long) -------------------------------------------

        public static long IdValue(ElementId id)
        {
            if (id == null)
            {
                // Null maps to -1, the same value that InvalidElementId carries.
                return -1;
            }
            return id.Value;
        }

        public static ElementId MakeId(long value)
        {
            return new ElementId(value);
        }

        public static ElementId InvalidId
        {
            get { return ElementId.InvalidElementId; }
        }

        // --- Data types: a Yes/No parameter is StorageType.Integer with a
        //     SpecTypeId.Boolean.YesNo data type, read and written through the
        //     normal AsInteger()/Set(int) path.

        public static ForgeTypeId GetDataType(Definition definition)
        {
            if (definition == null)
            {
                return null;
            }
            // A definition that cannot report a data type yields null, which IsYesNo treats as not
            // Yes/No.
            try { return definition.GetDataType(); }
            catch { return null; }
        }

        public static ForgeTypeId GetUnitTypeId(Autodesk.Revit.DB.Parameter parameter)
        {
            // Only Double parameters have a unit. Other storage types get null and pass through
            // ToDisplay and ToInternal unchanged.
            if (parameter == null || parameter.StorageType != StorageType.Double)
            {
                return null;
            }
            try { return parameter.GetUnitTypeId(); }
            catch { return null; }
        }

        public static bool IsYesNo(Autodesk.Revit.DB.Parameter parameter)
        {
            if (parameter == null || parameter.StorageType != StorageType.Integer)
            {
                return false;
            }

            ForgeTypeId dataType = GetDataType(parameter.Definition);
            // An Integer parameter with any other data type stays a plain whole number.
            return dataType != null && dataType == SpecTypeId.Boolean.YesNo;
        }

        // --- Human-readable unit name, shown next to a numeric cell so the
        //     person filling the spreadsheet knows what to type.
        public static string UnitLabel(ForgeTypeId unitTypeId)
        {
            // An empty label means no unit text is shown next to the cell.
            if (unitTypeId == null || unitTypeId.Empty())
            {
                return string.Empty;
            }

            try { return LabelUtils.GetLabelForUnit(unitTypeId); }
            catch { return string.Empty; }
        }

        // --- UnitUtils (internal units <-> display units) -------------------
        // Excel cells should always contain values in the project's *display* units
        // (what the user sees in the Properties panel), never Revit's internal
        // decimal-feet, or an import will silently be 12x off for length fields.

        public static double ToDisplay(double internalValue, ForgeTypeId unitTypeId)
        {
            if (unitTypeId == null || unitTypeId.Empty())
            {
                // With no unit the value is returned unchanged; a failed conversion below does the
                // same.
                return internalValue;
            }
            try { return UnitUtils.ConvertFromInternalUnits(internalValue, unitTypeId); }
            catch { return internalValue; }
        }

        public static double ToInternal(double displayValue, ForgeTypeId unitTypeId)
        {
            if (unitTypeId == null || unitTypeId.Empty())
            {
                return displayValue;
            }
            try { return UnitUtils.ConvertToInternalUnits(displayValue, unitTypeId); }
            catch { return displayValue; }
        }

        /// <summary>
        /// Parses a user-typed string ("2500", "2.5 m", "30°") into internal units.
        /// Used as the fallback path when a cell holds text rather than a number.
        /// </summary>
        public static bool TryParseUserString(Document doc, ForgeTypeId spec, string text, out double internalValue)
        {
            internalValue = 0;
            // Blank text fails here, so WriteDouble reports the cell as an unreadable number.
            if (doc == null || spec == null || spec.Empty() || string.IsNullOrWhiteSpace(text))
            {
                return false;
            }
            // Parsing uses the document's unit settings, so text without a unit symbol is read in
            // the project's display unit for that spec.
            try { return UnitFormatUtils.TryParse(doc.GetUnits(), spec, text, out internalValue); }
            catch { return false; }
        }
    }
}
