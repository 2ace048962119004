// Stand-in for the Revit API's Autodesk.Revit.DB.ExtensibleStorage: schemas registered for the
// session, entities whose field values round-trip through the elements, and the filter that finds
// elements carrying an entity of a schema.
namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public enum AccessLevel { Public }

    public class Schema
    {
        private static readonly Dictionary<Guid, Schema> Registry = new();

        internal Schema(Guid guid, string name, string documentation, AccessLevel read, AccessLevel write, IDictionary<string, Type> fields)
        {
            GUID = guid;
            SchemaName = name;
            Documentation = documentation;
            ReadAccessLevel = read;
            WriteAccessLevel = write;
            Fields = new Dictionary<string, Type>(fields);
        }

        public Guid GUID { get; }
        public string SchemaName { get; }
        public string Documentation { get; }
        public AccessLevel ReadAccessLevel { get; }
        public AccessLevel WriteAccessLevel { get; }
        internal IReadOnlyDictionary<string, Type> Fields { get; }

        /// <summary>The schema registered in this session under the guid, or null.</summary>
        public static Schema? Lookup(Guid guid)
        {
            lock (Registry) return Registry.GetValueOrDefault(guid);
        }

        internal static Schema Register(Schema schema)
        {
            lock (Registry)
            {
                if (!Registry.TryAdd(schema.GUID, schema))
                    throw new ArgumentException($"A schema with guid {schema.GUID} is already registered.");
                return schema;
            }
        }
    }

    public class SchemaBuilder
    {
        private readonly Guid _guid;
        private readonly Dictionary<string, Type> _fields = new();
        private string _name = "";
        private string _documentation = "";
        private AccessLevel _read = AccessLevel.Public, _write = AccessLevel.Public;

        public SchemaBuilder(Guid guid) => _guid = guid;

        /// <summary>
        /// Any name is accepted here, whereas Revit's SetSchemaName throws for a name that
        /// SchemaBuilder.AcceptableName rejects.
        /// </summary>
        public void SetSchemaName(string name) => _name = name;
        public void SetDocumentation(string documentation) => _documentation = documentation;
        public void SetReadAccessLevel(AccessLevel level) => _read = level;
        public void SetWriteAccessLevel(AccessLevel level) => _write = level;
        /// <summary>
        /// This returns nothing here, whereas Revit's AddSimpleField returns a FieldBuilder for the
        /// field's further settings.
        /// </summary>
        public void AddSimpleField(string fieldName, Type fieldType) => _fields.Add(fieldName, fieldType);

        /// <summary>Registers the schema in the session.</summary>
        public Schema Finish() => Schema.Register(new Schema(_guid, _name, _documentation, _read, _write, _fields));
    }

    /// <summary>Field values of one schema; an entity without a schema is invalid.</summary>
    public class Entity
    {
        private readonly Dictionary<string, object?> _values;

        public Entity() : this(null!) { }

        public Entity(Schema schema)
        {
            Schema = schema;
            _values = new Dictionary<string, object?>();
        }

        private Entity(Schema schema, Dictionary<string, object?> values)
        {
            Schema = schema;
            _values = new Dictionary<string, object?>(values);
        }

        public Schema Schema { get; }

        public bool IsValid() => Schema is not null;

        public void Set<T>(string fieldName, T value)
        {
            Field<T>(fieldName);
            _values[fieldName] = value;
        }

        public T Get<T>(string fieldName)
        {
            Field<T>(fieldName);
            return _values.TryGetValue(fieldName, out var value) ? (T)value! : default!;
        }

        internal Entity Copy() => new(Schema, _values);

        private void Field<T>(string fieldName)
        {
            if (Schema is null)
                throw new InvalidOperationException("The entity is not valid.");
            if (!Schema.Fields.TryGetValue(fieldName, out var type) || type != typeof(T))
                throw new ArgumentException($"Schema \"{Schema.SchemaName}\" has no field \"{fieldName}\" of type {typeof(T).Name}.");
        }
    }

    /// <summary>Passes elements that carry an entity of the schema.</summary>
    public class ExtensibleStorageFilter : ElementFilter
    {
        private readonly Guid _schemaGuid;

        public ExtensibleStorageFilter(Guid schemaGuid) => _schemaGuid = schemaGuid;

        internal override bool Passes(Element element) => element.HasEntity(_schemaGuid);
    }
}
