using Autodesk.Revit.DB;

namespace JALNOTIA
{
    internal sealed partial class JalnotiaNearbyDimensionDatums
    {
        /// <summary>
        /// The native elements whose faces can serve as datums: walls, architectural columns and
        /// structural columns.
        /// </summary>
        private static ElementFilter Categories()
        {
            return new ElementMulticategoryFilter(new[]
            {
                BuiltInCategory.OST_Walls, BuiltInCategory.OST_Columns, BuiltInCategory.OST_StructuralColumns
            });
        }
    }
}
