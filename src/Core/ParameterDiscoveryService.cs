/*
 * Walks the elements of the chosen categories, inspecting one element per distinct type id, and
 * gathers a descriptor for every instance and type parameter found, deduplicated by serialized
 * ParameterKey and sorted by scope then name. ResolveForImport reruns that discovery for a single
 * category and keeps only the descriptors whose serialized keys were requested.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace ParameterExchange.Core
{
    /// <summary>
    /// Builds the union of parameters present on a selection of elements, keyed so
    /// that "Mark" on two families remains two separate columns.
    /// </summary>
    public static class ParameterDiscoveryService
    {
        /// <summary>
        /// Caps how many distinct type ids are sampled; in a project with more types, parameters
        /// that appear only on later types are never discovered.
        /// </summary>
        public const int MaxTypesSampled = 400;

        public static List<ParameterDescriptor> Discover(Document doc, IEnumerable<long> categoryIds, bool activeViewOnly)
        {
            Dictionary<string, ParameterDescriptor> sink = new Dictionary<string, ParameterDescriptor>(StringComparer.Ordinal);
            HashSet<long> seenTypes = new HashSet<long>();
            int typeCount = 0;

            foreach (Element e in CategoryService.BuildCollector(doc, categoryIds, activeViewOnly))
            {
                ElementId typeId = e.GetTypeId();
                long typeIdValue = RevitCompat.IdValue(typeId);

                // Only the first element of each type is inspected, so an instance parameter
                // present only on other elements of that type is missed. Elements without a type
                // all share the invalid id and count as a single type.
                if (!seenTypes.Add(typeIdValue))
                {
                    continue;
                }
                // The counter rises only for new types, so reaching the 401st distinct type ends
                // the whole walk.
                if (++typeCount > MaxTypesSampled)
                {
                    break;
                }

                Collect(e, ParameterScope.Instance, sink);
                if (typeId != ElementId.InvalidElementId)
                {
                    Element type = doc.GetElement(typeId);
                    if (type != null)
                    {
                        Collect(type, ParameterScope.Type, sink);
                    }
                }
            }

            // Ordered by the enum value of Scope, then by name, case-insensitively in the current
            // culture.
            return sink.Values
                .OrderBy(d => d.Scope)
                .ThenBy(d => d.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        private static void Collect(Element element, ParameterScope scope, Dictionary<string, ParameterDescriptor> sink)
        {
            foreach (Autodesk.Revit.DB.Parameter p in element.Parameters)
            {
                // Parameters without a definition or with no storage type are not offered as
                // columns.
                if (p == null || p.Definition == null || p.StorageType == StorageType.None)
                {
                    continue;
                }

                // The key is built from the parameter and its scope, so one name at instance and
                // at type scope gives two entries; the first occurrence of a key supplies the
                // descriptor and later ones are ignored.
                string key = ParameterKey.FromParameter(p, scope).Serialize();
                if (!sink.ContainsKey(key))
                {
                    sink[key] = Describe(p, scope);
                }
            }
        }

        public static ParameterDescriptor Describe(Autodesk.Revit.DB.Parameter p, ParameterScope scope)
        {
            return new ParameterDescriptor
            {
                Key = ParameterKey.FromParameter(p, scope),
                Name = p.Definition.Name,
                Scope = scope,
                Storage = p.StorageType,
                IsReadOnly = p.IsReadOnly,
                IsShared = p.IsShared,
                IsYesNo = RevitCompat.IsYesNo(p),
                UnitTypeId = RevitCompat.GetUnitTypeId(p),
                Spec = RevitCompat.GetDataType(p.Definition),
            };
        }

        /// <summary>
        /// Resolves serialized keys back to concrete Parameter objects for one category.
        /// Imports are resolved per-category rather than across the project so a row for
        /// Doors does not try to write into Walls.
        /// </summary>
        public static Dictionary<string, ParameterDescriptor> ResolveForImport(
            Document doc,
            long categoryId,
            IEnumerable<string> keyTexts,
            bool activeViewOnly)
        {
            HashSet<string> wanted = new HashSet<string>(keyTexts, StringComparer.Ordinal);
            // Discovery runs afresh on every call under the same type cap; a requested key that is
            // not found is simply absent from the result rather than reported.
            var discovered = Discover(doc, new[] { categoryId }, activeViewOnly);

            // No duplicate keys can reach ToDictionary, because Discover already deduplicated on
            // the same serialized text.
            return discovered
                .Where(d => wanted.Contains(d.Key.Serialize()))
                .ToDictionary(d => d.Key.Serialize(), d => d, StringComparer.Ordinal);
        }
    }
}
