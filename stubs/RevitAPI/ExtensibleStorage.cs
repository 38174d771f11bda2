// Stand-in of the host's API (RevitAPI): extensible storage. Schemas are registered by GUID for
// the session; entities are kept on elements and written inside transactions.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public enum AccessLevel { Public, Vendor, Application, Document }

    public enum ContainerType { Simple, Array, Map }

    public class Field
    {
        internal Field(Schema schema, string name, ContainerType container, Type valueType, Type keyType)
        {
            Schema = schema; FieldName = name; ContainerType = container; ValueType = valueType; KeyType = keyType;
        }

        public Schema Schema { get; }
        public string FieldName { get; }
        public ContainerType ContainerType { get; }
        public Type ValueType { get; }
        public Type KeyType { get; }
    }

    public class Schema
    {
        private static readonly Dictionary<Guid, Schema> Registered = new Dictionary<Guid, Schema>();
        private readonly List<Field> fields = new List<Field>();

        internal Schema(Guid guid) { GUID = guid; }

        public Guid GUID { get; }

        public static Schema Lookup(Guid guid)
        {
            lock (Registered) { Schema schema; return Registered.TryGetValue(guid, out schema) ? schema : null; }
        }

        public Field GetField(string fieldName) { return fields.FirstOrDefault(f => f.FieldName == fieldName); }

        internal void Add(Field field) { fields.Add(field); }

        internal static Schema Register(Schema schema)
        {
            lock (Registered)
            {
                if (Registered.ContainsKey(schema.GUID))
                    throw new Exceptions.ArgumentException("A schema with this GUID already exists.");
                Registered[schema.GUID] = schema;
                return schema;
            }
        }
    }

    public class SchemaBuilder
    {
        private readonly Guid guid;
        private readonly List<Tuple<string, ContainerType, Type, Type>> fields = new List<Tuple<string, ContainerType, Type, Type>>();

        public SchemaBuilder(Guid guid) { this.guid = guid; }

        /// <summary>
        /// These setters ignore their argument in this stub. The host records the name,
        /// documentation and read and write access levels on the schema it builds.
        /// </summary>
        public SchemaBuilder SetSchemaName(string schemaName) { return this; }
        public SchemaBuilder SetDocumentation(string documentation) { return this; }
        public SchemaBuilder SetReadAccessLevel(AccessLevel level) { return this; }
        public SchemaBuilder SetWriteAccessLevel(AccessLevel level) { return this; }

        /// <summary>
        /// Returns nothing in this stub. The host's field adders return a builder that sets the
        /// field's spec and documentation.
        /// </summary>
        public void AddSimpleField(string fieldName, Type fieldType) { Add(fieldName, ContainerType.Simple, fieldType, null); }
        public void AddArrayField(string fieldName, Type fieldType) { Add(fieldName, ContainerType.Array, fieldType, null); }
        public void AddMapField(string fieldName, Type keyType, Type valueType) { Add(fieldName, ContainerType.Map, valueType, keyType); }

        private void Add(string fieldName, ContainerType container, Type valueType, Type keyType)
        {
            if (fields.Any(f => f.Item1 == fieldName)) throw new Exceptions.ArgumentException("The field already exists.");
            fields.Add(Tuple.Create(fieldName, container, valueType, keyType));
        }

        public Schema Finish()
        {
            var schema = new Schema(guid);
            foreach (var f in fields) schema.Add(new Field(schema, f.Item1, f.Item2, f.Item3, f.Item4));
            return Schema.Register(schema);
        }
    }

    public class Entity
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public Entity() { }
        public Entity(Schema schema) { Schema = schema; }
        public Entity(Entity other) { Schema = other.Schema; values = new Dictionary<string, object>(other.values); }

        public Schema Schema { get; }
        public bool IsValid() { return Schema != null; }

        public void Set<FieldType>(Field field, FieldType value)
        {
            Check(field);
            values[field.FieldName] = Copy(value);
        }

        public void Set<FieldType>(string fieldName, FieldType value) { Set(Require(fieldName), value); }

        public FieldType Get<FieldType>(Field field)
        {
            Check(field);
            object value;
            if (values.TryGetValue(field.FieldName, out value)) return (FieldType)Copy(value);
            if (field.ContainerType == ContainerType.Array) return (FieldType)(object)CreateList(field.ValueType);
            if (field.ContainerType == ContainerType.Map) return (FieldType)(object)CreateMap(field.KeyType, field.ValueType);
            return field.ValueType == typeof(string) ? (FieldType)(object)"" : default(FieldType);
        }

        public FieldType Get<FieldType>(string fieldName) { return Get<FieldType>(Require(fieldName)); }

        private Field Require(string fieldName)
        {
            var field = Schema?.GetField(fieldName);
            if (field == null) throw new Exceptions.ArgumentException("The schema has no field " + fieldName + ".");
            return field;
        }

        private void Check(Field field)
        {
            if (Schema == null || field == null || field.Schema != Schema)
                throw new Exceptions.ArgumentException("The field does not belong to this entity's schema.");
        }

        /// <summary>Containers are copied in and out, so later edits of the caller's list do not reach the element.</summary>
        private static object Copy(object value)
        {
            var type = value?.GetType();
            if (type == null || !type.IsGenericType) return value;
            var arguments = type.GetGenericArguments();
            if (arguments.Length == 1 && value is System.Collections.IEnumerable list)
            {
                var copy = CreateList(arguments[0]);
                foreach (var item in list) copy.Add(item);
                return copy;
            }
            if (arguments.Length == 2 && value is System.Collections.IDictionary map)
            {
                var copy = CreateMap(arguments[0], arguments[1]);
                foreach (System.Collections.DictionaryEntry item in map) copy.Add(item.Key, item.Value);
                return copy;
            }
            return value;
        }

        private static System.Collections.IList CreateList(Type item)
        {
            return (System.Collections.IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(item));
        }

        private static System.Collections.IDictionary CreateMap(Type key, Type value)
        {
            return (System.Collections.IDictionary)Activator.CreateInstance(typeof(Dictionary<,>).MakeGenericType(key, value));
        }
    }
}

namespace Autodesk.Revit.DB
{
    using Autodesk.Revit.DB.ExtensibleStorage;

    public partial class Element
    {
        private Dictionary<Guid, Entity> entities = new Dictionary<Guid, Entity>();

        public Entity GetEntity(Schema schema)
        {
            Entity entity;
            return schema != null && entities.TryGetValue(schema.GUID, out entity) ? new Entity(entity) : new Entity();
        }

        public void SetEntity(Entity entity)
        {
            if (entity == null || !entity.IsValid()) throw new Exceptions.ArgumentException("The entity is not valid.");
            var key = entity.Schema.GUID;
            Entity old;
            var had = entities.TryGetValue(key, out old);
            Document.Change(this, () => { if (had) entities[key] = old; else entities.Remove(key); });
            entities[key] = new Entity(entity);
        }


        public IList<Guid> GetEntitySchemaGuids() { return entities.Keys.ToList(); }
    }
}
