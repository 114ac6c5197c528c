using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;

namespace ParameterExchange.Core
{
    /// <summary>
    /// Knows how to find a parameter on an element, read it as a typed value, and
    /// write one back.
    /// </summary>
    public static class ParameterAccessor
    {
        /// <summary>
        /// The words used for Yes/No parameters. Export and import both use these,
        /// so a spreadsheet reads the same way in both directions.
        /// </summary>
        public static string YesText { get { return Strings.Yes; } }

        /// <summary>Display text for a Yes/No parameter whose underlying value is zero.</summary>
        public static string NoText { get { return Strings.No; } }

        // ---------------------------------------------------------------- find

        public static Element Host(Document doc, Element instance, ParameterScope scope)
        {
            // Any scope other than Instance is treated as Type and resolved through the element's
            // type.
            if (scope == ParameterScope.Instance)
            {
                return instance;
            }

            // Elements without a type give a null host, which Find then turns into a null
            // parameter.
            ElementId typeId = instance.GetTypeId();
            return typeId == ElementId.InvalidElementId ? null : doc.GetElement(typeId);
        }

        /// <summary>
        /// Resolves a parameter coordinate on a host element. A built-in parameter
        /// is looked up first, then the shared Guid, and only then the name,
        /// because names are not unique.
        /// </summary>
        public static Autodesk.Revit.DB.Parameter Find(Element host, ParameterKey key)
        {
            if (host == null || key == null)
            {
                return null;
            }

            // Once a built-in or shared key is set, that lookup decides the result: the name is
            // never tried as a fallback, and an exception from the lookup counts as not found.
            if (key.BuiltIn != BuiltInParameter.INVALID)
            {
                try { return host.get_Parameter(key.BuiltIn); }
                catch { return null; }
            }

            if (key.SharedGuid != Guid.Empty)
            {
                try { return host.get_Parameter(key.SharedGuid); }
                catch { return null; }
            }

            IList<Autodesk.Revit.DB.Parameter> all = host.GetParameters(key.Name);
            if (all == null || all.Count == 0)
            {
                return null;
            }

            // Prefer a writable parameter over a read-only one with the same name.
            return all.FirstOrDefault(p => !p.IsReadOnly) ?? all[0];
        }

        // ---------------------------------------------------------------- read

        /// <summary>
        /// The cell value: a double for lengths/areas in the project's *current
        /// display units*, so what you edit in Excel is what you see in Revit.
        /// </summary>
        public static object ReadForExcel(Autodesk.Revit.DB.Parameter p)
        {
            if (p == null || !p.HasValue)
            {
                return null;
            }

            switch (p.StorageType)
            {
                case StorageType.String:
                    return p.AsString();

                case StorageType.Integer:
                    // Yes/No parameters are stored as integers too; they are shown
                    // as "Yes"/"No", every other integer stays a number.
                    if (RevitCompat.IsYesNo(p))
                    {
                        // Any nonzero value reads as Yes, not only 1.
                        return p.AsInteger() == 0 ? NoText : YesText;
                    }
                    // Widened to long so that ToText and TryAsDouble, which both accept long,
                    // treat it as a number.
                    return (long)p.AsInteger();

                case StorageType.Double:
                    // Converted to display units here. WriteDouble converts back with the same
                    // unit id, so an unchanged cell round-trips.
                    return RevitCompat.ToDisplay(p.AsDouble(), RevitCompat.GetUnitTypeId(p));

                case StorageType.ElementId:
                    // A reference is shown by the referenced element's name; the id
                    // is the fallback when there is no name.
                    ElementId id = p.AsElementId();
                    if (id == null || id == ElementId.InvalidElementId)
                    {
                        return null;
                    }
                    // Without an owning element there is no document to look the id up in, so the
                    // numeric id is written instead.
                    Element referenced = p.Element != null ? p.Element.Document.GetElement(id) : null;
                    return (referenced == null || string.IsNullOrEmpty(referenced.Name))
                        ? RevitCompat.IdValue(id).ToString(CultureInfo.InvariantCulture)
                        : referenced.Name;

                default: // StorageType.None - surface as "unsupported" rather than crashing
                    return null;
            }
        }

        /// <summary>
        /// Canonical text for a cell value. Used for diffing and for the exported
        /// reference column, never for writing.
        /// </summary>
        public static string ToText(object value)
        {
            if (value == null)
            {
                return string.Empty;
            }

            if (value is double d)
            {
                // Up to twelve decimals with no trailing zeros, so 2.50 prints as "2.5" whatever
                // the machine culture.
                return d.ToString("0.############", CultureInfo.InvariantCulture);
            }
            if (value is long l)
            {
                return l.ToString(CultureInfo.InvariantCulture);
            }
            if (value is int i)
            {
                return i.ToString(CultureInfo.InvariantCulture);
            }
            if (value is bool b)
            {
                return b ? YesText : NoText;
            }
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Numeric-tolerant equality, so 2.50 and 2.5 are not reported as changes.
        /// Numbers are compared arithmetically, whatever their representation;
        /// everything else is compared by its trimmed text.
        /// </summary>
        public static bool AreEquivalent(object a, object b)
        {
            double da, db;
            if (TryAsDouble(a, out da) && TryAsDouble(b, out db))
            {
                // The tolerance is relative above 1 and absolute below it. 1000 and 1000.0000001
                // are equal (limit 1e-6), while 0.001 and 0.0011 are not (limit 1e-9).
                double scale = Math.Max(1.0, Math.Max(Math.Abs(da), Math.Abs(db)));
                return Math.Abs(da - db) <= 1e-9 * scale;
            }

            // Reached when either side is not numeric, including null. Null compares as empty
            // text, so null and "" are equal.
            return string.Equals((ToText(a) ?? string.Empty).Trim(),
                                 (ToText(b) ?? string.Empty).Trim(),
                                 StringComparison.Ordinal);
        }

        /// <summary>
        /// How number text is read: a comma is no thousands separator, so "2,5" is refused rather
        /// than read as 25.
        /// </summary>
        private const NumberStyles TypedNumber = NumberStyles.Any & ~NumberStyles.AllowThousands;

        private static bool TryAsDouble(object v, out double result)
        {
            result = 0.0;
            if (v == null)
            {
                return false;
            }
            if (v is double dd)
            {
                result = dd;
                return true;
            }
            if (v is long l)
            {
                result = l;
                return true;
            }
            if (v is int i)
            {
                result = i;
                return true;
            }
            // Numeric text also counts, so a cell holding the text "2.50" equals a stored 2.5.
            return v is string s && double.TryParse(s, TypedNumber, CultureInfo.InvariantCulture, out result);
        }

        // ---------------------------------------------------------------- write

        public static bool TryWrite(Document doc, Autodesk.Revit.DB.Parameter p, object cellValue, out string error)
        {
            error = null;

            if (p == null)
            {
                error = Strings.WriteParameterMissing;
                return false;
            }
            if (p.IsReadOnly)
            {
                error = Strings.WriteReadOnly;
                return false;
            }

            // Every cell type is reduced to the same trimmed text first. A null cell becomes ""
            // and a bool becomes Yes or No.
            string text = ToText(cellValue).Trim();

            try
            {
                switch (p.StorageType)
                {
                    case StorageType.String:
                        return p.Set(text) || Fail(out error, Strings.WriteRejectedText);

                    case StorageType.Integer:
                        return WriteInteger(p, cellValue, text, out error);

                    case StorageType.Double:
                        return WriteDouble(doc, p, cellValue, text, out error);

                    case StorageType.ElementId:
                        return WriteElementId(doc, p, text, out error);

                    default:
                        error = Strings.WriteUnsupportedType;
                        return false;
                }
            }
            catch (Autodesk.Revit.Exceptions.ArgumentException ae)
            {
                // Revit's own rejection message is wrapped here; any other exception surfaces its
                // message as it is.
                error = Strings.WriteRejectedByRevit(ae.Message);
                return false;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Compared after trimming and ToLowerInvariant, so "YES" and " x " both match.
        /// </summary>
        private static readonly string[] Truthy = { "yes", "y", "true", "si", "sì", "vero", "1", "x" };
        /// <summary>
        /// The empty string is listed here, so a blank Yes/No cell sets No rather than failing.
        /// </summary>
        private static readonly string[] Falsy  = { "no", "n", "false", "falso", "0", "" };

        private static bool WriteInteger(Autodesk.Revit.DB.Parameter p, object cellValue, string text, out string error)
        {
            error = null;

            if (RevitCompat.IsYesNo(p))
            {
                if (cellValue is bool b)
                {
                    return p.Set(b ? 1 : 0) || Fail(out error, Strings.WriteRejectedYesNo);
                }

                string normalised = text.ToLowerInvariant();
                if (Array.Exists(Truthy, x => x == normalised))
                {
                    return p.Set(1) || Fail(out error, Strings.WriteRejectedYesNo);
                }
                if (Array.Exists(Falsy, x => x == normalised))
                {
                    return p.Set(0) || Fail(out error, Strings.WriteRejectedYesNo);
                }

                error = Strings.WriteExpectedYesNo(text);
                return false;
            }

            double d;
            if (!double.TryParse(text, TypedNumber, CultureInfo.InvariantCulture, out d))
            {
                error = Strings.WriteExpectedInteger(text);
                return false;
            }
            // Math.Round rounds halves to even: 2.5 becomes 2 and 3.5 becomes 4.
            return p.Set((int)Math.Round(d)) || Fail(out error, Strings.WriteRejectedInteger);
        }

        private static bool WriteDouble(Document doc, Autodesk.Revit.DB.Parameter p, object cellValue, string text, out string error)
        {
            error = null;
            ForgeTypeId unit = RevitCompat.GetUnitTypeId(p);

            double display;
            // Numeric cells are taken as display units as they are; every other cell type goes
            // through its text.
            if (cellValue is double dd)
            {
                display = dd;
            }
            else if (cellValue is long ll)
            {
                display = ll;
            }
            else if (!double.TryParse(text, TypedNumber, CultureInfo.InvariantCulture, out display))
            {
                // Not a bare number: "35 mm" or "30°" typed by hand. Try Revit's own
                // unit parser since that is what the user sees in the field.
                double parsed;
                ForgeTypeId spec = RevitCompat.GetDataType(p.Definition);
                if (RevitCompat.TryParseUserString(doc, spec, text, out parsed))
                {
                    // TryParseUserString already yields internal units, so this value skips
                    // ToInternal. For example, "2.5 m" on a length becomes about 8.2021 feet.
                    return p.Set(parsed) || Fail(out error, Strings.WriteRejectedNumber);
                }

                error = Strings.WriteUnreadableNumber(text);
                return false;
            }

            // The cell is in display units; the parameter wants internal units.
            // Forgetting this is the classic bug: a 2.5 cell becomes 2.5 feet.
            double internalValue = RevitCompat.ToInternal(display, unit);
            return p.Set(internalValue) || Fail(out error, Strings.WriteRejectedNumber);
        }

        private static bool WriteElementId(Document doc, Autodesk.Revit.DB.Parameter p, string text, out string error)
        {
            error = null;

            // An empty cell clears the reference instead of being reported as an error.
            if (string.IsNullOrEmpty(text))
            {
                return p.Set(RevitCompat.InvalidId) || Fail(out error, Strings.WriteCannotClearReference);
            }

            // A number is accepted too, as long as it is the id of an existing element.
            long numericId;
            if (long.TryParse(text, out numericId))
            {
                ElementId byNumber = RevitCompat.MakeId(numericId);
                // A number that is not the id of an existing element falls through to the name
                // lookup, so an element named "123" can still be found.
                if (doc.GetElement(byNumber) != null)
                {
                    return p.Set(byNumber) || Fail(out error, Strings.WriteRejectedReference);
                }
            }

            // Otherwise it is the element name the exporter wrote.
            ElementId id = ElementIdResolver.Resolve(doc, text);
            if (id == ElementId.InvalidElementId)
            {
                error = Strings.WriteUnknownElementName(text);
                return false;
            }
            return p.Set(id) || Fail(out error, Strings.WriteInvalidReference(text));
        }

        /// <summary>
        /// Always returns false, so "p.Set(x) || Fail(...)" both records the message and reports
        /// the failure.
        /// </summary>
        private static bool Fail(out string error, string message)
        {
            error = message;
            return false;
        }
    }

    /// <summary>
    /// Resolves element names to their ids. The lookup is cached per document:
    /// Import walks every row, and every reference cell would otherwise repeat
    /// the collector calls.
    /// </summary>
    internal static class ElementIdResolver
    {
        /// <summary>
        /// Searched in this order. When names collide across these classes, the first one found
        /// wins.
        /// </summary>
        private static readonly Type[] ResolvableTypes =
        {
            typeof(Autodesk.Revit.DB.Material),
            typeof(Autodesk.Revit.DB.Level),
            typeof(ElementType),
        };

        /// <summary>
        /// Static and keyed only on the document reference. Names added or renamed later are not
        /// seen until Invalidate is called or another document is resolved.
        /// </summary>
        private static Document _cachedDoc;
        private static Dictionary<string, ElementId> _cache;

        public static void Invalidate()
        {
            _cachedDoc = null;
            _cache = null;
        }

        public static ElementId Resolve(Document doc, string name)
        {
            EnsureCache(doc);
            ElementId id;
            // The requested name is trimmed before lookup; the stored names are not.
            return _cache.TryGetValue(name.Trim(), out id)
                ? id
                : ElementId.InvalidElementId;
        }

        private static void EnsureCache(Document doc)
        {
            if (_cache != null && ReferenceEquals(_cachedDoc, doc))
            {
                return;
            }

            // Matching ignores case under the current culture, so "concrete" finds "Concrete".
            _cache = new Dictionary<string, ElementId>(StringComparer.CurrentCultureIgnoreCase);
            _cachedDoc = doc;

            foreach (Type t in ResolvableTypes)
            {
                foreach (Element e in new FilteredElementCollector(doc).OfClass(t))
                {
                    // Only the first element with a given name is kept, so duplicates resolve to
                    // the first one collected.
                    if (!string.IsNullOrEmpty(e.Name) && !_cache.ContainsKey(e.Name))
                    {
                        _cache[e.Name] = e.Id;
                    }
                }
            }
        }
    }
}
