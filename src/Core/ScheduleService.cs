using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace ParameterExchange.Core
{
    /// <summary>
    /// Un view schedule del documento corrente (non template, non schedule di revisioni del
    /// cartiglio), con il minimo che serve per mostrarlo in lista.
    /// </summary>
    public sealed class ScheduleInfo
    {
        public long Id { get; set; }

        /// <summary>Element.Name — lo stesso nome mostrato in Project Browser → Schedules.</summary>
        public string Name { get; set; }

        /// <summary>Nome della categoria dello schedule, o "Multi-category" se non ne ha una
        /// sola.</summary>
        public string CategoryName { get; set; }

        /// <summary>False = schedule raggruppato (non una riga per elemento).</summary>
        public bool IsItemized { get; set; }

        public bool IsKeySchedule { get; set; }

        /// <summary>Numero di colonne visibili (non nascoste) nel Definition.</summary>
        public int VisibleFieldCount { get; set; }

        /// <summary>Una riga riassuntiva per la lista/combo: categoria · conteggio colonne ·
        /// eventuali "key schedule"/"grouped".</summary>
        public string Summary
        {
            get
            {
                // A blank CategoryName is left out. Example output: "Walls · 1 column · grouped".
                List<string> parts = new List<string>();
                if (!string.IsNullOrEmpty(CategoryName)) parts.Add(CategoryName);
                parts.Add(VisibleFieldCount + (VisibleFieldCount == 1 ? " column" : " columns"));
                if (IsKeySchedule) parts.Add("key schedule");
                if (!IsItemized) parts.Add("grouped");
                return string.Join(" · ", parts.ToArray());
            }
        }

        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>
    /// Una colonna visibile del Definition di uno schedule, nell'ordine di
    /// <see cref="ScheduleService.GetVisibleFields"/>.
    /// </summary>
    public sealed class ScheduleFieldInfo
    {
        /// <summary>Intestazione della colonna (ScheduleField.ColumnHeading, o il nome del campo se
        /// vuota).</summary>
        public string ColumnHeading { get; set; }

        /// <summary>Nome del campo (ScheduleField.GetName()).</summary>
        public string FieldName { get; set; }

        public bool IsCalculated { get; set; }
        public bool IsCombinedParameter { get; set; }
    }

    /// <summary>
    /// Elenca gli schedule del documento e risolve un Id scelto nel <see cref="ViewSchedule"/> Revit.
    /// </summary>
    public static class ScheduleService
    {
        /// <summary>
        /// Tutti i view schedule del documento, esclusi template e schedule di revisioni del
        /// cartiglio, ordinati per nome. <see cref="ScheduleInfo.Id"/> serve a <see cref="Resolve"/>.
        /// </summary>
        public static List<ScheduleInfo> GetSchedules(Document doc)
        {
            if (doc == null) throw new System.ArgumentNullException("doc");

            List<ScheduleInfo> result = new List<ScheduleInfo>();
            // Every ViewSchedule element is collected here; templates and titleblock revision
            // schedules are filtered out below.
            foreach (ViewSchedule vs in new FilteredElementCollector(doc).OfClass(typeof(ViewSchedule)).Cast<ViewSchedule>())
            {
                // A throw while reading one schedule drops only that schedule from the list.
                try
                {
                    // Template e schedule di revisioni del cartiglio non vanno offerti.
                    if (vs.IsTemplate) continue;
                    if (vs.IsTitleblockRevisionSchedule) continue;

                    ScheduleDefinition def = vs.Definition;
                    if (def == null) continue;

                    result.Add(new ScheduleInfo
                    {
                        Id = RevitCompat.IdValue(vs.Id),
                        Name = vs.Name,
                        CategoryName = DescribeCategory(doc, def),
                        IsItemized = def.IsItemized,
                        IsKeySchedule = def.IsKeySchedule,
                        VisibleFieldCount = CountVisibleFields(def),
                    });
                }
                catch
                {
                    // uno schedule illeggibile non deve fare fallire l'intera lista.
                }
            }

            // Sorted by name, ignoring case under the current culture.
            return result.OrderBy(s => s.Name, System.StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        /// <summary>
        /// Risolve un Element Id restituito da <see cref="GetSchedules"/>. Torna null se l'elemento
        /// non esiste o non è più uno schedule.
        /// </summary>
        public static ViewSchedule Resolve(Document doc, long id)
        {
            if (doc == null) return null;
            try
            {
                // A deleted element, an element that isn't a schedule, or a failed lookup all give
                // null.
                return doc.GetElement(RevitCompat.MakeId(id)) as ViewSchedule;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Le colonne visibili del Definition dello schedule, nell'ordine dei campi, saltando quelle
        /// nascoste e quelle illeggibili.
        /// </summary>
        public static List<ScheduleFieldInfo> GetVisibleFields(ViewSchedule schedule)
        {
            List<ScheduleFieldInfo> result = new List<ScheduleFieldInfo>();
            if (schedule == null) return result;

            ScheduleDefinition def;
            try
            {
                def = schedule.Definition;
            }
            catch
            {
                return result;
            }
            if (def == null) return result;

            foreach (ScheduleFieldId fieldId in def.GetFieldOrder())
            {
                try
                {
                    ScheduleField f = def.GetField(fieldId);
                    // Hidden and null fields are skipped by the same rule CountVisibleFields uses.
                    if (f == null || f.IsHidden) continue;

                    string heading = f.ColumnHeading;
                    // A blank heading falls back to the field name. The extractor compares these
                    // headings against body cells to spot heading rows.
                    if (string.IsNullOrWhiteSpace(heading)) heading = f.GetName();

                    result.Add(new ScheduleFieldInfo
                    {
                        ColumnHeading = heading ?? string.Empty,
                        FieldName = SafeFieldName(f),
                        IsCalculated = f.FieldType == ScheduleFieldType.CalculatedField,
                        IsCombinedParameter = f.FieldType == ScheduleFieldType.CombinedParameterField,
                    });
                }
                catch
                {
                    // colonna illeggibile: salta.
                }
            }

            return result;
        }

        /// <summary>
        /// Conta le colonne visibili (non nascoste) del Definition.
        /// </summary>
        private static int CountVisibleFields(ScheduleDefinition definition)
        {
            int count = 0;
            try
            {
                // If a field read throws, counting stops there and the partial count is returned.
                foreach (ScheduleFieldId fieldId in definition.GetFieldOrder())
                {
                    ScheduleField f = definition.GetField(fieldId);
                    if (f != null && !f.IsHidden) count++;
                }
            }
            catch
            {
                // conteggio best-effort: restituisce quanto contato finora.
            }
            return count;
        }

        private static string SafeFieldName(ScheduleField field)
        {
            try { return field.GetName() ?? string.Empty; }
            catch { return string.Empty; }
        }

        private static string DescribeCategory(Document doc, ScheduleDefinition definition)
        {
            try
            {
                ElementId catId = definition.CategoryId;
                // No single category gives "Multi-category". A failed read gives an empty name,
                // which Summary leaves out.
                if (catId == null || catId == ElementId.InvalidElementId) return "Multi-category";
                Category cat = Category.GetCategory(doc, catId);
                return cat != null ? cat.Name : "Multi-category";
            }
            catch
            {
                return string.Empty;
            }
        }
    }
}
