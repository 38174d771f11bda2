/*
 * Holds dimension settings: selected-only scope, dimension type and offset in millimetres.
 */
using System.Windows;
using Autodesk.Revit.DB;

namespace JALNOTIA
{
    internal sealed class JalnotiaDimensionOptions
    {
        internal bool SelectedOnly;
        internal ElementId DimensionTypeId;
        internal double OffsetMm;
    }
}
