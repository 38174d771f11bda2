using System;
using Autodesk.Revit.DB;

namespace JALNOTIA
{
    internal static partial class JalnotiaDimensionStyleProfile
    {
        /// <summary>
        /// The text a style must have room for: five digits, more than any opening position within
        /// the 8 m datum search, measured with the style's prefix and suffix.
        /// </summary>
        private const string SampleText = "88888";
        /// <summary>
        /// Clearance kept between a dimension's graphics and other annotations, and around leaders.
        /// </summary>
        private const double ClearanceMm = 1.0;

        /// <summary>
        /// Accepts a continuous linear style with Gap to Element witness lines and no alternate units,
        /// and fills the settings read from it: a square text box the measured sample text fits in
        /// turned either way, the clearances, the tick radius, the text offset and the witness line gap
        /// and extension. The offsets, checkpoint and crop its callers set are left as they are.
        /// </summary>
        internal static bool Configure(DimensionType type, JalnotiaDimensionLayout.Settings settings, out string reason)
        {
            reason = "";
            if (type == null || settings == null)
                return Fail("The dimension style is unavailable.", out reason);
            try
            {
                #pragma warning disable CS0618
                if (type.StyleType != DimensionStyleType.Linear && type.StyleType != DimensionStyleType.LinearFixed)
                    return Fail("The style '" + type.Name + "' is not a linear dimension style.", out reason);
                #pragma warning restore CS0618
                // The three settings are off (0) for a continuous string, Gap to Element witness
                // lines and no alternate units.
                if (Flag(type, BuiltInParameter.LINEAR_DIM_TYPE))
                    return Fail("The style '" + type.Name + "' is not a continuous dimension string.", out reason);
                if (Flag(type, BuiltInParameter.DIM_WITNS_LINE_CNTRL_PARAM))
                    return Fail("The style '" + type.Name + "' does not use Gap to Element witness lines.", out reason);
                if (Flag(type, BuiltInParameter.DIM_STYLE_ALTERNATE_UNITS))
                    return Fail("The style '" + type.Name + "' shows alternate units.", out reason);
                double gap, extension, offset, radius;
                if (!PaperLength(type, BuiltInParameter.WITNS_LINE_GAP_TO_ELMT, false, out gap)
                    || !PaperLength(type, BuiltInParameter.WITNS_LINE_EXTENSION, false, out extension)
                    || !PaperLength(type, BuiltInParameter.TEXT_DIST_TO_LINE, false, out offset) || offset > 50)
                    return Fail("The style's witness line gap, extension or text offset could not be read.", out reason);
                if (!TickRadius(type, BuiltInParameter.DIM_STYLE_TICK_MARK, out radius) || radius > 50)
                    return Fail("The style's tick mark could not be read.", out reason);
                double width, height;
                if (!MeasureSample(type, out width, out height, out reason))
                    return false;
                // The box is square and as wide as the text's diagonal, the space FitsText asks for.
                var box = Math.Sqrt(width * width + height * height);
                if (!Finite(box))
                    return Fail("The font returned invalid dimension text bounds.", out reason);
                settings.TextWidthMm = box;
                settings.TextHeightMm = box;
                settings.GapMm = ClearanceMm;
                settings.LeaderClearanceMm = ClearanceMm;
                settings.EndpointRadiusMm = radius;
                settings.TextOffsetMm = offset;
                settings.WitnessStartGapMm = gap;
                settings.WitnessOverrunMm = extension;
                return true;
            }
            catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { throw; }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                return Fail("Could not read the dimension style: " + ex.Message, out reason);
            }
        }

        /// <summary>
        /// Measures the sample text in the style's font (WPF text measurement, kept out of Configure
        /// so that a style refused above never loads it).
        /// </summary>
        private static bool MeasureSample(DimensionType type, out double width, out double height, out string reason)
        {
            width = height = 0;
            TextProfile text;
            return ReadTextProfile(type, out text, out reason)
                && Measure(type, SampleText, text, out width, out height, out reason);
        }
    }
}
