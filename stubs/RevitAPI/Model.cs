// Stand-in for the Revit API (Autodesk.Revit.DB): a plain in-memory model holding categories,
// elements, types and their parameters, with transactions that really roll back. Revit itself is
// not rebuilt; only the members that the add-in, its example and its tests call are here.
using System.Globalization;

namespace Autodesk.Revit.DB
{
    public sealed class ElementId : IEquatable<ElementId>
    {
        public static readonly ElementId InvalidElementId = new ElementId(-1);

        public ElementId(long value) { Value = value; }
        public ElementId(BuiltInCategory category) : this((long)category) { }
        public ElementId(BuiltInParameter parameter) : this((long)parameter) { }

        public long Value { get; }

        public bool Equals(ElementId other) => other is not null && other.Value == Value;
        public override bool Equals(object obj) => Equals(obj as ElementId);
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value.ToString(CultureInfo.InvariantCulture);
        public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
    }

    public enum BuiltInCategory
    {
        INVALID = -1,
        OST_Walls = -2000011,
        OST_Windows = -2000014,
        OST_Doors = -2000023,
        OST_GenericAnnotation = -2000150,
    }

    public enum BuiltInParameter
    {
        INVALID = -1,
        ALL_MODEL_MARK = -1001203,
        ALL_MODEL_INSTANCE_COMMENTS = -1010106,
        ALL_MODEL_TYPE_COMMENTS = -1010103,
        WALL_BASE_CONSTRAINT = -1001107,
        CURVE_ELEM_LENGTH = -1004005,
        HOST_AREA_COMPUTED = -1012805,
        DOOR_WIDTH = -1001305,
    }

    public enum CategoryType { Model, Annotation, Internal }

    public sealed class Category
    {
        public Category(BuiltInCategory id, string name, CategoryType type)
        {
            Id = new ElementId(id);
            Name = name;
            CategoryType = type;
        }

        public ElementId Id { get; }
        public string Name { get; }
        public CategoryType CategoryType { get; }

        public static Category GetCategory(Document document, ElementId categoryId) =>
            document.Categories.FirstOrDefault(c => c.Id == categoryId);
    }

    public class ElementSet { }

    public class Document
    {
        private readonly List<Element> _elements = new List<Element>();
        private readonly Units _units = new Units();
        private long _nextId = 100000;
        private List<Action> _undo;

        public Document(string title, string pathName = "", bool isFamilyDocument = false)
        {
            Title = title;
            PathName = pathName;
            IsFamilyDocument = isFamilyDocument;
        }

        public string Title { get; }
        public string PathName { get; }
        public bool IsFamilyDocument { get; }
        public View ActiveView { get; set; }
        public bool IsModifiable => _undo != null;
        public List<Category> Categories { get; } = new List<Category>();
        internal IEnumerable<Element> Elements => _elements;

        public Units GetUnits() => _units;

        public Element GetElement(ElementId id) => id is null ? null : _elements.FirstOrDefault(e => e.Id == id);
        public Element GetElement(string uniqueId) => _elements.FirstOrDefault(e => e.UniqueId == uniqueId);

        public Category AddCategory(BuiltInCategory id, string name, CategoryType type = CategoryType.Model)
        {
            var category = new Category(id, name, type);
            Categories.Add(category);
            return category;
        }

        /// <summary>Puts a new element into the model (what creating it in Revit does).</summary>
        public T Add<T>(T element) where T : Element
        {
            element.Id = new ElementId(_nextId++);
            element.UniqueId = Guid.NewGuid().ToString("D") + "-" + element.Id.Value.ToString("x8", CultureInfo.InvariantCulture);
            element.Document = this;
            _elements.Add(element);
            return element;
        }

        public ICollection<ElementId> Delete(ElementId id)
        {
            var element = GetElement(id);
            if (element == null) return new List<ElementId>();
            int index = _elements.IndexOf(element);
            Record(() => _elements.Insert(index, element));
            _elements.Remove(element);
            return new List<ElementId> { id };
        }

        internal void Record(Action undo)
        {
            if (_undo == null)
                throw new Exceptions.ModificationOutsideTransactionException("Attempt to modify the model outside of a transaction.");
            _undo.Add(undo);
        }

        internal void BeginTransaction()
        {
            if (_undo != null) throw new InvalidOperationException("A transaction is already started.");
            _undo = new List<Action>();
        }

        internal void EndTransaction(bool rollBack)
        {
            if (rollBack)
                for (int i = _undo.Count - 1; i >= 0; i--) _undo[i]();
            _undo = null;
        }
    }

    public enum TransactionStatus { Uninitialized, Started, Committed, RolledBack }

    public class Transaction : IDisposable
    {
        private readonly Document _document;
        private TransactionStatus _status;

        public Transaction(Document document, string name)
        {
            _document = document;
        }

        public TransactionStatus Start()
        {
            _document.BeginTransaction();
            return _status = TransactionStatus.Started;
        }

        public TransactionStatus Commit() => End(false);
        public TransactionStatus RollBack() => End(true);

        private TransactionStatus End(bool rollBack)
        {
            if (_status != TransactionStatus.Started) throw new InvalidOperationException("The transaction is not started.");
            _document.EndTransaction(rollBack);
            return _status = rollBack ? TransactionStatus.RolledBack : TransactionStatus.Committed;
        }

        /// <summary>A transaction still open when disposed is rolled back, as in Revit.</summary>
        public void Dispose()
        {
            if (_status == TransactionStatus.Started) RollBack();
        }
    }

    public class Element
    {
        private readonly List<Parameter> _parameters = new List<Parameter>();
        private readonly ElementType _type;

        public Element(Category category, string name, ElementType type = null)
        {
            Category = category;
            Name = name;
            _type = type;
        }

        public ElementId Id { get; internal set; }
        public string UniqueId { get; internal set; }
        public Document Document { get; internal set; }
        public Category Category { get; }
        public string Name { get; set; }
        public IList<Parameter> Parameters => _parameters.AsReadOnly();

        public ElementId GetTypeId() => _type?.Id ?? ElementId.InvalidElementId;

        public Parameter get_Parameter(BuiltInParameter parameterId) =>
            _parameters.FirstOrDefault(p => p.Definition is InternalDefinition d && d.BuiltInParameter == parameterId);

        public Parameter get_Parameter(Guid guid) => _parameters.FirstOrDefault(p => p.IsShared && p.GUID == guid);

        public Parameter get_Parameter(Definition definition) => _parameters.FirstOrDefault(p => p.Definition == definition);

        public IList<Parameter> GetParameters(string name) => _parameters.Where(p => p.Definition.Name == name).ToList();

        /// <summary>Gives the element a parameter holding <paramref name="value"/> (internal units).</summary>
        public Parameter AddParameter(Definition definition, object value = null, bool isReadOnly = false)
        {
            var parameter = new Parameter(this, definition, value, isReadOnly);
            _parameters.Add(parameter);
            return parameter;
        }
    }

    public class ElementType : Element
    {
        public ElementType(Category category, string familyName, string name) : base(category, name)
        {
            FamilyName = familyName;
        }

        public string FamilyName { get; }
    }

    public class Material : Element
    {
        public Material(string name) : base(null, name) { }
    }

    public class Level : Element
    {
        public Level(string name) : base(null, name) { }
    }

    public class ParameterElement : Element
    {
        private readonly Definition _definition;

        public ParameterElement(Definition definition) : base(null, definition.Name)
        {
            _definition = definition;
        }

        public Definition GetDefinition() => _definition;
    }

    public enum StorageType { None, Integer, Double, String, ElementId }

    public abstract class Definition
    {
        private readonly ForgeTypeId _dataType;

        protected Definition(string name, StorageType storageType, ForgeTypeId dataType)
        {
            Name = name;
            StorageType = storageType;
            _dataType = dataType ?? new ForgeTypeId();
        }

        public string Name { get; }
        internal StorageType StorageType { get; }

        public ForgeTypeId GetDataType() => _dataType;
    }

    /// <summary>A parameter definition of the model: built-in, project or (with a Guid) shared.</summary>
    public sealed class InternalDefinition : Definition
    {
        public InternalDefinition(string name, StorageType storageType, ForgeTypeId dataType = null,
                                  BuiltInParameter builtInParameter = BuiltInParameter.INVALID, Guid sharedGuid = default)
            : base(name, storageType, dataType)
        {
            BuiltInParameter = builtInParameter;
            SharedGuid = sharedGuid;
        }

        public BuiltInParameter BuiltInParameter { get; }
        internal Guid SharedGuid { get; }
    }

    public class Parameter
    {
        private object _value;

        internal Parameter(Element element, Definition definition, object value, bool isReadOnly)
        {
            Element = element;
            Definition = definition;
            _value = value;
            IsReadOnly = isReadOnly;
        }

        public Element Element { get; }
        public Definition Definition { get; }
        public StorageType StorageType => Definition.StorageType;
        public bool IsReadOnly { get; }
        public Guid GUID => (Definition as InternalDefinition)?.SharedGuid ?? Guid.Empty;
        public bool IsShared => GUID != Guid.Empty;
        public bool HasValue => _value != null;

        public string AsString() => _value as string;
        public int AsInteger() => _value is int i ? i : 0;
        public double AsDouble() => _value is double d ? d : 0;
        public ElementId AsElementId() => _value as ElementId ?? ElementId.InvalidElementId;

        /// <summary>The project's display unit for this parameter's spec.</summary>
        public ForgeTypeId GetUnitTypeId()
        {
            if (StorageType != StorageType.Double)
                throw new InvalidOperationException("Only a number parameter has a unit.");
            return Element.Document.GetUnits().GetUnitTypeId(Definition.GetDataType());
        }

        public bool Set(string value) => Store(StorageType.String, value);
        public bool Set(int value) => Store(StorageType.Integer, value);
        public bool Set(double value) => Store(StorageType.Double, value);

        public bool Set(ElementId value)
        {
            if (value != ElementId.InvalidElementId && Element.Document.GetElement(value) == null)
                throw new Exceptions.ArgumentException("The element id does not name an element of this document.");
            return Store(StorageType.ElementId, value);
        }

        private bool Store(StorageType storageType, object value)
        {
            if (storageType != StorageType || IsReadOnly) return false;
            object old = _value;
            Element.Document.Record(() => _value = old);
            _value = value;
            return true;
        }

        /// <summary>The text Revit shows for the value, in display units (used by schedules).</summary>
        internal string AsValueText()
        {
            switch (StorageType)
            {
                case StorageType.String: return AsString() ?? "";
                case StorageType.Integer:
                    if (Definition.GetDataType() == SpecTypeId.Boolean.YesNo) return AsInteger() != 0 ? "Yes" : "No";
                    return AsInteger().ToString(CultureInfo.InvariantCulture);
                case StorageType.Double:
                    return UnitUtils.ConvertFromInternalUnits(AsDouble(), GetUnitTypeId()).ToString("0.###", CultureInfo.InvariantCulture);
                case StorageType.ElementId:
                    return Element.Document.GetElement(AsElementId())?.Name ?? "";
                default: return "";
            }
        }
    }

    public class FilteredElementCollector : IEnumerable<Element>
    {
        private IEnumerable<Element> _elements;

        public FilteredElementCollector(Document document)
        {
            _elements = document.Elements;
        }

        /// <summary>The elements that one view shows.</summary>
        public FilteredElementCollector(Document document, ElementId viewId)
        {
            _elements = ((View)document.GetElement(viewId)).ShownElements();
        }

        public FilteredElementCollector WhereElementIsNotElementType() => Where(e => !(e is ElementType));
        public FilteredElementCollector OfCategoryId(ElementId categoryId) => Where(e => e.Category?.Id == categoryId);
        public FilteredElementCollector OfClass(Type type) => Where(type.IsInstanceOfType);
        public FilteredElementCollector WherePasses(ElementMulticategoryFilter filter) =>
            Where(e => e.Category != null && filter.CategoryIds.Contains(e.Category.Id));

        public int GetElementCount() => _elements.Count();

        public IEnumerator<Element> GetEnumerator() => _elements.ToList().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

        private FilteredElementCollector Where(Func<Element, bool> predicate)
        {
            _elements = _elements.Where(predicate);
            return this;
        }
    }

    public class ElementMulticategoryFilter
    {
        public ElementMulticategoryFilter(ICollection<ElementId> categoryIds)
        {
            CategoryIds = categoryIds.ToList();
        }

        internal List<ElementId> CategoryIds { get; }
    }
}
