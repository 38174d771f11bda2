// Stand-in of the host's API (RevitAPI): elements, their parameters and categories.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Element
    {
        private List<Parameter> parameters = new List<Parameter>();
        private string name = "";

        public Document Document { get; internal set; }
        public ElementId Id { get; internal set; }
        public string UniqueId { get; internal set; }
        public bool IsValidObject { get; internal set; } = true;
        public Category Category { get; internal set; }

        public virtual string Name
        {
            get { return name; }
            set { var old = name; Document?.Change(this, () => name = old); name = value ?? ""; }
        }

        /// <summary>Sets the name while the element is built (no undo step).</summary>
        internal void InitName(string value) { name = value ?? ""; }

        private IEnumerable<Parameter> AllParameters { get { return parameters.Concat(BoundParameters()); } }

        public ParameterSet Parameters { get { return new ParameterSet(AllParameters); } }

        public Parameter LookupParameter(string name)
        {
            return AllParameters.FirstOrDefault(p => p.Definition.Name == name);
        }

        public Parameter get_Parameter(BuiltInParameter parameterId)
        {
            return parameters.FirstOrDefault(p => p.BuiltIn == parameterId && parameterId != BuiltInParameter.INVALID);
        }

        public Parameter get_Parameter(Definition definition)
        {
            return definition == null ? null : AllParameters.FirstOrDefault(p => p.Definition.Matches(definition));
        }

        public Parameter get_Parameter(Guid guid)
        {
            return AllParameters.FirstOrDefault(p => p.IsShared && p.GUID == guid);
        }

        internal Parameter AddParameter(Parameter parameter)
        {
            parameter.Element = this;
            parameters.Add(parameter);
            return parameter;
        }


        /// <summary>
        /// Gives a cloned element its own copies of the stored and bound parameters and stored
        /// entities (the classes that are cloned, types and annotations, have no computed parameters).
        /// </summary>
        private void ResetParametersFrom(Element source)
        {
            parameters = source.parameters.Where(p => !p.IsComputed).Select(p => p.CopyFor(this)).ToList();
            boundParameters = source.boundParameters.ToDictionary(p => p.Key, p => p.Value.CopyFor(this));
            entities = new Dictionary<Guid, ExtensibleStorage.Entity>(source.entities);
        }

        /// <summary>True when deleting <paramref name="other"/> must delete this element too.</summary>
        internal virtual bool DependsOn(Element other) { return false; }

        public override string ToString() { return GetType().Name + " " + Id; }
    }

    public class ParameterSet : IEnumerable
    {
        private readonly List<Parameter> items;
        internal ParameterSet(IEnumerable<Parameter> items) { this.items = items.ToList(); }
        public int Size { get { return items.Count; } }
        public bool IsEmpty { get { return items.Count == 0; } }
        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
    }

    public enum StorageType
    {
        None,
        Integer,
        Double,
        String,
        ElementId
    }

    public abstract class Definition
    {
        internal Definition(string name, ForgeTypeId dataType) { Name = name; DataType = dataType ?? new ForgeTypeId(""); }
        internal ForgeTypeId DataType { get; }
        public string Name { get; }
        public ForgeTypeId GetDataType() { return DataType; }
        /// <summary>
        /// Two definitions with the same name match here even when they are different objects, so
        /// get_Parameter(Definition) can return another definition's parameter; Revit matches the
        /// definition itself.
        /// </summary>
        internal virtual bool Matches(Definition other) { return ReferenceEquals(this, other) || other.Name == Name; }
    }

    public class InternalDefinition : Definition
    {
        internal InternalDefinition(string name, ForgeTypeId dataType, BuiltInParameter builtIn = BuiltInParameter.INVALID)
            : base(name, dataType) { BuiltInParameter = builtIn; }
        public BuiltInParameter BuiltInParameter { get; }
    }

    /// <summary>
    /// One value of an element. A stored parameter keeps its value; a computed one reads and writes
    /// the element's own state through the given accessors.
    /// </summary>
    public class Parameter
    {
        private object stored;
        private bool hasValue;
        private readonly Func<object> read;
        private readonly Action<object> write;

        internal Parameter(Definition definition, StorageType storageType, object value = null,
            BuiltInParameter builtIn = BuiltInParameter.INVALID, Guid? guid = null, ElementId id = null,
            Func<object> read = null, Action<object> write = null, bool readOnly = false)
        {
            Definition = definition;
            StorageType = storageType;
            BuiltIn = builtIn;
            GUID = guid ?? Guid.Empty;
            Id = id ?? (builtIn != BuiltInParameter.INVALID ? new ElementId(builtIn) : ElementId.InvalidElementId);
            this.read = read;
            this.write = write;
            IsReadOnly = readOnly;
            stored = value;
            hasValue = value != null;
        }

        public Definition Definition { get; }
        public Element Element { get; internal set; }
        public StorageType StorageType { get; }
        public ElementId Id { get; }
        public bool IsReadOnly { get; internal set; }
        public bool IsShared { get { return GUID != Guid.Empty; } }
        public Guid GUID { get; }
        internal BuiltInParameter BuiltIn { get; }
        public bool HasValue { get { return read != null ? read() != null : hasValue; } }

        internal object Raw { get { return read != null ? read() : stored; } }
        internal bool IsComputed { get { return read != null; } }

        internal Parameter CopyFor(Element owner)
        {
            var copy = (Parameter)MemberwiseClone();
            copy.Element = owner;
            return copy;
        }

        public string AsString() { return StorageType == StorageType.String ? (string)Raw : null; }
        public int AsInteger() { return StorageType == StorageType.Integer && Raw != null ? Convert.ToInt32(Raw) : 0; }
        public double AsDouble() { return StorageType == StorageType.Double && Raw != null ? Convert.ToDouble(Raw) : 0; }

        public ElementId AsElementId()
        {
            return StorageType == StorageType.ElementId ? (Raw as ElementId ?? ElementId.InvalidElementId) : null;
        }

        /// <summary>The display form: lengths in millimetres, other values as they are stored.</summary>
        public string AsValueString()
        {
            var value = Raw;
            if (value == null) return StorageType == StorageType.String ? "" : null;
            if (StorageType == StorageType.Double)
            {
                var number = Convert.ToDouble(value);
                // Lengths are always shown in millimetres with two decimals, and other doubles as
                // bare numbers, whatever the document's units; Revit formats by the project's unit
                // settings. For example, a stored length of 1.0 feet becomes 304.8 and prints as
                // "304.8 mm".
                if (Definition.DataType.Equals(SpecTypeId.Length)) number *= 304.8;
                return Math.Round(number, 2).ToString(System.Globalization.CultureInfo.InvariantCulture)
                    + (Definition.DataType.Equals(SpecTypeId.Length) ? " mm" : "");
            }
            if (StorageType == StorageType.ElementId)
            {
                var element = Element?.Document?.GetElement((ElementId)value);
                return element != null ? element.Name : "";
            }
            return Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
        }

        public bool Set(string value) { return StorageType == StorageType.String && Assign(value ?? ""); }
        public bool Set(int value) { return StorageType == StorageType.Integer && Assign(value); }
        public bool Set(double value) { return StorageType == StorageType.Double && Assign(value); }
        public bool Set(ElementId value) { return StorageType == StorageType.ElementId && Assign(value); }

        private bool Assign(object value)
        {
            if (IsReadOnly) throw new Exceptions.InvalidOperationException("The parameter is read-only.");
            var document = Element?.Document;
            if (write != null)
            {
                document?.RequireTransaction();
                write(value);
                return true;
            }
            var oldValue = stored;
            var oldHas = hasValue;
            document?.Change(Element, () => { stored = oldValue; hasValue = oldHas; });
            stored = value;
            hasValue = true;
            return true;
        }
    }

    public class ForgeTypeId : IEquatable<ForgeTypeId>
    {
        public ForgeTypeId(string typeId) { TypeId = typeId ?? ""; }
        public string TypeId { get; }
        public bool Equals(ForgeTypeId other) { return other != null && other.TypeId == TypeId; }
        public override bool Equals(object obj) { return Equals(obj as ForgeTypeId); }
        public override int GetHashCode() { return TypeId.GetHashCode(); }
    }

    public static class SpecTypeId
    {
        public static ForgeTypeId Length { get; } = new ForgeTypeId("spec:length");

        public static class String
        {
            public static ForgeTypeId Text { get; } = new ForgeTypeId("spec:string.text");
        }
    }

    public class Category
    {
        private static readonly Dictionary<BuiltInCategory, string> Names = new Dictionary<BuiltInCategory, string>
        {
            { BuiltInCategory.OST_CableTray, "Cable Trays" },
            { BuiltInCategory.OST_Conduit, "Conduits" },
            { BuiltInCategory.OST_Dimensions, "Dimensions" },
            { BuiltInCategory.OST_DuctCurves, "Ducts" },
            { BuiltInCategory.OST_Floors, "Floors" },
            { BuiltInCategory.OST_GenericAnnotation, "Generic Annotations" },
            { BuiltInCategory.OST_GenericModel, "Generic Models" },
            { BuiltInCategory.OST_PipeCurves, "Pipes" },
            { BuiltInCategory.OST_TitleBlocks, "Title Blocks" },
            { BuiltInCategory.OST_Walls, "Walls" },
            { BuiltInCategory.OST_PipeTags, "Pipe Tags" },
            { BuiltInCategory.OST_Sections, "Sections" },
            { BuiltInCategory.OST_Elev, "Elevations" },
            { BuiltInCategory.OST_Furniture, "Furniture" },
            { BuiltInCategory.OST_RvtLinks, "RVT Links" },
            { BuiltInCategory.OST_DuctTags, "Duct Tags" },
            { BuiltInCategory.OST_GenericModelTags, "Generic Model Tags" },
        };

        private static readonly Dictionary<BuiltInCategory, Category> Shared = new Dictionary<BuiltInCategory, Category>();

        private Category(BuiltInCategory builtIn)
        {
            BuiltInCategory = builtIn;
            Id = new ElementId(builtIn);
            string name;
            // Categories missing from the table are named by their enum member in this stub, while
            // Revit gives each category its own display name.
            Name = Names.TryGetValue(builtIn, out name) ? name : builtIn.ToString();
        }

        public ElementId Id { get; }
        public string Name { get; }
        public BuiltInCategory BuiltInCategory { get; }

        public static Category GetCategory(Document document, BuiltInCategory categoryId)
        {
            // The document argument is ignored. One instance per built-in category is shared by
            // all documents and is never null, whereas Revit returns the category of the given
            // document, or null where that document has none.
            lock (Shared)
            {
                Category category;
                if (!Shared.TryGetValue(categoryId, out category))
                    Shared[categoryId] = category = new Category(categoryId);
                return category;
            }
        }

        internal static Category Of(BuiltInCategory categoryId) { return GetCategory(null, categoryId); }
    }
}
