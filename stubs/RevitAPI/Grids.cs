// Stand-in of the host's API (RevitAPI): grids. A grid is a straight line in plan standing as a
// vertical plane through every level (its box reaches 1000 ft below and above the line); a
// reference to the grid is that plane. Grids are named 1, 2, 3... in the order they are made.
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class Grid : Element
    {
        private const double Reach = 1000;
        private Line line;

        public static Grid Create(Document document, Line line)
        {
            if (line == null || !line.IsBound || System.Math.Abs(line.Direction.Z) > 1e-9)
                throw new Exceptions.ArgumentException("A grid needs a bound horizontal line.");
            var grid = new Grid { line = line, Category = Category.Of(BuiltInCategory.OST_Grids) };
            grid.InitName((document.AllElements.OfType<Grid>().Count() + 1).ToString(System.Globalization.CultureInfo.InvariantCulture));
            return document.AddElement(grid);
        }

        public Curve Curve { get { return line; } }

        public override BoundingBoxXYZ get_BoundingBox(View view)
        {
            XYZ a = line.GetEndPoint(0), b = line.GetEndPoint(1);
            return BoundingBoxXYZ.Of(new XYZ(System.Math.Min(a.X, b.X), System.Math.Min(a.Y, b.Y), a.Z - Reach),
                new XYZ(System.Math.Max(a.X, b.X), System.Math.Max(a.Y, b.Y), a.Z + Reach));
        }

        internal override ReferencedGeometry ReferenceGeometry(string token)
        {
            if (token.Length != 0) return null;
            return new ReferencedGeometry { Anchor = line.Origin, Normal = line.Direction.CrossProduct(XYZ.BasisZ).Normalize() };
        }
    }
}
