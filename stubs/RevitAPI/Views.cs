// Stand-in for the Revit API's views and schedules (Autodesk.Revit.DB). A view lists the elements
// it shows; a schedule shows the non-type elements of its category, and its table is computed from
// its visible fields over those elements.
namespace Autodesk.Revit.DB
{
    public class View : Element
    {
        private readonly List<ElementId> _shown = new List<ElementId>();

        public View(string name) : base(null, name) { }

        public bool IsTemplate { get; set; }

        public void Show(params Element[] elements) => _shown.AddRange(elements.Select(e => e.Id));

        internal virtual IEnumerable<Element> ShownElements() =>
            _shown.Select(Document.GetElement).Where(e => e != null);
    }

    public class ViewSchedule : View
    {
        public ViewSchedule(string name, ScheduleDefinition definition) : base(name)
        {
            Definition = definition;
        }

        public ScheduleDefinition Definition { get; }
        public bool IsTitleblockRevisionSchedule { get; set; }

        /// <summary>
        /// Every non-type element of the matching category is listed, with no schedule filters or
        /// phase applied. Revit schedules apply their filters and phase.
        /// </summary>
        internal override IEnumerable<Element> ShownElements() =>
            Document.Elements.Where(e => !(e is ElementType) && e.Category != null && e.Category.Id == Definition.CategoryId);

        public TableData GetTableData() => new TableData(this);

        public string GetCellText(SectionType sectionType, int row, int column)
        {
            if (sectionType == SectionType.Header) return row == 0 && column == 0 ? Name : "";
            var field = VisibleFields()[column];
            if (row == 0) return string.IsNullOrWhiteSpace(field.ColumnHeading) ? field.GetName() : field.ColumnHeading;

            Element element = ShownElements().ElementAt(row - 1);
            switch (field.FieldType)
            {
                case ScheduleFieldType.Instance: return ParameterOf(element, field.ParameterId)?.AsValueText() ?? "";
                case ScheduleFieldType.ElementType:
                    return ParameterOf(Document.GetElement(element.GetTypeId()), field.ParameterId)?.AsValueText() ?? "";
                // Calculated and combined-parameter fields come out empty in this stub, whereas
                // Revit shows the computed or combined values in those columns.
                default: return "";
            }
        }

        internal List<ScheduleField> VisibleFields() =>
            Definition.GetFieldOrder().Select(Definition.GetField).Where(f => !f.IsHidden).ToList();

        private Parameter ParameterOf(Element host, ElementId parameterId)
        {
            if (host == null) return null;
            if (parameterId.Value < 0) return host.get_Parameter((BuiltInParameter)parameterId.Value);
            return Document.GetElement(parameterId) is ParameterElement pe ? host.get_Parameter(pe.GetDefinition()) : null;
        }
    }

    public enum ScheduleFieldType { Instance, ElementType, CalculatedField, CombinedParameterField }

    public sealed class ScheduleFieldId
    {
        internal ScheduleFieldId(int index) { IntegerValue = index; }

        public int IntegerValue { get; }
    }

    public class ScheduleDefinition
    {
        private readonly List<ScheduleField> _fields = new List<ScheduleField>();

        /// <summary>A schedule of one category, or of several with InvalidElementId.</summary>
        public ScheduleDefinition(ElementId categoryId)
        {
            CategoryId = categoryId;
        }

        public ElementId CategoryId { get; }
        public bool IsKeySchedule { get; set; }
        public bool IsItemized { get; set; } = true;

        /// <summary>Adds a column: a parameter (a BuiltInParameter's negative id or a
        /// ParameterElement's id), or a field of another type with InvalidElementId.</summary>
        public ScheduleField AddField(ScheduleFieldType fieldType, ElementId parameterId, string name)
        {
            var field = new ScheduleField(fieldType, parameterId, name);
            _fields.Add(field);
            return field;
        }

        public IList<ScheduleFieldId> GetFieldOrder() => _fields.Select((_, i) => new ScheduleFieldId(i)).ToList();

        public ScheduleField GetField(ScheduleFieldId fieldId) => _fields[fieldId.IntegerValue];
    }

    public class ScheduleField
    {
        private readonly string _name;

        internal ScheduleField(ScheduleFieldType fieldType, ElementId parameterId, string name)
        {
            FieldType = fieldType;
            ParameterId = parameterId;
            _name = name;
            ColumnHeading = name;
        }

        public ScheduleFieldType FieldType { get; }
        public ElementId ParameterId { get; }
        public bool IsHidden { get; set; }
        public string ColumnHeading { get; set; }

        public string GetName() => _name;
    }

    public enum SectionType { Header, Body }

    public class TableData
    {
        private readonly ViewSchedule _schedule;

        internal TableData(ViewSchedule schedule) { _schedule = schedule; }

        public TableSectionData GetSectionData(SectionType sectionType) =>
            sectionType == SectionType.Header
                ? new TableSectionData(1, 1)
                : new TableSectionData(1 + _schedule.ShownElements().Count(), _schedule.VisibleFields().Count);
    }

    public class TableSectionData
    {
        internal TableSectionData(int rows, int columns)
        {
            NumberOfRows = rows;
            NumberOfColumns = columns;
        }

        public int NumberOfRows { get; }
        public int NumberOfColumns { get; }
    }
}
