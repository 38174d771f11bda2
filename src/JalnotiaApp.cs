/*
 * Provides four helper services for a Revit add-in. The first decides whether a dimension type's
 * formatted text fits a reserved box, by reading the style's font parameters and measuring the
 * string with WPF. The second checks a native dimension's measured value and endpoints against a
 * datum line and an opening centre. The third works out a host link's effective phase status from
 * either its native status or its phase indices. The fourth reports errors and warnings:
 * JalnotiaErrorService logs through JalnotiaLogService, which appends entries to a dated file
 * under a lock, and then shows a Revit TaskDialog.
 */
using System;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace JALNOTIA
{
    internal static partial class JalnotiaDimensionStyleProfile
    {
        /// <summary>
        /// Revit stores lengths in feet, so a parameter value is multiplied by 304.8 to give paper
        /// millimetres.
        /// </summary>
        private const double MillimetresPerFoot = 304.8;
        /// <summary>
        /// WPF measures in device-independent pixels of 1/96 inch, so one DIP is 25.4/96 ≈ 0.2646
        /// mm.
        /// </summary>
        private const double MillimetresPerDip = 25.4 / 96.0;
        /// <summary>
        /// Measured extents are scaled by 20% and then padded by 2 mm; for example, a raw width of
        /// 10 mm becomes 10 × 1.2 + 2 = 14 mm.
        /// </summary>
        private const double TextAllowance = 1.20;
        private const double TextPaddingMm = 2.0;

        /// <summary>
        /// Holds the font settings read once from the dimension type, so that Measure can build
        /// FormattedText without reading the parameters again.
        /// </summary>
        private sealed class TextProfile
        {
            internal Typeface Typeface;
            internal double EmSizeDip;
            internal double WidthFactor;
            internal bool Underline;
        }

        /// <summary>
        /// Reads the style's text profile, measures prefix + display + suffix, and accepts the text
        /// only if the box's diagonal fits. On success reason is empty; on failure it carries a
        /// user-facing message. Revit regeneration and cancellation exceptions are rethrown, and
        /// any other exception becomes a false result with a reason.
        /// </summary>
        internal static bool FitsText(DimensionType type, string display, JalnotiaDimensionLayout.Settings settings,
            out string reason)
        {
            reason = "";
            if (type == null || settings == null || string.IsNullOrWhiteSpace(display))
                return Fail("The formatted dimension text is unavailable.", out reason);
            try
            {
                TextProfile text;
                if (!ReadTextProfile(type, out text, out reason))
                    return false;
                double width, height;
                if (!Measure(type, display, text, out width, out height, out reason))
                    return false;
                // The diagonal bounds the measured box at any rotation, and it must not exceed
                // either the reserved width or the reserved height by more than 0.001 mm. Example:
                // width 12 and height 5 give 13, which fits only if both TextWidthMm and
                // TextHeightMm are at least 12.999.
                var required = Math.Sqrt(width * width + height * height);
                if (!Finite(required) || required > settings.TextWidthMm + 0.001
                    || required > settings.TextHeightMm + 0.001)
                    return Fail("The formatted dimension text is larger than the reserved space for this style.",
                        out reason);
                return true;
            }
            catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException) { throw; }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                return Fail("Could not verify the formatted dimension text: " + ex.Message, out reason);
            }
        }

        /// <summary>
        /// Builds the TextProfile from Text Size, Text Font, Width Factor and the bold, italic and
        /// underline flags. It fails with a reason when a value is missing, of the wrong storage
        /// type or out of range, or when the font has no glyph data.
        /// </summary>
        private static bool ReadTextProfile(DimensionType type, out TextProfile profile, out string reason)
        {
            profile = null;
            reason = "";

            double textSize;
            // Text Size is required. It is converted to paper millimetres and must lie in (0, 30].
            if (!PaperLength(type, BuiltInParameter.TEXT_SIZE, true, out textSize) || textSize <= 0
                || textSize > 30)
                return Fail("The style's Text Size could not be read or is outside the supported range.", out reason);

            var fontParameter = type.get_Parameter(BuiltInParameter.TEXT_FONT);
            var fontFamilyName = fontParameter != null && fontParameter.StorageType == StorageType.String
                ? fontParameter.AsString()
                : null;
            if (string.IsNullOrWhiteSpace(fontFamilyName))
                return Fail("The style's Text Font is unavailable.", out reason);

            // The width factor defaults to 1 when the parameter is absent or has no value. A value
            // stored as anything other than a double is rejected rather than ignored.
            double widthFactor = 1;
            var widthParameter = type.get_Parameter(BuiltInParameter.TEXT_WIDTH_SCALE);
            if (widthParameter != null && widthParameter.HasValue)
            {
                if (widthParameter.StorageType != StorageType.Double)
                    return Fail("The style's Width Factor could not be read.", out reason);
                widthFactor = widthParameter.AsDouble();
            }
            if (!Finite(widthFactor) || widthFactor <= 0 || widthFactor > 10)
                return Fail("The style's Width Factor is outside the supported range.", out reason);

            var typeface = new Typeface(new FontFamily(fontFamilyName),
                Flag(type, BuiltInParameter.TEXT_STYLE_ITALIC) ? FontStyles.Italic : FontStyles.Normal,
                Flag(type, BuiltInParameter.TEXT_STYLE_BOLD) ? FontWeights.Bold : FontWeights.Normal,
                FontStretches.Normal);
            GlyphTypeface glyphs;
            // Without a GlyphTypeface there are no font metrics such as cap height, so measurement
            // cannot go on.
            if (!typeface.TryGetGlyphTypeface(out glyphs))
                return Fail("The style's font cannot be measured on this computer. Choose an installed TrueType font.",
                    out reason);
            // CapsHeight is a fraction of the em. A value that is not finite or lies outside (0.1,
            // 1.0] is replaced by 0.6.
            var capHeight = glyphs.CapsHeight;
            if (!Finite(capHeight) || capHeight <= 0.1 || capHeight > 1.0)
                capHeight = 0.6;

            profile = new TextProfile
            {
                Typeface = typeface,
                EmSizeDip = textSize / MillimetresPerDip / capHeight,
                WidthFactor = widthFactor,
                Underline = Flag(type, BuiltInParameter.TEXT_STYLE_UNDERLINE)
            };
            return true;
        }

        /// <summary>
        /// Measures the full display string and returns its width and height in paper millimetres,
        /// including the allowance and padding.
        /// </summary>
        private static bool Measure(DimensionType type, string display, TextProfile profile, out double width,
            out double height, out string reason)
        {
            width = height = 0;
            reason = "";
            // The style's Prefix and Suffix are counted together with the value. An empty result,
            // or one longer than 1024 characters, is rejected before any layout happens.
            var text = type.Prefix + display + type.Suffix;
            if (text.Length == 0 || text.Length > 1024)
                return Fail("The dimension text is empty or exceeds the supported length.", out reason);
            // pixelsPerDip is fixed at 1 because only DIP extents are used; the brush has no
            // effect on size.
            var formatted = new System.Windows.Media.FormattedText(text, System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight, profile.Typeface, profile.EmSizeDip, Brushes.Black, 1);
            if (profile.Underline)
                formatted.SetTextDecorations(System.Windows.TextDecorations.Underline);
            // The absolute leading and trailing overhangs are added to the advance width that
            // includes trailing whitespace, so glyph ink beyond the advance box and any trailing
            // spaces both count.
            var horizontal = Math.Abs(formatted.OverhangLeading) + formatted.WidthIncludingTrailingWhitespace
                + Math.Abs(formatted.OverhangTrailing);
            // OverhangAfter adds ink that reaches below the line box to the line height.
            var vertical = formatted.Height + Math.Abs(formatted.OverhangAfter);
            // The width factor stretches only the horizontal extent. Example: 40 DIP × 0.26458 ×
            // 0.8 × 1.2 + 2 ≈ 12.16 mm.
            width = horizontal * MillimetresPerDip * profile.WidthFactor * TextAllowance + TextPaddingMm;
            height = vertical * MillimetresPerDip * TextAllowance + TextPaddingMm;
            // `&&` binds tighter than `||`, so Fail runs only when a bound is not finite or not
            // positive; it then sets reason and yields false.
            return Finite(width) && Finite(height) && width > 0 && height > 0
                || Fail("The font returned invalid dimension text bounds.", out reason);
        }

        /// <summary>
        /// Gives the paper radius of the arrowhead element that the parameter references. It
        /// returns true with 0 when the parameter is missing, has no value, or holds an invalid or
        /// non-positive id. It returns false on a wrong storage type, a missing element, an
        /// unreadable width, an angle outside [0, π), or a radius over 100 mm.
        /// </summary>
        private static bool TickRadius(DimensionType type, BuiltInParameter parameterId, out double radius)
        {
            radius = 0;
            var parameter = type.get_Parameter(parameterId);
            if (parameter == null || !parameter.HasValue) return true;
            if (parameter.StorageType != StorageType.ElementId) return false;
            var id = parameter.AsElementId();
            if (id == ElementId.InvalidElementId || id.Value <= 0) return true;
            var head = type.Document.GetElement(id);
            double size;
            if (head == null || !PaperLength(head, BuiltInParameter.FAMILY_WIDTH_PARAM, true, out size))
                return false;
            radius = size;
            var angleParameter = head.get_Parameter(BuiltInParameter.ARROWHEAD_ANGLE);
            if (angleParameter != null && angleParameter.HasValue)
            {
                if (angleParameter.StorageType != StorageType.Double) return false;
                var angle = angleParameter.AsDouble();
                if (!Finite(angle) || angle < 0 || angle >= Math.PI) return false;
                // For angled heads, size / cos(angle/2) is used when it is larger; the angle is
                // limited to below π so the cosine stays positive. Example: 3 mm at π/3 gives 3 /
                // 0.866 ≈ 3.46 mm.
                radius = Math.Max(radius, size / Math.Cos(angle / 2));
                if (!Finite(radius) || radius > 100) return false;
            }
            return true;
        }

        /// <summary>
        /// Converts a feet-valued parameter to millimetres and accepts only 0 to 100 mm. A missing
        /// or empty parameter returns !required with value 0, and non-double storage always fails.
        /// </summary>
        private static bool PaperLength(Element element, BuiltInParameter parameterId, bool required, out double value)
        {
            value = 0;
            var parameter = element.get_Parameter(parameterId);
            if (parameter == null || !parameter.HasValue) return !required;
            if (parameter.StorageType != StorageType.Double) return false;
            value = parameter.AsDouble() * MillimetresPerFoot;
            return Finite(value) && value >= 0 && value <= 100;
        }

        /// <summary>
        /// True only for an integer parameter with a non-zero value; a missing, empty or
        /// non-integer parameter counts as off.
        /// </summary>
        private static bool Flag(Element element, BuiltInParameter parameterId)
        {
            var parameter = element.get_Parameter(parameterId);
            return parameter != null && parameter.HasValue && parameter.StorageType == StorageType.Integer
                && parameter.AsInteger() != 0;
        }

        private static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }

        /// <summary>
        /// Lets a caller set reason and return false in a single `return Fail(...)` statement.
        /// </summary>
        private static bool Fail(string message, out string reason)
        {
            reason = message;
            return false;
        }
    }
    internal static class JalnotiaDimensionVerification
    {
        /// <summary>
        /// Projects the opening centre and the measurement origin onto the datum normal. It then
        /// requires three things: the centre must lie off the datum, the measured value must equal
        /// the centre's distance, and the endpoints (origin ∓ half the value along the normal) must
        /// land on the datum and on the centre, each within tolerance. reason starts as the message
        /// used for invalid input.
        /// </summary>
        internal static bool Verify(JalnotiaDimensionLayout.Point2 center, JalnotiaDimensionLayout.Point2 datumOrigin,
            JalnotiaDimensionLayout.Point2 datumNormal, double measuredDistance,
            JalnotiaDimensionLayout.Point2 measurementOrigin, double tolerance, out string reason)
        {
            reason = "Invalid dimension verification input.";
            if (!Finite(center) || !Finite(datumOrigin) || !Finite(datumNormal) || !Finite(measurementOrigin)
                || !Finite(measuredDistance) || measuredDistance < 0 || !Finite(tolerance) || tolerance <= 0)
                return false;
            // Dividing by the larger component before normalising keeps the squares from
            // overflowing or underflowing; a zero normal is rejected.
            var scale = Math.Max(Math.Abs(datumNormal.X), Math.Abs(datumNormal.Y));
            if (scale <= 0) return false;
            var normalX = datumNormal.X / scale;
            var normalY = datumNormal.Y / scale;
            var length = Math.Sqrt(normalX * normalX + normalY * normalY);
            normalX /= length;
            normalY /= length;
            // The signed distance of each point from the datum line, measured along the unit
            // normal.
            var centreOffset = (center.X - datumOrigin.X) * normalX + (center.Y - datumOrigin.Y) * normalY;
            var measurementOffset = (measurementOrigin.X - datumOrigin.X) * normalX
                + (measurementOrigin.Y - datumOrigin.Y) * normalY;
            if (!Finite(centreOffset) || !Finite(measurementOffset)) return false;
            if (Math.Abs(centreOffset) <= tolerance)
            {
                reason = "The opening centre lies on the chosen datum.";
                return false;
            }
            if (Math.Abs(measuredDistance - Math.Abs(centreOffset)) > tolerance)
            {
                reason = "The native measured value does not reach the opening centre.";
                return false;
            }
            // The endpoints are taken to sit symmetrically about the measurement origin, and the
            // sign of the centre offset orients them. Example: centre offset +500, measured 500,
            // origin offset 250 give half 250, first 0 and second 500, so the check passes.
            var halfSigned = Math.Sign(centreOffset) * measuredDistance * 0.5;
            var firstOffset = measurementOffset - halfSigned;
            var secondOffset = measurementOffset + halfSigned;
            if (Math.Abs(firstOffset) > tolerance || Math.Abs(secondOffset - centreOffset) > tolerance)
            {
                reason = "The native dimension endpoints do not verify the datum and opening centre.";
                return false;
            }
            reason = "";
            return true;
        }

        private static bool Finite(double x) { return !double.IsNaN(x) && !double.IsInfinity(x); }
        private static bool Finite(JalnotiaDimensionLayout.Point2 p) { return Finite(p.X) && Finite(p.Y); }
    }
    internal static class JalnotiaErrorService
    {
        /// <summary>
        /// Uses the generic user message.
        /// </summary>
        public static void Handle(string source, string errorCode, Exception exception)
        {
            Handle(source, errorCode, "The operation could not be completed.", exception);
        }

        /// <summary>
        /// Blank arguments are replaced by fallbacks and values are trimmed. Logging and the dialog
        /// each run in their own try block, so a logging failure still lets the dialog appear.
        /// </summary>
        public static void Handle(string source, string errorCode, string userMessage, Exception exception)
        {
            var safeSource = Normalize(source, "JALNOTIA");
            var safeCode = Normalize(errorCode, "JALNOTIA-ERR-001");
            var safeMessage = Normalize(userMessage, "The operation could not be completed.");

            try
            {
                JalnotiaLogService.Error(safeSource, "Error Code: " + safeCode, exception);
            }
            catch
            {
                // Logging must not replace the original user-facing error.
            }

            try
            {
                // TitleAutoPrefix is false so that Revit does not prefix the title given here.
                var dialog = new TaskDialog("JALNOTIA - Error")
                {
                    TitleAutoPrefix = false,
                    MainInstruction = safeMessage,
                    MainContent = "JALNOTIA encountered an error while performing this operation.\n\n"
                        + "Error ID: " + safeCode + "\n\n"
                        + "Technical details were saved to the JALNOTIA log.",
                    CommonButtons = TaskDialogCommonButtons.Close
                };
                dialog.Show();
            }
            catch
            {
                // This runs within Revit command boundaries and must remain non-fatal.
            }
        }

        /// <summary>
        /// Writes the same error entry as Handle but shows no dialog, so it suits failures the user
        /// need not see.
        /// </summary>
        public static void LogOnly(string source, string errorCode, Exception exception)
        {
            try
            {
                JalnotiaLogService.Error(Normalize(source, "JALNOTIA"),
                    "Error Code: " + Normalize(errorCode, "JALNOTIA-ERR-001"), exception);
            }
            catch
            {
                // Logging must not change normal Revit command behaviour.
            }
        }

        /// <summary>
        /// The user message is logged together with the code at WARNING level, and the dialog then
        /// shows the message with the code.
        /// </summary>
        public static void Warning(string source, string warningCode, string userMessage)
        {
            var safeSource = Normalize(source, "JALNOTIA");
            var safeCode = Normalize(warningCode, "JALNOTIA-WRN-001");
            var safeMessage = Normalize(userMessage, "JALNOTIA completed with a warning.");

            try
            {
                JalnotiaLogService.Warning(safeSource, "Warning Code: " + safeCode + " | " + safeMessage);
            }
            catch
            {
                // Logging must not prevent the warning dialog from appearing.
            }

            try
            {
                var dialog = new TaskDialog("JALNOTIA - Warning")
                {
                    TitleAutoPrefix = false,
                    MainInstruction = safeMessage,
                    MainContent = "Warning ID: " + safeCode,
                    CommonButtons = TaskDialogCommonButtons.Close
                };
                dialog.Show();
            }
            catch
            {
                // This runs within Revit command boundaries and must remain non-fatal.
            }
        }

        /// <summary>
        /// Null, empty or whitespace input returns the fallback; any other value is trimmed.
        /// </summary>
        private static string Normalize(string value, string fallback)
        {
            return string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
        }
    }
    internal static class JalnotiaLinkPhasePolicy
    {
        /// <summary>
        /// Inactive is true only for Future and Past. A non-empty Issue marks an ambiguous case.
        /// Basis records whether the status came from the native value or from the phase indices.
        /// </summary>
        internal sealed class Result
        {
            public bool Inactive;
            public string Issue = "";
            public string EffectiveStatus = "";
            public string Basis = "";
        }

        /// <summary>
        /// Checks run in order. No phases gives NotApplicable; any native status other than "None"
        /// is used directly; only then are the indices into the ordered phase list used. A
        /// demolition index of -1 means no demolition, and anything below -1 means it could not be
        /// resolved.
        /// </summary>
        internal static Result EvaluateLink(bool hasPhases, string nativeStatus, int viewPhaseIndex = -1,
            int createdPhaseIndex = -1, int demolishedPhaseIndex = -1, bool lifecycleRead = false)
        {
            if (!hasPhases) return new Result { EffectiveStatus = "NotApplicable", Basis = "no-instance-phases" };
            // The comparison is ordinal and case-sensitive. A null status is not "None", so it
            // goes to FromStatus and ends as "Unavailable".
            if (!string.Equals(nativeStatus, "None", StringComparison.Ordinal))
                return FromStatus(nativeStatus, "native-status");
            if (!lifecycleRead)
                return Ambiguous("None", "native-lifecycle",
                    "The intersecting host link reports an undefined phase status, and its native lifecycle could not be resolved.");
            if (viewPhaseIndex < 0)
                return Ambiguous("None", "native-lifecycle",
                    "The intersecting host link's active phase could not be located in its document's ordered phase list.");
            if (createdPhaseIndex < 0)
                return Ambiguous("None", "native-lifecycle",
                    "The intersecting host link has no verified native creation phase.");
            if (demolishedPhaseIndex < -1)
                return Ambiguous("None", "native-lifecycle",
                    "The intersecting host link's demolition phase could not be resolved; it was not treated as no demolition.");
            if (demolishedPhaseIndex >= 0 && demolishedPhaseIndex < createdPhaseIndex)
                return Ambiguous("None", "native-lifecycle",
                    "The intersecting host link's native demolition phase precedes its creation phase.");

            string effective;
            // Example with view phase 2: created 1 with no demolition gives Existing, created 3
            // gives Future, demolished 1 gives Past, and created and demolished both at 2 gives
            // Temporary.
            if (createdPhaseIndex > viewPhaseIndex) effective = "Future";
            else if (demolishedPhaseIndex >= 0 && demolishedPhaseIndex < viewPhaseIndex) effective = "Past";
            else if (demolishedPhaseIndex == viewPhaseIndex)
                effective = createdPhaseIndex == viewPhaseIndex ? "Temporary" : "Demolished";
            else effective = createdPhaseIndex == viewPhaseIndex ? "New" : "Existing";

            return FromStatus(effective, "native-lifecycle");
        }

        /// <summary>
        /// Existing and New are active with no issue, Future and Past are inactive, and Temporary,
        /// Demolished and any other value are returned with an Issue.
        /// </summary>
        private static Result FromStatus(string status, string basis)
        {
            switch (status)
            {
                case "Existing":
                case "New":
                    return new Result { EffectiveStatus = status, Basis = basis };
                case "Future":
                case "Past":
                    return new Result { Inactive = true, EffectiveStatus = status, Basis = basis };
                case "Temporary":
                    return Ambiguous(status, basis,
                        "An intersecting host link is created and demolished in the active phase; physical hosting is ambiguous.");
                case "Demolished":
                    return Ambiguous(status, basis,
                        "An intersecting host link is demolished in the active phase; physical hosting is ambiguous.");
                default:
                    // Unknown strings are kept as the status; null or empty becomes "Unavailable".
                    return Ambiguous(string.IsNullOrEmpty(status) ? "Unavailable" : status, basis,
                        "The intersecting host link's phase status is unavailable or unsupported.");
            }
        }

        private static Result Ambiguous(string status, string basis, string issue)
        {
            return new Result { EffectiveStatus = status, Basis = basis, Issue = issue };
        }
    }

    internal static class JalnotiaLogService
    {
        private const int LogRetentionDays = 30;
        private static readonly object SyncRoot = new object();
        /// <summary>
        /// Set by Initialize and written into each new file's header; it stays "Unknown" if
        /// Initialize gets a blank value.
        /// </summary>
        private static string _revitVersion = "Unknown";

        public static string LogsFolder
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "JALNOTIA",
                    "Logs");
            }
        }

        public static string CurrentLogFile
        {
            get
            {
                // The local date is recomputed on every access, so entries roll into a new file
                // after midnight.
                return Path.Combine(LogsFolder, "JALNOTIA_" + DateTime.Now.ToString("yyyy-MM-dd") + ".log");
            }
        }

        /// <summary>
        /// Call once at load. It creates the folder, prunes old logs, and then writes a startup
        /// entry; any failure is swallowed.
        /// </summary>
        public static void Initialize(string revitVersion)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(revitVersion))
                    _revitVersion = revitVersion.Trim();

                EnsureLogFolder();
                CleanupOldLogs();
                Write("INFO", "SYSTEM", "JALNOTIA initialized. Version: 0.4.24; Revit: " + _revitVersion + ".");
            }
            catch
            {
                // Logging must never prevent JALNOTIA from loading.
            }
        }

        public static void CommandStart(string commandName)
        {
            Write("INFO", NormalizeSource(commandName), "Command started.");
        }

        public static void CommandSuccess(string commandName)
        {
            Write("INFO", NormalizeSource(commandName), "Command completed successfully.");
        }

        public static void Info(string source, string message)
        {
            Write("INFO", NormalizeSource(source), message);
        }

        public static void Warning(string source, string message)
        {
            Write("WARNING", NormalizeSource(source), message);
        }

        public static void Error(string source, Exception exception)
        {
            Error(source, null, exception);
        }

        /// <summary>
        /// Builds a multi-line entry from the optional message, the exception's type, message and
        /// stack trace, and the full ToString of its inner exception, then logs it at ERROR level.
        /// </summary>
        public static void Error(string source, string message, Exception exception)
        {
            try
            {
                var builder = new StringBuilder();

                if (!string.IsNullOrWhiteSpace(message))
                    builder.AppendLine(message.Trim());

                if (exception != null)
                {
                    builder.AppendLine("Exception Type: " + exception.GetType().FullName);
                    builder.AppendLine("Message: " + exception.Message);

                    if (!string.IsNullOrWhiteSpace(exception.StackTrace))
                    {
                        builder.AppendLine("Stack Trace:");
                        builder.AppendLine(exception.StackTrace);
                    }

                    if (exception.InnerException != null)
                    {
                        builder.AppendLine("Inner Exception:");
                        builder.AppendLine(exception.InnerException.ToString());
                    }
                }

                Write("ERROR", NormalizeSource(source), builder.ToString().Trim());
            }
            catch
            {
                // Logging failures must not interfere with normal JALNOTIA behaviour.
            }
        }

        /// <summary>
        /// The lock serialises writers within this process. The file is opened in append mode once
        /// per entry and written as UTF-8 without a byte-order mark.
        /// </summary>
        private static void Write(string level, string source, string message)
        {
            try
            {
                lock (SyncRoot)
                {
                    EnsureLogFolder();

                    // Checked before the StreamWriter opens, because opening in append mode
                    // creates the file and the header would then never be written.
                    var isNewFile = !File.Exists(CurrentLogFile);

                    using (var writer = new StreamWriter(CurrentLogFile, true, new UTF8Encoding(false)))
                    {
                        if (isNewFile)
                            WriteHeader(writer);

                        writer.WriteLine("============================================================");
                        writer.WriteLine("Time: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
                        writer.WriteLine("Level: " + SafeText(level));
                        writer.WriteLine("Source: " + SafeText(source));

                        if (!string.IsNullOrWhiteSpace(message))
                        {
                            writer.WriteLine("Message:");
                            writer.WriteLine(message.Trim());
                        }

                        writer.WriteLine();
                    }
                }
            }
            catch
            {
                // Never allow logging failures to stop JALNOTIA.
            }
        }

        private static void WriteHeader(StreamWriter writer)
        {
            if (writer == null)
                return;

            writer.WriteLine("JALNOTIA LOG");
            writer.WriteLine("Product: Opening Management Suite");
            writer.WriteLine("JALNOTIA Version: 0.4.24");
            writer.WriteLine("Build Stage: Beta");
            writer.WriteLine("Revit Version: " + SafeText(_revitVersion));
            writer.WriteLine("Created: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            writer.WriteLine();
        }

        private static void EnsureLogFolder()
        {
            if (!Directory.Exists(LogsFolder))
                Directory.CreateDirectory(LogsFolder);
        }

        private static void CleanupOldLogs()
        {
            try
            {
                if (!Directory.Exists(LogsFolder))
                    return;

                // Files whose last write is more than 30 days before now are deleted; for example,
                // a file last written 31 days ago is removed.
                var cutoff = DateTime.Now.AddDays(-LogRetentionDays);

                // The pattern matches only JALNOTIA_*.log in the top folder, so other files there are
                // never deleted.
                foreach (var file in Directory.GetFiles(LogsFolder, "JALNOTIA_*.log",
                             SearchOption.TopDirectoryOnly))
                {
                    try
                    {
                        var info = new FileInfo(file);

                        if (info.LastWriteTime < cutoff)
                            info.Delete();
                    }
                    catch
                    {
                        // Ignore files that cannot be deleted.
                    }
                }
            }
            catch
            {
                // Logging cleanup must not affect JALNOTIA.
            }
        }

        private static string NormalizeSource(string source)
        {
            return string.IsNullOrWhiteSpace(source) ? "JALNOTIA" : source.Trim();
        }

        /// <summary>
        /// Blank values are written as "Unknown" so that every header and entry field has text.
        /// </summary>
        private static string SafeText(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? "Unknown" : value.Trim();
        }
    }
}
