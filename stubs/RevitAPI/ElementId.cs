// Stand-in of the host's API (RevitAPI): element ids and the built-in enumerations the add-in names.
// Numeric values are this stand-in's own; only the names follow the host API.
using System;

namespace Autodesk.Revit.DB
{
    public class ElementId : IEquatable<ElementId>, IComparable<ElementId>
    {
        public ElementId(long id) { Value = id; }
        public ElementId(BuiltInParameter parameterId) { Value = (long)parameterId; }
        public ElementId(BuiltInCategory categoryId) { Value = (long)categoryId; }

        public static ElementId InvalidElementId { get; } = new ElementId(-1L);

        public long Value { get; }

        public bool Equals(ElementId other) { return !ReferenceEquals(other, null) && other.Value == Value; }
        public override bool Equals(object obj) { return Equals(obj as ElementId); }
        public override int GetHashCode() { return Value.GetHashCode(); }
        public int CompareTo(ElementId other) { return Value.CompareTo(other == null ? long.MinValue : other.Value); }
        public override string ToString() { return Value.ToString(System.Globalization.CultureInfo.InvariantCulture); }

        public static bool operator ==(ElementId a, ElementId b)
        {
            return ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);
        }

        public static bool operator !=(ElementId a, ElementId b) { return !(a == b); }
    }

    public enum BuiltInParameter
    {
        INVALID = -1,
        ALL_MODEL_INSTANCE_COMMENTS = -1010106,
        ALL_MODEL_MARK,
        ARROWHEAD_ANGLE,
        FAMILY_WIDTH_PARAM,
        FLOOR_PARAM_IS_STRUCTURAL,
        RBS_CURVE_HEIGHT_PARAM,
        RBS_CURVE_WIDTH_PARAM,
        RBS_PIPE_DIAMETER_PARAM,
        RBS_PIPE_OUTER_DIAMETER,
        RBS_SYSTEM_CLASSIFICATION_PARAM,
        SHEET_HEIGHT,
        SHEET_WIDTH,
        TEXT_FONT,
        TEXT_SIZE,
        TEXT_STYLE_BOLD,
        TEXT_STYLE_ITALIC,
        TEXT_STYLE_UNDERLINE,
        TEXT_WIDTH_SCALE,
        VIEWER_ANNOTATION_CROP_ACTIVE,
        VIEWPORT_DETAIL_NUMBER,
        VIEW_PHASE,
        VIEW_TEMPLATE_APPLIED_DEPENDENCY_ID,
        DIM_STYLE_ALTERNATE_UNITS,
        DIM_STYLE_TICK_MARK,
        DIM_WITNS_LINE_CNTRL_PARAM,
        LINEAR_DIM_TYPE,
        TEXT_DIST_TO_LINE,
        WITNS_LINE_EXTENSION,
        WITNS_LINE_GAP_TO_ELMT,
    }

    public enum BuiltInCategory
    {
        INVALID = -1,
        OST_CableTray = -2008130,
        OST_PipeTags,
        OST_Sections,
        OST_Elev,
        OST_Furniture,
        OST_RvtLinks,
        OST_DuctTags,
        OST_GenericModelTags,
        OST_Conduit,
        OST_Dimensions,
        OST_DuctCurves,
        OST_Floors,
        OST_GenericAnnotation,
        OST_GenericModel,
        OST_PipeCurves,
        OST_TitleBlocks,
        OST_Walls,
        OST_Columns,
        OST_Grids,
        OST_StructuralColumns,
        OST_Viewports,
        OST_TextNotes,
        OST_Lines,
        OST_ScheduleGraphics,
    }
}
