// Stand-in of the host's API (RevitAPI): duplicating views and applying view templates. A copy
// takes the view's scale, crop, hidden elements and categories, overrides, phase and template;
// with detailing it also gets its own copies of the annotations the view owns.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum ViewDuplicateOption { Duplicate, AsDependent, WithDetailing }

    public partial class View
    {
        private ElementId viewTemplateId = ElementId.InvalidElementId;

        /// <summary>The template whose settings the view takes (hidden categories), or InvalidElementId.</summary>
        public ElementId ViewTemplateId
        {
            get { return viewTemplateId; }
            set
            {
                if (value != ElementId.InvalidElementId && !(Document.GetElement(value) is View template && template.IsTemplate))
                    throw new Exceptions.ArgumentException("The id is not a view template.");
                var old = viewTemplateId; Document.Change(this, () => viewTemplateId = old); viewTemplateId = value;
            }
        }

        internal View Template { get { return Document?.GetElement(viewTemplateId) as View; } }

        /// <summary>This stand-in makes independent copies only; it does not make dependent views.</summary>
        public bool CanViewBeDuplicated(ViewDuplicateOption option)
        {
            return !IsTemplate && option != ViewDuplicateOption.AsDependent && NewOfSameKind() != null;
        }

        public ElementId Duplicate(ViewDuplicateOption option)
        {
            if (!CanViewBeDuplicated(option)) throw new Exceptions.InvalidOperationException("The view cannot be duplicated that way.");
            var copy = NewOfSameKind();
            copy.InitName(UniqueCopyName());
            copy.InitType(Type);
            copy.scale = scale;
            copy.cropBox = cropBox == null ? null : Copy(cropBox);
            copy.cropBoxActive = cropBoxActive;
            copy.hiddenElements.UnionWith(hiddenElements);
            copy.hiddenCategories.UnionWith(hiddenCategories);
            foreach (var pair in overrides) copy.overrides[pair.Key] = new OverrideGraphicSettings(pair.Value);
            copy.phaseId = phaseId;
            copy.viewTemplateId = viewTemplateId;
            Document.AddElement(copy);
            if (option == ViewDuplicateOption.WithDetailing)
                foreach (var annotation in Document.AllElements.Where(e => e.OwnerViewId == Id).ToList())
                {
                    var detail = annotation.CloneElement();
                    detail.OwnerViewId = copy.Id;
                    Document.AddElement(detail);
                }
            return copy.Id;
        }

        private string UniqueCopyName()
        {
            var names = new HashSet<string>(Document.AllElements.OfType<View>().Select(v => v.Name));
            int index = 1;
            while (names.Contains(Name + " Copy " + index)) index++;
            return Name + " Copy " + index;
        }

        /// <summary>A new, empty view of the same kind; null for views this stand-in cannot copy.</summary>
        internal virtual View NewOfSameKind() { return null; }
    }

    public partial class ViewPlan
    {
        internal override View NewOfSameKind() { return new ViewPlan(ViewType, Name, GenLevel); }
    }
}
