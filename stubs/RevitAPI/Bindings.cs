// Stand-in of the host's API (RevitAPI): shared parameter files (read from and written to the text
// file the add-in names), parameter definitions and the document's parameter bindings. Elements
// of a bound category carry the bound parameter.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class CategorySet : IEnumerable
    {
        private readonly List<Category> items = new List<Category>();
        public bool Insert(Category category) { if (items.Contains(category)) return false; items.Add(category); return true; }
        public bool Contains(Category category) { return items.Contains(category); }
        public int Size { get { return items.Count; } }
        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
    }

    public abstract class Binding { }

    public abstract class ElementBinding : Binding
    {
        internal ElementBinding(CategorySet categories) { Categories = categories; }
        public CategorySet Categories { get; }
    }

    public class InstanceBinding : ElementBinding
    {
        internal InstanceBinding(CategorySet categories) : base(categories) { }
    }

    public static class GroupTypeId
    {
        public static ForgeTypeId IdentityData { get; } = new ForgeTypeId("group:identityData");
    }

    public class ExternalDefinitionCreationOptions
    {
        public ExternalDefinitionCreationOptions(string name, ForgeTypeId dataType) { Name = name; Type = dataType; }
        public string Name { get; }
        public ForgeTypeId Type { get; }
        public Guid GUID { get; set; } = Guid.Empty;
    }

    public class ExternalDefinition : Definition
    {
        internal ExternalDefinition(string name, ForgeTypeId dataType, Guid guid)
            : base(name, dataType) { GUID = guid; }

        public Guid GUID { get; }

        internal override bool Matches(Definition other)
        {
            var external = other as ExternalDefinition;
            return external != null ? external.GUID == GUID : base.Matches(other);
        }
    }

    /// <summary>
    /// A shared parameter file: the host's tab-separated text format ("GROUP id name" and
    /// "PARAM guid name datatype datacategory group ..." lines).
    /// </summary>
    public class DefinitionFile
    {
        internal DefinitionFile(string path)
        {
            Filename = path;
            Groups = new DefinitionGroups(this);
            foreach (var line in File.ReadAllLines(path))
            {
                var cells = line.Split('\t');
                if (cells[0] == "GROUP" && cells.Length >= 3)
                    Groups.Load(int.Parse(cells[1]), cells[2]);
            }
            foreach (var line in File.ReadAllLines(path))
            {
                var cells = line.Split('\t');
                if (cells[0] != "PARAM" || cells.Length < 6) continue;
                var group = Groups.ById(int.Parse(cells[5]));
                group?.Definitions.Load(new ExternalDefinition(cells[2], new ForgeTypeId(cells[3]), new Guid(cells[1])));
            }
        }

        public string Filename { get; }
        public DefinitionGroups Groups { get; }

        internal void Append(string line) { File.AppendAllText(Filename, line + "\r\n"); }
    }

    public class DefinitionGroups : IEnumerable
    {
        private readonly DefinitionFile file;
        private readonly List<DefinitionGroup> groups = new List<DefinitionGroup>();

        internal DefinitionGroups(DefinitionFile file) { this.file = file; }

        public DefinitionGroup this[string name] { get { return groups.FirstOrDefault(g => g.Name == name); } }

        public DefinitionGroup Create(string name)
        {
            if (this[name] != null) throw new Exceptions.ArgumentException("The group already exists.");
            var id = groups.Count == 0 ? 1 : groups.Max(g => g.Id) + 1;
            file.Append("GROUP\t" + id + "\t" + name);
            return Load(id, name);
        }

        internal DefinitionGroup Load(int id, string name)
        {
            var group = new DefinitionGroup(file, id, name);
            groups.Add(group);
            return group;
        }

        internal DefinitionGroup ById(int id) { return groups.FirstOrDefault(g => g.Id == id); }
        public IEnumerator GetEnumerator() { return groups.GetEnumerator(); }
    }

    public class DefinitionGroup
    {
        internal DefinitionGroup(DefinitionFile file, int id, string name)
        {
            Id = id; Name = name; Definitions = new Definitions(file, this);
        }

        internal int Id { get; }
        public string Name { get; }
        public Definitions Definitions { get; }
    }

    public class Definitions : IEnumerable
    {
        private readonly DefinitionFile file;
        private readonly DefinitionGroup group;
        private readonly List<ExternalDefinition> items = new List<ExternalDefinition>();

        internal Definitions(DefinitionFile file, DefinitionGroup group) { this.file = file; this.group = group; }

        public Definition this[string name] { get { return items.FirstOrDefault(d => d.Name == name); } }

        public Definition Create(ExternalDefinitionCreationOptions options)
        {
            if (this[options.Name] != null) throw new Exceptions.ArgumentException("The definition already exists.");
            var guid = options.GUID == Guid.Empty ? Guid.NewGuid() : options.GUID;
            file.Append(string.Join("\t", "PARAM", guid.ToString(), options.Name, options.Type.TypeId, "", group.Id.ToString(), "1", "", "1", "0"));
            return Load(new ExternalDefinition(options.Name, options.Type, guid));
        }

        internal ExternalDefinition Load(ExternalDefinition definition) { items.Add(definition); return definition; }
        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
    }

    /// <summary>The element a project holds for each bound shared parameter.</summary>
    public class SharedParameterElement : Element
    {
        internal ExternalDefinition Definition { get; set; }
        public Guid GuidValue { get { return Definition.GUID; } }
    }

    public class BindingMap
    {
        private readonly Document document;
        private readonly List<KeyValuePair<Definition, ElementBinding>> items = new List<KeyValuePair<Definition, ElementBinding>>();

        internal BindingMap(Document document) { this.document = document; }

        /// <summary>
        /// The groupId argument is ignored in this stub, unlike Revit, which shows the bound
        /// parameter under that group in the properties of the bound elements.
        /// </summary>
        public bool Insert(Definition key, Binding item, ForgeTypeId groupId)
        {
            if (items.Any(p => p.Key.Matches(key))) return false;
            Put(key, (ElementBinding)item);
            return true;
        }

        /// <summary>
        /// Here too groupId is ignored, unlike Revit, which moves the parameter to the given group
        /// when it rebinds it.
        /// </summary>
        public bool ReInsert(Definition key, Binding item, ForgeTypeId groupId)
        {
            var index = items.FindIndex(p => p.Key.Matches(key));
            if (index < 0) return false;
            var old = items[index];
            document.Change(null, () => items[index] = old);
            items[index] = new KeyValuePair<Definition, ElementBinding>(old.Key, (ElementBinding)item);
            return true;
        }

        private void Put(Definition key, ElementBinding binding)
        {
            var pair = new KeyValuePair<Definition, ElementBinding>(key, binding);
            document.Change(null, () => items.Remove(pair));
            items.Add(pair);
            var external = key as ExternalDefinition;
            if (external != null && !document.AllElements.OfType<SharedParameterElement>().Any(e => e.GuidValue == external.GUID))
            {
                var element = new SharedParameterElement { Definition = external };
                element.InitName(key.Name);
                document.AddElement(element);
            }
        }

        public int Size { get { return items.Count; } }

        public DefinitionBindingMapIterator ForwardIterator() { return new DefinitionBindingMapIterator(items.ToList()); }

        /// <summary>The bindings that give an element of this category a parameter.</summary>
        internal IEnumerable<Definition> DefinitionsFor(Category category)
        {
            return items.Where(p => category != null && p.Value.Categories.Contains(category)).Select(p => p.Key);
        }

        internal ElementId ParameterElementId(Definition definition)
        {
            var external = definition as ExternalDefinition;
            var element = external == null ? null
                : document.AllElements.OfType<SharedParameterElement>().FirstOrDefault(e => e.GuidValue == external.GUID);
            return element == null ? ElementId.InvalidElementId : element.Id;
        }
    }

    public class DefinitionBindingMapIterator
    {
        private readonly List<KeyValuePair<Definition, ElementBinding>> items;
        private int index = -1;

        internal DefinitionBindingMapIterator(List<KeyValuePair<Definition, ElementBinding>> items) { this.items = items; }

        public void Reset() { index = -1; }
        public bool MoveNext() { return ++index < items.Count; }
        public Definition Key { get { return items[index].Key; } }
        public Binding Current { get { return items[index].Value; } }
    }

    public partial class Document
    {
        private BindingMap parameterBindings;
        public BindingMap ParameterBindings { get { return parameterBindings ?? (parameterBindings = new BindingMap(this)); } }
    }

    public partial class Element
    {
        private Dictionary<Definition, Parameter> boundParameters = new Dictionary<Definition, Parameter>();

        /// <summary>The parameters the document's bindings give this element (created on first use).</summary>
        private IEnumerable<Parameter> BoundParameters()
        {
            if (Document == null || this is ElementType || Category == null) yield break;
            foreach (var definition in Document.ParameterBindings.DefinitionsFor(Category))
            {
                Parameter parameter;
                if (!boundParameters.TryGetValue(definition, out parameter))
                {
                    var external = definition as ExternalDefinition;
                    // Every data type other than text and length gets integer storage in this
                    // stub, unlike Revit, where for example number and area parameters hold
                    // doubles.
                    var storage = definition.DataType.Equals(SpecTypeId.String.Text) ? StorageType.String
                        : definition.DataType.Equals(SpecTypeId.Length) ? StorageType.Double : StorageType.Integer;
                    parameter = new Parameter(definition, storage, null, guid: external?.GUID,
                        id: Document.ParameterBindings.ParameterElementId(definition)) { Element = this };
                    boundParameters[definition] = parameter;
                }
                yield return parameter;
            }
        }
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    using Autodesk.Revit.DB;

    public partial class Application
    {
        public string SharedParametersFilename { get; set; } = "";

        public DefinitionFile OpenSharedParameterFile()
        {
            if (string.IsNullOrWhiteSpace(SharedParametersFilename) || !System.IO.File.Exists(SharedParametersFilename))
                return null;
            return new DefinitionFile(SharedParametersFilename);
        }

        private Creation.Application create;
        public Creation.Application Create { get { return create ?? (create = new Creation.Application()); } }
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    public class Application
    {
        internal Application() { }
        public CategorySet NewCategorySet() { return new CategorySet(); }
        public InstanceBinding NewInstanceBinding(CategorySet categorySet) { return new InstanceBinding(categorySet); }
    }
}
