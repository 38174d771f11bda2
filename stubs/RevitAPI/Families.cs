// Stand-in of the host's API (RevitAPI): loading families from files and placing family instances.
// A family file is not read: LoadFamily makes a family of the file's name with one type, a title
// block when the name contains TITLEBLOCK or TITLE BLOCK (see Sheets.cs), a tag family when the
// name ends in TAG (pipe, duct or generic-model tag by name), else a generic model whose type has
// Width, Height and Depth. An instance's box is that size around its location.
using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.DB
{
    public partial class Document
    {
        public bool LoadFamily(string filename, out Family family)
        {
            family = null;
            if (!File.Exists(filename)) throw new Exceptions.ArgumentException("The family file does not exist.");
            var name = Path.GetFileNameWithoutExtension(filename);
            if (AllElements.OfType<Family>().Any(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase)))
                return false;
            var upper = name.ToUpperInvariant();
            var category = TitleBlockFamily.Matches(upper) ? BuiltInCategory.OST_TitleBlocks
                : !upper.EndsWith("TAG") ? BuiltInCategory.OST_GenericModel
                : upper.Contains("PIPE") ? BuiltInCategory.OST_PipeTags
                : upper.Contains("DUCT") ? BuiltInCategory.OST_DuctTags
                : BuiltInCategory.OST_GenericModelTags;
            family = new Family { FamilyCategory = Category.Of(category) };
            family.InitName(name);
            AddElement(family);
            var symbol = new FamilySymbol { Family = family, FamilyName = name, Category = Category.Of(category) };
            symbol.InitName(name);
            if (category == BuiltInCategory.OST_GenericModel)
            {
                symbol.UserParameter("Width", StorageType.Double, 1.0, SpecTypeId.Length);
                symbol.UserParameter("Height", StorageType.Double, 1.0, SpecTypeId.Length);
                symbol.UserParameter("Depth", StorageType.Double, 1.0, SpecTypeId.Length);
            }
            if (category == BuiltInCategory.OST_TitleBlocks) TitleBlockFamily.InitType(symbol, upper);
            AddElement(symbol);
            return true;
        }
    }

    public partial class FamilyInstance : Element
    {
        private XYZ point;
        private XYZ hand = XYZ.BasisX;
        private XYZ facing = XYZ.BasisY;

        internal FamilyInstance(FamilySymbol symbol, XYZ point, Element host)
        {
            Category = symbol.Category;
            InitType(symbol);
            InitName(symbol.Name);
            this.point = point;
            Host = host;
            Builtin(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, "Comments", StorageType.String, "");
            Builtin(BuiltInParameter.ALL_MODEL_MARK, "Mark", StorageType.String, "");
        }

        public FamilySymbol Symbol { get { return Document?.GetElement(GetTypeId()) as FamilySymbol; } }
        public Element Host { get; }
        public XYZ HandOrientation { get { return hand; } }
        public XYZ FacingOrientation { get { return facing; } }
        /// <summary>
        /// Never flipped in this stub. The host reports whether the instance was flipped.
        /// </summary>
        public bool FacingFlipped { get { return false; } }
        /// <summary>Deleting the host deletes the instances it hosts.</summary>
        internal override bool DependsOn(Element other) { return ReferenceEquals(Host, other); }
        public bool HandFlipped { get { return false; } }

        public override Location Location
        {
            get
            {
                return new LocationPoint(() => point, value =>
                {
                    var old = point; Document.Change(this, () => point = old, true); point = value;
                });
            }
        }

        public Transform GetTransform()
        {
            var t = Transform.Identity;
            t.Origin = point; t.BasisX = hand; t.BasisY = facing; t.BasisZ = hand.CrossProduct(facing);
            return t;
        }

        internal double Size(string name)
        {
            var parameter = LookupParameter(name) ?? Symbol?.LookupParameter(name);
            return parameter != null && parameter.StorageType == StorageType.Double ? parameter.AsDouble() : 0;
        }

        /// <summary>
        /// The view is ignored in this stub, so the box is always the Width, Depth and Height box
        /// around the location. The host can give the box of the element as it appears in the given
        /// view.
        /// </summary>
        public override BoundingBoxXYZ get_BoundingBox(View view)
        {
            var half = new XYZ(Size("Width") / 2, Size("Depth") / 2, Size("Height") / 2);
            var local = BoundingBoxXYZ.Of(half.Negate(), half);
            local.Transform = GetTransform();
            var corners = local.Corners().ToList();
            return BoundingBoxXYZ.Of(
                new XYZ(corners.Min(p => p.X), corners.Min(p => p.Y), corners.Min(p => p.Z)),
                new XYZ(corners.Max(p => p.X), corners.Max(p => p.Y), corners.Max(p => p.Z)));
        }

        internal void Orient(XYZ handOrientation, XYZ facingOrientation) { hand = handOrientation; facing = facingOrientation; }
        internal void Place(XYZ location) { point = location; }
    }
}

namespace Autodesk.Revit.DB.Structure
{
    public enum StructuralType { NonStructural, Beam, Brace, Column, Footing, UnknownFraming }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    /// <summary>The document's creation methods (doc.Create).</summary>
    public partial class Document
    {
        internal Document(DB.Document document) { Owner = document; }
        internal DB.Document Owner { get; }

        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, StructuralType structuralType)
        {
            return NewFamilyInstance(location, symbol, null, structuralType);
        }

        /// <summary>
        /// structuralType is ignored in this stub. The host uses it to make the instance a column,
        /// beam, brace or footing.
        /// </summary>
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Element host, StructuralType structuralType)
        {
            if (symbol == null || symbol.Document != Owner) throw new Exceptions.ArgumentException("The symbol is not in this document.");
            if (!symbol.IsActive) throw new Exceptions.ArgumentException("The symbol is not active.");
            var instance = new FamilyInstance(symbol, location, host);
            host?.OrientHosted(instance);
            return Owner.AddElement(instance);
        }
    }
}

namespace Autodesk.Revit.DB
{
    public partial class Element
    {
        /// <summary>Turns an instance placed on this host to face it (walls do; other hosts leave it).</summary>
        internal virtual void OrientHosted(FamilyInstance instance) { }
    }

    public partial class Document
    {
        private Creation.Document create;
        public Creation.Document Create { get { return create ?? (create = new Creation.Document(this)); } }
    }
}
