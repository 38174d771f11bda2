// Stand-in of the host's API (RevitAPI): what a new project holds from its template, and the
// document's project information, active view and regeneration.
using System.Linq;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;

namespace Autodesk.Revit.DB
{
    public partial class Document
    {
        private View activeView;

        public ProjectInfo ProjectInformation { get { return AllElements.OfType<ProjectInfo>().FirstOrDefault(); } }

        /// <summary>The view the user works in; the UI document changes it.</summary>
        public View ActiveView { get { return activeView; } internal set { activeView = value; } }

        /// <summary>The stand-in keeps every derived value current, so there is nothing left to compute.</summary>
        public void Regenerate() { RequireTransaction(); }

        /// <summary>A level with its floor plan, a solid fill pattern, pipe, duct, tray, conduit, insulation and system types, a wall type, a floor type, a 3D view type, the phases, a linear dimension style and a text note type.</summary>
        internal void AddTemplateContent()
        {
            AddWithoutUndo(new ProjectInfo()).InitName("Project Name");
            var level = AddWithoutUndo(new Level());
            level.InitName("Level 1");
            activeView = AddWithoutUndo(new ViewPlan(ViewType.FloorPlan, "Level 1", level));
            AddWithoutUndo(new FillPatternElement(new FillPattern("<Solid fill>", true)));
            AddWithoutUndo(new PipeType { Category = Category.Of(BuiltInCategory.OST_PipeCurves) }).InitName("Standard");
            AddWithoutUndo(new DuctType { Shape = ConnectorProfileType.Rectangular, Category = Category.Of(BuiltInCategory.OST_DuctCurves) }).InitName("Rectangular Duct");
            AddWithoutUndo(new DuctType { Shape = ConnectorProfileType.Round, Category = Category.Of(BuiltInCategory.OST_DuctCurves) }).InitName("Round Duct");
            AddWithoutUndo(new PipingSystemType { Classification = "Domestic Cold Water" }).InitName("Domestic Cold Water");
            AddWithoutUndo(new MechanicalSystemType { Classification = "Supply Air" }).InitName("Supply Air");
            AddWithoutUndo(new WallType { Category = Category.Of(BuiltInCategory.OST_Walls) }).InitName("Generic - 200mm");
            AddWithoutUndo(new FloorType { Category = Category.Of(BuiltInCategory.OST_Floors) }).InitName("Generic 200mm");
            AddWithoutUndo(new CableTrayType { Shape = ConnectorProfileType.Rectangular, Category = Category.Of(BuiltInCategory.OST_CableTray) }).InitName("Ladder Cable Tray");
            AddWithoutUndo(new ConduitType { Category = Category.Of(BuiltInCategory.OST_Conduit) }).InitName("Conduit");
            AddWithoutUndo(new PipeInsulationType()).InitName("Fibreglass");
            AddWithoutUndo(new ViewFamilyType { ViewFamily = ViewFamily.ThreeDimensional }).InitName("3D View");
            AddPhases();
            AddDimensionTypes();
            AddTextNoteType();
        }
    }
}

namespace Autodesk.Revit.DB
{
    public class ElementSet : System.Collections.IEnumerable
    {
        private readonly System.Collections.Generic.List<Element> items = new System.Collections.Generic.List<Element>();
        public System.Collections.IEnumerator GetEnumerator() { return items.GetEnumerator(); }
    }

    public partial class Document
    {
        /// <summary>Makes a view of this document the active one (the UI document does).</summary>
        internal void ActivateView(View view)
        {
            if (view == null || view.Document != this) throw new Exceptions.ArgumentException("The view is not in this document.");
            activeView = view;
        }
    }
}
