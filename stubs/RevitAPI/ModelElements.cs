// Stand-in of the host's API (RevitAPI): common element members and the basic model elements
// (types, families, levels, project information).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Element
    {
        private ElementId typeId = ElementId.InvalidElementId;
        private bool pinned;

        public ElementId OwnerViewId { get; internal set; } = ElementId.InvalidElementId;
        public ElementId LevelId { get; internal set; } = ElementId.InvalidElementId;
        /// <summary>
        /// This is always invalid in this stub, which has no groups; Revit gives the group's id
        /// when the element belongs to a group.
        /// </summary>
        public ElementId GroupId { get { return ElementId.InvalidElementId; } }
        public virtual Location Location { get { return null; } }

        public bool Pinned
        {
            get { return pinned; }
            set { var old = pinned; Document.Change(this, () => pinned = old); pinned = value; }
        }

        public ElementId GetTypeId() { return typeId; }

        /// <summary>
        /// Any id is taken here, with no check that it names a type this element may switch to;
        /// Revit throws an ArgumentException for an unsuitable type.
        /// </summary>
        public virtual void ChangeTypeId(ElementId newTypeId)
        {
            var old = typeId; Document.Change(this, () => typeId = old, true); typeId = newTypeId;
        }

        internal void InitType(ElementType type) { typeId = type == null ? ElementId.InvalidElementId : type.Id; }

        internal ElementType Type { get { return Document?.GetElement(typeId) as ElementType; } }

        /// <summary>The model-space box; null for elements without geometry.</summary>
        public virtual BoundingBoxXYZ get_BoundingBox(View view) { return null; }

        public bool IsHidden(View view) { return view.IsElementHidden(this); }
        public bool CanBeHidden(View view) { return !(this is View) && !(this is ElementType); }

        /// <summary>Adds a stored built-in parameter while the element is built.</summary>
        internal Parameter Builtin(BuiltInParameter id, string name, StorageType storage, object value = null,
            ForgeTypeId spec = null, bool readOnly = false)
        {
            return AddParameter(new Parameter(new InternalDefinition(name, spec, id), storage, value, id, readOnly: readOnly));
        }

        /// <summary>Adds a computed built-in parameter that reads and writes the element's own state.</summary>
        internal Parameter Computed(BuiltInParameter id, string name, StorageType storage, Func<object> read,
            Action<object> write = null, ForgeTypeId spec = null)
        {
            return AddParameter(new Parameter(new InternalDefinition(name, spec, id), storage, null, id,
                read: read, write: write, readOnly: write == null));
        }

        /// <summary>Adds a stored user parameter (a family parameter, say) while the element is built.</summary>
        internal Parameter UserParameter(string name, StorageType storage, object value, ForgeTypeId spec = null)
        {
            return AddParameter(new Parameter(new InternalDefinition(name, spec), storage, value, id: new ElementId(1)));
        }
    }

    public class ElementType : Element
    {
        public string FamilyName { get; internal set; } = "";

        public virtual ElementType Duplicate(string name)
        {
            if (Document.AllElements.OfType<ElementType>().Any(t => t.GetType() == GetType() && t.Name == name))
                throw new Exceptions.ArgumentException("The name is already in use.");
            var copy = (ElementType)MemberwiseCloneForDuplicate();
            copy.InitName(name);
            return Document.AddElement(copy);
        }

        internal virtual Element MemberwiseCloneForDuplicate() { return CloneElement(); }
    }

    public partial class Element
    {
        /// <summary>A new element of the same class and values, not yet in a document.</summary>
        internal Element CloneElement()
        {
            var copy = (Element)MemberwiseClone();
            copy.Document = null;
            copy.Id = null;
            copy.ResetParametersFrom(this);
            return copy;
        }
    }

    public class Family : Element
    {
        public Category FamilyCategory { get; internal set; }
        public ISet<ElementId> GetFamilySymbolIds()
        {
            return new HashSet<ElementId>(Document.AllElements.OfType<FamilySymbol>().Where(s => s.Family == this).Select(s => s.Id));
        }
    }

    public class FamilySymbol : ElementType
    {
        private bool active;

        public Family Family { get; internal set; }
        public bool IsActive { get { return active; } }

        public void Activate()
        {
            if (active) return;
            Document.Change(this, () => active = false);
            active = true;
        }
    }

    public partial class Level : Element
    {
        private double elevation;

        public double Elevation
        {
            get { return elevation; }
            set { var old = elevation; Document.Change(this, () => elevation = old, true); elevation = value; }
        }

        public static Level Create(Document document, double elevation)
        {
            var level = new Level { elevation = elevation };
            level.InitName("Level " + (document.AllElements.OfType<Level>().Count() + 1));
            return document.AddElement(level);
        }
    }

    public class ProjectInfo : Element
    {
        private string number = "";

        public string Number
        {
            get { return number; }
            set { var old = number; Document.Change(this, () => number = old); number = value ?? ""; }
        }
    }
}
