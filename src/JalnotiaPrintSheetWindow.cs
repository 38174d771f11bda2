/*
 * Builds and runs a modal dialog that collects the settings for producing a new variable-length
 * sheet from a source plan, a reference sheet and one of that sheet's length parameters. The
 * constructor lays out labelled inputs with default values, picks initial selections, and
 * optionally restores an earlier `PrintSheetOptions`. Changing the reference sheet reloads the
 * length list through `LoadLengths`. Pressing OK parses every numeric box through `Number`, checks
 * cross-field limits, and publishes the result in `Options` before closing. `CreateIcon` is a
 * standalone helper that draws a small frozen image.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace JALNOTIA
{
    internal sealed class JalnotiaPrintSheetWindow : Window
    {
        /// <summary>
        /// The combo boxes and text boxes are kept as fields because the OK handler and
        /// `LoadLengths` read them after the constructor has returned.
        /// </summary>
        private readonly ComboBox source;
        private readonly ComboBox reference;
        private readonly ComboBox length;
        private readonly TextBox left;
        private readonly TextBox right;
        private readonly TextBox top;
        private readonly TextBox bottom;
        private readonly TextBox gap;
        private readonly TextBox maxLength;
        private readonly TextBox regionWidth;
        private readonly TextBox emptyGap;
        private readonly TextBox context;
        private readonly TextBox prefix;
        private readonly TextBox sheetName;
        private readonly CheckBox overview;
        private readonly CheckBox rotation;
        /// <summary>
        /// Set only when every check in the OK handler passes, just before `DialogResult` becomes
        /// true, so callers should read it only after a true dialog result.
        /// </summary>
        internal PrintSheetOptions Options { get; private set; }

        internal JalnotiaPrintSheetWindow(IList<PrintSheetChoice> sources, IList<PrintReferenceSheet> sheets,
            long activeViewId, PrintSheetOptions previous = null)
        {
            Title = "JALNOTIA - Prepare Opening Sheet";
            Width = 680; Height = 780; MinWidth = 580; MinHeight = 480;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;
            FontFamily = new FontFamily("Segoe UI"); FontSize = 13; Background = Brushes.White;
            var root = new DockPanel { Margin = new Thickness(20), Background = Brushes.White };
            Content = root;
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
            DockPanel.SetDock(buttons, Dock.Bottom);
            root.Children.Add(buttons);
            var cancel = new Button { Content = "Cancel", IsCancel = true, Margin = new Thickness(5), Padding = new Thickness(15, 6, 15, 6) };
            var ok = new Button { Content = "Preview regions", IsDefault = true, Margin = new Thickness(5), Padding = new Thickness(15, 6, 15, 6) };
            buttons.Children.Add(cancel); buttons.Children.Add(ok);
            var panel = new StackPanel();
            root.Children.Add(new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled });
            panel.Children.Add(new TextBlock { Text = "Create a new variable-length sheet at 1:25", FontSize = 20,
                FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 8) });
            panel.Children.Add(new TextBlock
            {
                Text = "The original sheet and view are preserved. Dimensions are paper millimetres. Reserve space for the title block and legend. " +
                    "Preferred region width is a split target; a protected region may stay wider within the maximum sheet length.",
                TextWrapping = TextWrapping.Wrap, FlowDirection = System.Windows.FlowDirection.LeftToRight,
                Margin = new Thickness(0, 0, 0, 14)
            });
            // The view whose Id matches `activeViewId` is chosen first, with the first entry as a
            // fallback; an empty list leaves the selection null.
            source = new ComboBox { ItemsSource = sources,
                SelectedItem = sources.FirstOrDefault(x => x.Id == activeViewId) ?? sources.FirstOrDefault() };
            // The reference is chosen in three steps: a sheet whose Id equals the active view Id,
            // then the first sheet whose `Height` is between 800 and 860 inclusive, then the first
            // sheet.
            reference = new ComboBox { ItemsSource = sheets,
                SelectedItem = sheets.FirstOrDefault(x => x.Id == activeViewId) ??
                    sheets.FirstOrDefault(x => x.Height >= 800 && x.Height <= 860) ?? sheets.FirstOrDefault() };
            length = new ComboBox();
            Add(panel, "Source plan at 1:25", source);
            Add(panel, "Reference sheet", reference);
            Add(panel, "Variable length parameter", length);
            // The handler is attached before the first `LoadLengths` call, so every later change
            // of reference, including the restore below, repopulates and reselects the length
            // list.
            reference.SelectionChanged += (sender, args) => LoadLengths();
            LoadLengths();
            left = Field(panel, "Left margin", "20");
            right = Field(panel, "Right reserved strip: title block + legend", "190");
            top = Field(panel, "Top margin", "20");
            bottom = Field(panel, "Bottom margin", "20");
            maxLength = Field(panel, "Maximum sheet length", "6000");
            regionWidth = Field(panel, "Preferred region width", "900");
            context = Field(panel, "Background around each protected region", "8");
            emptyGap = Field(panel, "Remove empty bands wider than", "60");
            gap = Field(panel, "Gap between viewports", "15");
            prefix = Field(panel, "New sheet number prefix", "JALNOTIA-PRINT");
            sheetName = Field(panel, "New sheet name", "JALNOTIA - Opening execution sheet");
            overview = new CheckBox { Content = "Add numbered orientation map", IsChecked = true, Margin = new Thickness(0, 10, 0, 8) };
            panel.Children.Add(overview);
            rotation = new CheckBox { Content = "Allow 90-degree rotation when a protected region cannot fit upright", IsChecked = true, Margin = new Thickness(0, 0, 0, 8) };
            panel.Children.Add(rotation);
            panel.Children.Add(new TextBlock
            {
                Text = "For blocked regions, background may shrink to 4 mm to find more safe cuts. " +
                    "Openings, tags and dimensions remain protected. Rotated regions are marked in the preview.",
                TextWrapping = TextWrapping.Wrap, Foreground = Brushes.DimGray
            });
            panel.Children.Add(new TextBlock
            {
                Text = "Reference title-block settings, sheet notes, legends and unsplit schedules are copied. Model viewports are not copied. " +
                    "Review sheet issue/status fields and custom printer paper size before printing.",
                TextWrapping = TextWrapping.Wrap, Foreground = Brushes.DimGray
            });
            // A restored source or reference that is no longer in the lists becomes a null
            // selection and not the default; OK then reports the missing choice.
            if (previous != null) {
                source.SelectedItem = sources.FirstOrDefault(x => x.Id == previous.Source.Id);
                reference.SelectedItem = sheets.FirstOrDefault(x => x.Id == previous.Reference.Id);
                // This must run after the reference is restored, because setting
                // `reference.SelectedItem` fires `LoadLengths`, which would otherwise overwrite
                // the length choice. A match needs both the same Id and the same `OnType` flag.
                length.SelectedItem = (reference.SelectedItem as PrintReferenceSheet)?.Lengths.FirstOrDefault(
                    x => x.Id == previous.Length.Id && x.OnType == previous.Length.OnType);
                // Numbers are written with the invariant culture; `Number` falls back to invariant
                // parsing, so these texts read back correctly even where the current culture uses
                // a comma decimal.
                left.Text = Format(previous.Left); right.Text = Format(previous.Right); top.Text = Format(previous.Top);
                bottom.Text = Format(previous.Bottom); gap.Text = Format(previous.Gap); maxLength.Text = Format(previous.MaxLength);
                regionWidth.Text = Format(previous.MaxRegionWidth); emptyGap.Text = Format(previous.EmptyGap);
                context.Text = Format(previous.Context); prefix.Text = previous.NumberPrefix; sheetName.Text = previous.SheetName;
                overview.IsChecked = previous.Overview; rotation.IsChecked = previous.AllowRotation;
            }
            // Any `ArgumentException` from parsing or the checks is caught and shown as a warning.
            // The dialog stays open, and `Options` keeps its earlier value.
            ok.Click += (sender, args) => {
                try {
                    // Each range is inclusive and in millimetres. For example, `Gap` must lie
                    // within 1–100, and `MaxLength` within 300–20000. The first out-of-range box
                    // stops the build with its own message.
                    var choice = new PrintSheetOptions {
                        Source = source.SelectedItem as PrintSheetChoice, Reference = reference.SelectedItem as PrintReferenceSheet,
                        Length = length.SelectedItem as PrintLengthChoice, Left = Number(left, 0, 500), Right = Number(right, 0, 1000),
                        Top = Number(top, 0, 500), Bottom = Number(bottom, 0, 500), Gap = Number(gap, 1, 100),
                        MaxLength = Number(maxLength, 300, 20000), MaxRegionWidth = Number(regionWidth, 100, 5000),
                        Context = Number(context, 1, 100), EmptyGap = Number(emptyGap, 5, 2000),
                        NumberPrefix = prefix.Text.Trim(), SheetName = sheetName.Text.Trim(),
                        Overview = overview.IsChecked == true, AllowRotation = rotation.IsChecked == true
                    };
                    if (choice.Source == null || choice.Reference == null || choice.Length == null)
                        throw new ArgumentException("Select a source, reference sheet and editable length parameter.");
                    // A region must be wider than the context margin on both of its sides. With
                    // width 900 and context 8, 900 > 16 passes; with width 100 and context 50, 100
                    // ≤ 100 is rejected. Blank prefix or name texts, after trimming, are also
                    // rejected.
                    if (choice.UsableHeight < 100 || choice.UsableWidthLimit < 100 ||
                        choice.MaxRegionWidth <= 2 * choice.Context || choice.NumberPrefix.Length == 0 ||
                        choice.SheetName.Length == 0)
                        throw new ArgumentException("The usable area or naming settings are invalid.");
                    Options = choice; DialogResult = true;
                } catch (Exception ex) {
                    MessageBox.Show(this, ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            };
        }
        private static string Format(double number) { return number.ToString(CultureInfo.InvariantCulture); }
        /// <summary>
        /// Without a reference sheet the list and selection are both cleared. Otherwise the first
        /// parameter is preselected whose name, with spaces removed, contains the fixed non-Latin
        /// token, or whose name contains "length" in any case; failing that, the first parameter is
        /// used.
        /// </summary>
        private void LoadLengths() {
            var sheet = reference.SelectedItem as PrintReferenceSheet;
            length.ItemsSource = sheet == null ? null : sheet.Lengths;
            length.SelectedItem = sheet == null ? null :
                sheet.Lengths.FirstOrDefault(x => x.Name.Replace(" ", "").Contains("אורך") || x.Name.IndexOf("length", StringComparison.OrdinalIgnoreCase) >= 0)
                ?? sheet.Lengths.FirstOrDefault();
        }
        /// <summary>
        /// Creates a text box with its default text, adds it under a label, and returns it so the
        /// caller can keep it in a field.
        /// </summary>
        private static TextBox Field(Panel panel, string label, string value)
        {
            var box = new TextBox { Text = value }; Add(panel, label, box); return box;
        }
        /// <summary>
        /// Each control is stacked under its own wrapping label in the vertical panel, so the order
        /// of calls in the constructor sets the on-screen order.
        /// </summary>
        private static void Add(Panel panel, string label, FrameworkElement control)
        {
            panel.Children.Add(new TextBlock { Text = label, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 3) });
            control.MinHeight = 26; panel.Children.Add(control);
        }

        /// <summary>
        /// Parsing tries the current culture first, then the invariant culture.
        /// `NumberStyles.Float` excludes thousands separators, so "1,000" fails in both when comma
        /// is a group separator. NaN, infinities and values outside the inclusive `min`–`max` range
        /// are rejected with a message that quotes the text and the range.
        /// </summary>
        private static double Number(TextBox box, double min, double max)
        {
            double value;
            if ((!double.TryParse(box.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out value)
                && !double.TryParse(box.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                || double.IsNaN(value) || double.IsInfinity(value) || value < min || value > max)
                throw new ArgumentException("Invalid value: " + box.Text + ". Expected " + min + "–" + max + " mm.");
            return value;
        }

        /// <summary>
        /// Draws a 32×32 vector icon of a sheet with three opening rectangles, a strip near the
        /// right edge, and short connector lines between them.
        /// </summary>
        internal static ImageSource CreateIcon()
        {
            var group = new DrawingGroup();
            var line = new Pen(new SolidColorBrush(Color.FromRgb(87, 109, 131)), 1.5);
            var opening = new Pen(new SolidColorBrush(Color.FromRgb(31, 103, 187)), 1.5);
            using (var context = group.Open()) {
                // The transparent full-size rectangle fixes the drawing bounds at 32×32; without
                // it the image would shrink to the visible strokes, which start at x = 2.
                context.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, 32, 32));
                context.DrawRoundedRectangle(Brushes.White, line, new Rect(2, 5, 28, 22), 1, 1);
                var fill = new SolidColorBrush(Color.FromRgb(226, 239, 252));
                context.DrawRectangle(fill, opening, new Rect(5, 8, 8, 7));
                context.DrawRectangle(fill, opening, new Rect(5, 18, 8, 6));
                context.DrawRectangle(fill, opening, new Rect(16, 8, 7, 16));
                context.DrawLine(line, new Point(26, 6), new Point(26, 26));
                context.DrawLine(line, new Point(26, 21), new Point(30, 21));
                context.DrawLine(opening, new Point(9, 15), new Point(9, 18));
                context.DrawLine(opening, new Point(13, 21), new Point(16, 21));
            }
            // Freezing the group and the image makes them read-only. Frozen WPF objects can be
            // shared across threads and avoid change tracking.
            group.Freeze();
            var image = new DrawingImage(group); image.Freeze(); return image;
        }
    }
}
