// Stand-in of the host's API (RevitAPI): cable trays (rectangular) and conduits (round), MEP curves
// with end connectors and no system, and pipe insulation, which lives and dies with its pipe.
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Plumbing;

namespace Autodesk.Revit.DB.Electrical
{
    public class CableTrayType : MEPCurveType { }

    public class ConduitType : MEPCurveType { }

    public class CableTray : MEPCurve
    {
        private CableTray(XYZ start, XYZ end)
            : base(BuiltInCategory.OST_CableTray, ConnectorProfileType.Rectangular, ElementId.InvalidElementId, start, end) { }

        public static CableTray Create(Document document, ElementId cableTrayType, XYZ startPoint, XYZ endPoint, ElementId levelId)
        {
            return Place(new CableTray(startPoint, endPoint), document, document.GetElement(cableTrayType) as CableTrayType, levelId);
        }

        internal static T Place<T>(T curve, Document document, MEPCurveType type, ElementId levelId) where T : MEPCurve
        {
            if (type == null || !(document.GetElement(levelId) is Level))
                throw new Exceptions.ArgumentException("The type or level is invalid.");
            curve.InitType(type);
            curve.LevelId = levelId;
            curve.InitName(type.Name);
            return document.AddElement(curve);
        }
    }

    public class Conduit : MEPCurve
    {
        private Conduit(XYZ start, XYZ end)
            : base(BuiltInCategory.OST_Conduit, ConnectorProfileType.Round, ElementId.InvalidElementId, start, end) { }

        public static Conduit Create(Document document, ElementId conduitType, XYZ startPoint, XYZ endPoint, ElementId levelId)
        {
            return CableTray.Place(new Conduit(startPoint, endPoint), document, document.GetElement(conduitType) as ConduitType, levelId);
        }
    }
}

namespace Autodesk.Revit.DB
{
    public abstract class InsulationLiningBase : Element
    {
        public ElementId HostElementId { get; internal set; } = ElementId.InvalidElementId;
        public double Thickness { get; internal set; }

        /// <summary>The insulation elements placed on an element.</summary>
        public static ICollection<ElementId> GetInsulationIds(Document document, ElementId elementId)
        {
            return document.AllElements.OfType<InsulationLiningBase>().Where(x => x.HostElementId == elementId).Select(x => x.Id).ToList();
        }

        internal override bool DependsOn(Element other) { return other.Id == HostElementId; }
    }
}

namespace Autodesk.Revit.DB.Plumbing
{
    public class PipeInsulationType : ElementType { }

    public class PipeInsulation : InsulationLiningBase
    {
        public static PipeInsulation Create(Document document, ElementId pipeOrContentElementId, ElementId pipeInsulationTypeId, double Thickness)
        {
            var type = document.GetElement(pipeInsulationTypeId) as PipeInsulationType;
            // Only a pipe is accepted as host in this stub, and a fitting or accessory is rejected
            // with an ArgumentException; Revit also accepts a pipe fitting or accessory here.
            if (!(document.GetElement(pipeOrContentElementId) is Pipe) || type == null || !(Thickness > 0))
                throw new Exceptions.ArgumentException("The pipe, insulation type or thickness is invalid.");
            var insulation = new PipeInsulation { HostElementId = pipeOrContentElementId, Thickness = Thickness };
            insulation.InitType(type);
            insulation.InitName(type.Name);
            return document.AddElement(insulation);
        }
    }
}
