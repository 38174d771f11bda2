// Stand-in of the host's API (RevitAPI): unit conversion. Internal lengths are feet, as in the host.
namespace Autodesk.Revit.DB
{
    public static class UnitTypeId
    {
        public static ForgeTypeId Millimeters { get; } = new ForgeTypeId("unit:millimeters");
        public static ForgeTypeId Feet { get; } = new ForgeTypeId("unit:feet");
    }

    public static class UnitUtils
    {
        public static double ConvertToInternalUnits(double value, ForgeTypeId unitTypeId)
        {
            if (unitTypeId.Equals(UnitTypeId.Millimeters)) return value / 304.8;
            if (unitTypeId.Equals(UnitTypeId.Feet)) return value;
            throw new Exceptions.ArgumentException("The unit is not supported by this stand-in.");
        }
    }
}
