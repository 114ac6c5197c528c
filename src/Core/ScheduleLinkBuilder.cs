using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace ParameterExchange.Core
{
    /// <summary>
    /// Traduce uno schedule Revit in un <see cref="LinkDefinition"/> (single-category, come il
    /// linker manuale) analizzando le sue colonne.
    ///
    /// Il mapping colonna→parametro è esatto (non euristico): ogni colonna dello schedule è un
    /// <see cref="ScheduleField"/> con il suo <see cref="ScheduleField.ParameterId"/>, risolto su un
    /// campione di elementi dello schedule (sull'istanza o sul suo tipo, secondo la colonna).
    /// </summary>
    public static class ScheduleLinkBuilder
    {
        // Quanti elementi campionare per risolvere le colonne dello schedule.
        private const int MaxSampleElements = 50;

        /// <summary>
        /// Analizza lo schedule e restituisce una <see cref="ScheduleLinkResult"/>: supportato (con
        /// <see cref="ScheduleLinkResult.Columns"/> pieno) oppure non supportato (con
        /// <see cref="ScheduleLinkResult.UnsupportedReason"/> leggibile) — key schedule, multi-categoria, schedule
        /// senza elementi o senza colonne riconducibili a un parametro reale. Non tocca l'I/O né
        /// il dialog — solo Revit in lettura.
        /// </summary>
        public static ScheduleLinkResult Analyze(Document doc, ViewSchedule schedule)
        {
            if (doc == null) throw new ArgumentNullException(nameof(doc));
            if (schedule == null) throw new ArgumentNullException(nameof(schedule));

            ScheduleDefinition def;
            // Reading Definition can throw. A throw and a null definition both end as the same
            // unsupported result, never as an exception.
            try
            {
                def = schedule.Definition;
            }
            catch
            {
                return ScheduleLinkResult.Unsupported(ScheduleStrings.LinkNoDefinition);
            }
            if (def == null)
                return ScheduleLinkResult.Unsupported(ScheduleStrings.LinkNoDefinition);

            // Le key schedule non sono una lista di elementi: non supportate da questo flusso.
            if (IsKeySchedule(def))
                return ScheduleLinkResult.Unsupported(ScheduleStrings.LinkKeyScheduleUnsupported);

            // SafeCategoryId turns a failed read into InvalidElementId, so an unreadable category
            // is also reported as multi-category.
            ElementId catId = SafeCategoryId(def);
            if (catId == null || catId == ElementId.InvalidElementId)
                return ScheduleLinkResult.Unsupported(ScheduleStrings.LinkMultiCategoryUnsupported);

            // A category id that doesn't resolve in this document gets the same multi-category
            // message.
            Category category = Category.GetCategory(doc, catId);
            if (category == null)
                return ScheduleLinkResult.Unsupported(ScheduleStrings.LinkMultiCategoryUnsupported);

            // Campiona gli elementi che lo schedule mostra effettivamente (dopo i suoi filtri), non
            // tutto il documento nella categoria.
            List<Element> sample = SampleElements(doc, schedule);
            // The count uses the same collector as the sample. A collector failure gives 0 here
            // and is reported as no matching elements; the sample is never used in that case.
            int elementCount = CountElements(doc, schedule);
            if (elementCount == 0)
                return ScheduleLinkResult.Unsupported(ScheduleStrings.LinkNoElements);

            // IsGrouped is the inverse of IsItemized. If IsItemized can't be read, SafeIsItemized
            // assumes itemized, so IsGrouped stays false.
            ScheduleLinkResult result = new ScheduleLinkResult
            {
                Supported = true,
                CategoryId = RevitCompat.IdValue(catId),
                CategoryName = category.Name,
                IsGrouped = !SafeIsItemized(def),
                ElementCount = elementCount,
            };

            // De-duplica le colonne ripetute (stessa chiave di parametro); Columns mantiene l'ordine
            // delle colonne dello schedule e l'intestazione della colonna come nome.
            HashSet<string> seenKeys = new HashSet<string>(StringComparer.Ordinal);

            // Columns follow GetFieldOrder, so the exported sheet keeps the schedule's
            // left-to-right column order.
            foreach (ScheduleFieldId fieldId in def.GetFieldOrder())
            {
                ScheduleField field;
                try
                {
                    field = def.GetField(fieldId);
                }
                catch
                {
                    continue;
                }
                if (field == null || field.IsHidden) continue; // colonne nascoste = non richieste dall'utente

                string heading = SafeHeading(field);
                ParameterScope? scope = ScopeOf(field);
                // Calculated, combined and other non-parameter fields have no scope. They go to
                // SkippedColumns under their heading, which may be empty.
                if (scope == null)
                {
                    result.SkippedColumns.Add(heading);
                    continue;
                }

                ElementId parameterId = SafeParameterId(field);
                // A column is kept only if some sampled element, or its type, has the parameter
                // with a real storage type. A parameter missing from all of the first 50 elements
                // drops the column even if later elements have it.
                Parameter match = ResolveAcrossSample(sample, doc, scope.Value, parameterId);
                if (match == null || match.Definition == null)
                {
                    result.SkippedColumns.Add(heading);
                    continue;
                }

                ParameterDescriptor descriptor = ParameterDiscoveryService.Describe(match, scope.Value);
                // The key is checked before the heading is applied, so the first occurrence of a
                // repeated parameter wins, heading included.
                if (!seenKeys.Add(descriptor.Key.Serialize())) continue; // stessa colonna ripetuta — già in Columns
                // A non-blank schedule heading replaces the name from Describe; a blank one keeps
                // it.
                if (!string.IsNullOrWhiteSpace(heading)) descriptor.Name = heading;
                result.Columns.Add(descriptor);
            }

            // Reached when every visible column was either skipped or a repeat.
            if (result.Columns.Count == 0)
                return ScheduleLinkResult.Unsupported(ScheduleStrings.LinkNoRealParameters);

            return result;
        }

        /// <summary>
        /// Costruisce l'<see cref="ExportPayload"/> per uno schedule già analizzato come
        /// <see cref="ScheduleLinkResult.Supported"/>.
        ///
        /// Itera gli elementi reali dello schedule per leggere i valori, perciò può essere
        /// lento su modelli grandi: <paramref name="progress"/> riceve l'avanzamento e
        /// <paramref name="isCancelled"/> permette di interrompere a metà lavoro.
        /// </summary>
        public static ExportPayload BuildPayload(Document doc, ViewSchedule schedule, ScheduleLinkResult analysis,
                                                 Action<int, int, string> progress = null,
                                                 Func<bool> isCancelled = null)
        {
            // Only a Supported analysis carries the category and columns used below.
            if (analysis == null || !analysis.Supported)
                throw new InvalidOperationException("ScheduleLinkResult non esportabile.");

            LinkDefinition definition = new LinkDefinition
            {
                Name = schedule.Name,
                CategoryIds = new List<long> { analysis.CategoryId },
                ParameterKeys = analysis.Columns.Select(c => c.Key.Serialize()).ToList(),
                WriteBaseline = true,
            };

            ExportPayload payload = new ExportPayload
            {
                Definition = definition,
                DocumentTitle = doc.Title,
                DocumentPath = doc.PathName,
                ExportedUtc = DateTime.UtcNow,
            };

            // The set of taken names starts empty, so the sheet name is checked against no other
            // sheet. This payload only ever holds this one sheet.
            SheetData sheet = new SheetData
            {
                CategoryId = analysis.CategoryId,
                SheetName = CategoryService.ToSheetName(schedule.Name, new HashSet<string>(StringComparer.OrdinalIgnoreCase)),
                Columns = analysis.Columns,
            };

            List<ParameterDescriptor> instanceParams = analysis.Columns.Where(c => c.Scope == ParameterScope.Instance).ToList();
            List<ParameterDescriptor> typeParams = analysis.Columns.Where(c => c.Scope == ParameterScope.Type).ToList();

            // Cache per tipo: i valori dei parametri di tipo e la descrizione famiglia/tipo si
            // leggono una volta sola per ogni ElementId di tipo.
            Dictionary<long, Dictionary<string, object>> typeCache = new Dictionary<long, Dictionary<string, object>>();
            Dictionary<long, string> typeDescriptionCache = new Dictionary<long, string>();

            FilteredElementCollector collector = BuildCollector(doc, schedule);
            // total is the count taken during Analyze. If the model changed since then, done can
            // end up different from total.
            int total = analysis.ElementCount;
            int done = 0;
            foreach (Element instance in collector)
            {
                // On cancel the loop stops, but the rows read so far are still added and the final
                // progress call still reports total of total.
                if (isCancelled != null && isCancelled()) break;
                // Progress fires every 500 elements. With 1,200 elements it fires at 500 and
                // 1,000, then once more after the loop.
                if (++done % 500 == 0 && progress != null)
                    progress(done, total, ScheduleStrings.StatusReadingSchedule(schedule.Name));

                ElementRow row = new ElementRow
                {
                    UniqueId = instance.UniqueId,
                    ElementId = RevitCompat.IdValue(instance.Id),
                    CategoryName = analysis.CategoryName,
                };

                foreach (ParameterDescriptor col in instanceParams)
                {
                    Parameter p = ParameterAccessor.Find(instance, col.Key);
                    row.Values[col.Key.Serialize()] = ParameterAccessor.ReadForExcel(p);
                }

                // All elements without a type share the cache entry keyed by the invalid id's
                // value, read once with a null type element.
                ElementId typeId = instance.GetTypeId();
                long typeKey = RevitCompat.IdValue(typeId);
                Dictionary<string, object> typeValues;
                if (!typeCache.TryGetValue(typeKey, out typeValues))
                {
                    typeValues = new Dictionary<string, object>(StringComparer.Ordinal);
                    Element eType = typeId != ElementId.InvalidElementId ? doc.GetElement(typeId) : null;
                    foreach (ParameterDescriptor col in typeParams)
                    {
                        Parameter p = ParameterAccessor.Find(eType, col.Key);
                        typeValues[col.Key.Serialize()] = ParameterAccessor.ReadForExcel(p);
                    }
                    typeCache[typeKey] = typeValues;
                    typeDescriptionCache[typeKey] = ElementDataExtractor.DescribeType(eType);
                }

                // Type values are copied after instance values, so if both use the same serialized
                // key the type value is kept.
                foreach (KeyValuePair<string, object> kv in typeValues)
                    row.Values[kv.Key] = kv.Value;
                row.FamilyAndType = typeDescriptionCache[typeKey];

                sheet.Rows.Add(row);
            }

            payload.Sheets.Add(sheet);
            if (progress != null)
                progress(total, total, ScheduleStrings.StatusScheduleRead(schedule.Name, sheet.Rows.Count));
            return payload;
        }

        /// <summary>
        /// Collector dei soli elementi (non tipi) mostrati dallo schedule — lo stesso usato per il
        /// campionamento, per la conta e per la lettura dei valori: niente asimmetria fra "quanti
        /// elementi ho letto" e "quanti ne ho contati".
        /// </summary>
        public static FilteredElementCollector BuildCollector(Document doc, ViewSchedule schedule)
        {
            // Passing schedule.Id as the view limits the collector to the schedule's own elements.
            // WhereElementIsNotElementType drops type elements, so type rows never appear.
            return new FilteredElementCollector(doc, schedule.Id).WhereElementIsNotElementType();
        }

        /// <summary>
        /// Primi <see cref="MaxSampleElements"/> elementi dello schedule, nell'ordine in cui Revit li
        /// restituisce — bastano per risolvere le colonne (vedi <see cref="ResolveAcrossSample"/>).
        /// </summary>
        private static List<Element> SampleElements(Document doc, ViewSchedule schedule)
        {
            List<Element> sample = new List<Element>(MaxSampleElements);
            try
            {
                foreach (Element e in BuildCollector(doc, schedule))
                {
                    sample.Add(e);
                    if (sample.Count >= MaxSampleElements) break;
                }
            }
            catch
            {
                // collector non utilizzabile: il chiamante prosegue con il campione raccolto finora.
            }
            return sample;
        }

        /// <summary>
        /// Conta esatta degli elementi mostrati dallo schedule (vedi <see cref="BuildCollector"/>);
        /// 0 se il collector non è utilizzabile.
        /// </summary>
        private static int CountElements(Document doc, ViewSchedule schedule)
        {
            try
            {
                return BuildCollector(doc, schedule).GetElementCount();
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Scorre il campione e restituisce il primo parametro trovato per la colonna (con
        /// Definition e StorageType diverso da None), sull'istanza o sul suo tipo secondo lo scope.
        /// Il confronto è sull'<c>ElementId</c> del parametro (negativo = <c>BuiltInParameter</c>),
        /// non sul nome. Restituisce <c>null</c> se nessun elemento del campione ha il parametro —
        /// la colonna viene scartata.
        /// </summary>
        private static Parameter ResolveAcrossSample(List<Element> sample, Document doc, ParameterScope scope, ElementId parameterId)
        {
            // An invalid id, which is also what SafeParameterId returns on failure, resolves to
            // nothing, so the column is skipped.
            if (parameterId == null || parameterId == ElementId.InvalidElementId) return null;

            foreach (Element e in sample)
            {
                // Type-scope columns read from the element's type. Elements with no type are
                // passed over and the next sample is tried.
                Element host = scope == ParameterScope.Instance ? e : TypeOf(doc, e);
                if (host == null) continue;

                Parameter p = ResolveParameter(host, parameterId);
                if (p == null || p.Definition == null || p.StorageType == StorageType.None) continue;

                return p;
            }
            return null;
        }

        private static Element TypeOf(Document doc, Element instance)
        {
            ElementId typeId = instance.GetTypeId();
            return typeId != ElementId.InvalidElementId ? doc.GetElement(typeId) : null;
        }

        private static Parameter ResolveParameter(Element host, ElementId parameterId)
        {
            // Negative ids are looked up as BuiltInParameter values. Non-negative ids name a
            // ParameterElement, and lookup goes through its Definition.
            long n = RevitCompat.IdValue(parameterId);
            if (n < 0)
            {
                BuiltInParameter bip;
                try { bip = (BuiltInParameter)n; }
                catch { return null; }
                try { return host.get_Parameter(bip); }
                catch { return null; }
            }
            try
            {
                // Parametro non built-in: si risolve tramite la Definition del ParameterElement.
                ParameterElement pe = host.Document.GetElement(parameterId) as ParameterElement;
                if (pe == null) return null;
                Definition definition = pe.GetDefinition();
                return definition != null ? host.get_Parameter(definition) : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// <see cref="ScheduleFieldType.Instance"/> → <see cref="ParameterScope.Instance"/>,
        /// <see cref="ScheduleFieldType.ElementType"/> → <see cref="ParameterScope.Type"/>, tutto il
        /// resto null (scartata per il Workbook).
        /// </summary>
        private static ParameterScope? ScopeOf(ScheduleField field)
        {
            try
            {
                // Only plain instance and type fields map to a scope. Every other field type, or a
                // failed read, counts as not a parameter.
                switch (field.FieldType)
                {
                    case ScheduleFieldType.Instance: return ParameterScope.Instance;
                    case ScheduleFieldType.ElementType: return ParameterScope.Type;
                    default: return null;
                }
            }
            catch
            {
                return null;
            }
        }

        private static ElementId SafeParameterId(ScheduleField field)
        {
            try { return field.ParameterId; }
            catch { return ElementId.InvalidElementId; }
        }

        private static string SafeHeading(ScheduleField field)
        {
            try
            {
                string heading = field.ColumnHeading;
                // A blank heading falls back to the field name, then to an empty string.
                if (!string.IsNullOrWhiteSpace(heading)) return heading;
                return field.GetName() ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        private static ElementId SafeCategoryId(ScheduleDefinition definition)
        {
            try { return definition.CategoryId; }
            catch { return ElementId.InvalidElementId; }
        }

        private static bool SafeIsItemized(ScheduleDefinition definition)
        {
            // On failure assumes itemized, so the schedule isn't flagged as grouped.
            try { return definition.IsItemized; }
            catch { return true; }
        }

        private static bool IsKeySchedule(ScheduleDefinition definition)
        {
            // On failure assumes not a key schedule and leaves the decision to the category and
            // column checks.
            try { return definition.IsKeySchedule; }
            catch { return false; }
        }
    }
}
