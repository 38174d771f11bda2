namespace JALNOTIA
{
    /// <summary>
    /// These helpers centralize explicit conversions between element ids and 64-bit values.
    /// </summary>
    internal static class JalnotiaElementId
    {
        internal static long JalnotiaValue(this Autodesk.Revit.DB.ElementId id)
        {
            // Widening int to long never loses data.
            return id.IntegerValue;
        }

        internal static Autodesk.Revit.DB.ElementId FromValue(long value)
        {
            // The checked cast throws OverflowException when value lies outside the 32-bit int
            // range, instead of silently truncating to a different id.
            return new Autodesk.Revit.DB.ElementId(checked((int)value));
        }
        
        internal static Autodesk.Revit.DB.ElementId FromValue(Autodesk.Revit.DB.BuiltInParameter value)
        {
            return new Autodesk.Revit.DB.ElementId(value);
        }
    }
}
