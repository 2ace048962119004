// Stand-in for the Revit API's Autodesk.Revit.DB document model: an in-memory document with an
// element store and value-equal ElementIds, elements with parameters, pins and extensible-storage
// entities, transactions and sub-transactions that undo every change they roll back, the
// filtered element collector, failure ids and unit conversion.
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Autodesk.Revit.DB
{
    public class ElementId : IEquatable<ElementId>
    {
        public ElementId(long value) => Value = value;

        public static ElementId InvalidElementId { get; } = new(-1);

        public long Value { get; }

        public bool Equals(ElementId? other) => other is not null && other.Value == Value;
        public override bool Equals(object? obj) => Equals(obj as ElementId);
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value.ToString();

        public static bool operator ==(ElementId? a, ElementId? b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ElementId? a, ElementId? b) => !(a == b);
    }

    /// <summary>An open Revit model: its elements, and the undo log of the open transaction.</summary>
    public class Document
    {
        private readonly SortedDictionary<long, Element> _elements = new();
        private readonly List<Action> _undo = new();
        private long _nextId = 1;

        /// <summary>
        /// Revit's Document has no public constructor; documents come from the application's open
        /// and create methods.
        /// </summary>
        public Document(string title) => Title = title;

        public string Title { get; }
        public bool IsLinked { get; init; }
        public bool IsReadOnly { get; init; }
        public bool IsFamilyDocument { get; init; }

        /// <summary>True while a transaction is open, the only time the model may change.</summary>
        public bool IsModifiable => OpenTransaction is not null;

        internal Transaction? OpenTransaction { get; set; }
        internal Stack<SubTransaction> OpenSubTransactions { get; } = new();
        internal IEnumerable<Element> Elements => _elements.Values;
        internal int UndoCount => _undo.Count;

        public Element? GetElement(ElementId id)
            => id is not null && _elements.TryGetValue(id.Value, out var element) ? element : null;

        /// <summary>Deletes one element; returns the ids deleted.</summary>
        public ICollection<ElementId> Delete(ElementId id) => Delete(new[] { id });

        /// <summary>Deletes every element or, when one id is not in the model, none.</summary>
        public ICollection<ElementId> Delete(ICollection<ElementId> ids)
        {
            AssertModifiable();
            var elements = ids.Select(id => GetElement(id) ?? throw new ArgumentException($"Element {id} is not in document '{Title}'.")).ToList();
            // Only the listed elements are removed and returned. Revit also deletes the elements
            // that depend on them and includes their ids in the result.
            foreach (var element in elements.Distinct()) Remove(element);
            return elements.Select(e => e.Id).Distinct().ToList();
        }

        /// <summary>
        /// Here this only checks that a transaction is open. Revit's Regenerate also brings
        /// geometry and dependent elements up to date.
        /// </summary>
        public void Regenerate() => AssertModifiable();

        internal void AssertModifiable()
        {
            if (!IsModifiable)
                throw new InvalidOperationException($"Document '{Title}' can not be modified outside of an open transaction.");
        }

        /// <summary>Records how to undo a change; changes need an open transaction.</summary>
        internal void Change(Action undo)
        {
            AssertModifiable();
            _undo.Add(undo);
        }

        internal ElementId Add(Element element)
        {
            var id = new ElementId(_nextId++);
            _elements[id.Value] = element;
            // Elements set up before any transaction (the model as opened) have nothing to undo.
            if (IsModifiable) _undo.Add(() => { _elements.Remove(id.Value); element.IsValidObject = false; });
            return id;
        }

        private void Remove(Element element)
        {
            _elements.Remove(element.Id.Value);
            element.IsValidObject = false;
            _undo.Add(() => { _elements[element.Id.Value] = element; element.IsValidObject = true; });
        }

        /// <summary>Undoes the changes recorded after <paramref name="mark"/>, latest first.</summary>
        internal void RollBackTo(int mark)
        {
            for (int i = _undo.Count - 1; i >= mark; i--) _undo[i]();
            _undo.RemoveRange(mark, _undo.Count - mark);
        }

        internal void ClearUndo() => _undo.Clear();

        public override string ToString() => Title;
    }

    /// <summary>
    /// Only two of Revit's many built-in parameters exist here.
    /// </summary>
    public enum BuiltInParameter { ALL_MODEL_MARK, MATERIAL_ID_PARAM }

    public enum StorageType { String, ElementId }

    public class Element
    {
        private readonly Dictionary<BuiltInParameter, Parameter> _parameters = new();
        private readonly Dictionary<Guid, Entity> _entities = new();
        private string _name;
        private bool _pinned;

        /// <summary>Adds a new element to the document (a host such as a DirectShape, when used as is).</summary>
        public Element(Document document, string name = "")
        {
            Document = document;
            _name = name;
            // Creating an element here needs no open transaction. Revit's Element has no public
            // constructor, and Revit makes its elements through creation methods inside a
            // transaction.
            Id = document.Add(this);
        }

        public Document Document { get; }
        public ElementId Id { get; }

        /// <summary>False once the element is deleted (or its creation rolled back).</summary>
        public bool IsValidObject { get; internal set; } = true;

        /// <summary>Types of one class may not share a name.</summary>
        protected virtual bool UniqueName => false;

        public string Name
        {
            get => _name;
            set
            {
                if (UniqueName && Document.Elements.Any(e => e != this && e.GetType() == GetType() && e.Name == value))
                    throw new ArgumentException($"The name \"{value}\" is already in use.");
                var old = _name;
                Document.Change(() => _name = old);
                _name = value;
            }
        }

        public bool Pinned
        {
            get => _pinned;
            set
            {
                var old = _pinned;
                Document.Change(() => _pinned = old);
                _pinned = value;
            }
        }

        public Parameter? get_Parameter(BuiltInParameter parameterId)
            => _parameters.TryGetValue(parameterId, out var parameter) ? parameter : null;

        public Parameter? LookupParameter(string name) => _parameters.Values.FirstOrDefault(p => p.Name == name);

        protected void AddParameter(BuiltInParameter id, string name, StorageType storageType, object? value)
            => _parameters[id] = new Parameter(this, name, storageType, value);

        /// <summary>A copy of the entity of that schema, or an invalid entity when there is none.</summary>
        public Entity GetEntity(Schema schema)
            => _entities.TryGetValue(schema.GUID, out var entity) ? entity.Copy() : new Entity();

        public void SetEntity(Entity entity)
        {
            var guid = entity.Schema.GUID;
            var old = _entities.GetValueOrDefault(guid);
            Document.Change(() => Restore(guid, old));
            _entities[guid] = entity.Copy();
        }

        public bool DeleteEntity(Schema schema)
        {
            if (!_entities.TryGetValue(schema.GUID, out var old)) return false;
            Document.Change(() => Restore(schema.GUID, old));
            return _entities.Remove(schema.GUID);
        }

        internal bool HasEntity(Guid schemaGuid) => _entities.ContainsKey(schemaGuid);

        private void Restore(Guid guid, Entity? entity)
        {
            if (entity is null) _entities.Remove(guid); else _entities[guid] = entity;
        }

        public override string ToString() => $"{GetType().Name} {Id} \"{Name}\"";
    }

    public class Material : Element
    {
        /// <summary>
        /// Revit makes materials through Material.Create, not a public constructor.
        /// </summary>
        public Material(Document document, string name) : base(document, name) { }
    }

    public class Parameter
    {
        private object? _value;

        internal Parameter(Element element, string name, StorageType storageType, object? value)
        {
            Element = element;
            Name = name;
            StorageType = storageType;
            _value = value;
        }

        public Element Element { get; }
        public string Name { get; }
        public StorageType StorageType { get; }
        public bool IsReadOnly { get; init; }

        public string? AsString() => _value as string;
        public ElementId AsElementId() => _value as ElementId ?? ElementId.InvalidElementId;

        public bool Set(string value) => Store(StorageType.String, value);
        public bool Set(ElementId value) => Store(StorageType.ElementId, value);

        private bool Store(StorageType type, object value)
        {
            if (IsReadOnly || type != StorageType) return false;
            var old = _value;
            Element.Document.Change(() => _value = old);
            _value = value;
            return true;
        }
    }

    public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed }

    /// <summary>One undoable unit of changes; disposing it while started rolls it back.</summary>
    public class Transaction : IDisposable
    {
        private readonly Document _document;
        private TransactionStatus _status = TransactionStatus.Uninitialized;

        public Transaction(Document document, string name)
        {
            _document = document;
            Name = name;
        }

        public string Name { get; }

        public TransactionStatus Start()
        {
            if (_document.IsModifiable)
                throw new InvalidOperationException($"Document '{_document.Title}' already has an open transaction.");
            _document.OpenTransaction = this;
            return _status = TransactionStatus.Started;
        }

        public TransactionStatus Commit()
        {
            AssertInnermost();
            // Commit here only drops the undo log. Revit's Commit also regenerates the model and
            // runs failure processing, which can end the transaction rolled back instead.
            _document.ClearUndo();
            return End(TransactionStatus.Committed);
        }

        public TransactionStatus RollBack()
        {
            AssertInnermost();
            _document.RollBackTo(0);
            return End(TransactionStatus.RolledBack);
        }

        public void Dispose()
        {
            if (_status == TransactionStatus.Started) RollBack();
        }

        private void AssertInnermost()
        {
            if (_status != TransactionStatus.Started || _document.OpenSubTransactions.Count > 0)
                throw new InvalidOperationException($"Transaction '{Name}' is not started or a sub-transaction is still open.");
        }

        private TransactionStatus End(TransactionStatus status)
        {
            _document.OpenTransaction = null;
            return _status = status;
        }
    }

    /// <summary>A nested undoable unit inside the open transaction.</summary>
    public class SubTransaction : IDisposable
    {
        private readonly Document _document;
        private TransactionStatus _status = TransactionStatus.Uninitialized;
        private int _mark;

        public SubTransaction(Document document) => _document = document;

        public TransactionStatus Start()
        {
            if (!_document.IsModifiable)
                throw new InvalidOperationException("A sub-transaction can only be started inside an open transaction.");
            _mark = _document.UndoCount;
            _document.OpenSubTransactions.Push(this);
            return _status = TransactionStatus.Started;
        }

        public TransactionStatus Commit()
        {
            AssertInnermost();
            return End(TransactionStatus.Committed);
        }

        public TransactionStatus RollBack()
        {
            AssertInnermost();
            _document.RollBackTo(_mark);
            return End(TransactionStatus.RolledBack);
        }

        public bool HasStarted() => _status != TransactionStatus.Uninitialized;
        public bool HasEnded() => _status is TransactionStatus.Committed or TransactionStatus.RolledBack;

        public void Dispose()
        {
            if (_status == TransactionStatus.Started) RollBack();
        }

        private void AssertInnermost()
        {
            if (_status != TransactionStatus.Started || _document.OpenSubTransactions.Peek() != this)
                throw new InvalidOperationException("The sub-transaction is not the innermost one started.");
        }

        private TransactionStatus End(TransactionStatus status)
        {
            _document.OpenSubTransactions.Pop();
            return _status = status;
        }
    }

    public abstract class ElementFilter
    {
        internal abstract bool Passes(Element element);
    }

    /// <summary>The elements of a document that pass every filter added, in id order.</summary>
    public class FilteredElementCollector : IEnumerable<Element>
    {
        private readonly Document _document;
        private readonly List<Func<Element, bool>> _filters = new();

        public FilteredElementCollector(Document document) => _document = document;

        public FilteredElementCollector OfClass(Type type)
        {
            _filters.Add(type.IsInstanceOfType);
            return this;
        }

        public FilteredElementCollector WherePasses(ElementFilter filter)
        {
            _filters.Add(filter.Passes);
            return this;
        }

        /// <summary>
        /// With no filter added, iterating here yields every element, whereas Revit's collector
        /// throws until at least one filter is applied.
        /// </summary>
        public IEnumerator<Element> GetEnumerator()
            => _document.Elements.Where(e => _filters.All(f => f(e))).ToList().GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class FailureDefinitionId
    {
    }

    public static class BuiltInFailures
    {
        public static class GeneralFailures
        {
            public static FailureDefinitionId DuplicateValue { get; } = new();
        }
    }

    /// <summary>A unit; internal lengths are feet.</summary>
    public class ForgeTypeId
    {
        internal ForgeTypeId(double perFoot) => PerFoot = perFoot;

        internal double PerFoot { get; }
    }

    public static class UnitTypeId
    {
        public static ForgeTypeId Millimeters { get; } = new(304.8);
    }

    public static class UnitUtils
    {
        public static double ConvertFromInternalUnits(double value, ForgeTypeId unitTypeId) => value * unitTypeId.PerFoot;
    }
}
