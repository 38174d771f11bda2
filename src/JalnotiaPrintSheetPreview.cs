/*
 * Shows a modal WPF review of the captured items and proposed crop regions, drawn to scale on a
 * canvas, with a list that sets the order of regions on the sheet. The constructor builds the
 * layout and wires every control to `Draw`, which rebuilds the canvas, the list and the size
 * summary from `Regions` each time. The sort presets replace `Regions` with a new sorted list,
 * while the arrow buttons reorder it in place. After `ShowDialog`, the caller reads `Regions` for
 * the final order and `EditSettings` to tell Back apart from Cancel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace JALNOTIA
{
    /// <summary>
    /// Holds no state beyond its controls and the region order, so every edit is followed by a full
    /// redraw rather than an incremental update.
    /// </summary>
    internal sealed class JalnotiaPrintSheetPreview : Window
    {
        private readonly IList<JalnotiaPrintSheetLayout.Item> items;
        private readonly PrintSheetOptions options;
        private readonly Canvas canvas;
        private readonly ListBox list;
        private readonly TextBlock summary;
        private readonly ComboBox order;
        /// <summary>
        /// Starts as the caller's own list and stays that object until a sort preset swaps in a new
        /// one, so a manual move before any sort also reorders the caller's list.
        /// </summary>
        internal List<JalnotiaPrintSheetLayout.Region> Regions { get; private set; }
        internal bool EditSettings { get; private set; }

        internal JalnotiaPrintSheetPreview(IList<JalnotiaPrintSheetLayout.Item> captured,
            List<JalnotiaPrintSheetLayout.Region> regions, PrintSheetOptions settings)
        {
            items = captured; Regions = regions; options = settings;
            Title = "JALNOTIA - Review safe regions"; Width = 1050; Height = 740;
            MinWidth = 820; MinHeight = 550; ShowInTaskbar = false;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            FontFamily = new FontFamily("Segoe UI"); FontSize = 13; Background = Brushes.White;

            var root = new DockPanel { Margin = new Thickness(18) }; root.Background = Brushes.White; Content = root;
            var bottom = new StackPanel(); DockPanel.SetDock(bottom, Dock.Bottom); root.Children.Add(bottom);
            summary = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 8) };
            bottom.Children.Add(summary);
            bottom.Children.Add(new TextBlock {
                Text = "The final sheet is checked using actual viewport + label bounds. All creation is rolled back if it does not fit. No tag or dimension positions are changed.",
                TextWrapping = TextWrapping.Wrap, Foreground = Brushes.DimGray });
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
            bottom.Children.Add(buttons);
            Button cancel = new Button { Content = "Cancel", IsCancel = true, Margin = new Thickness(5), Padding = new Thickness(15, 7, 15, 7) };
            Button back = new Button { Content = "Back to settings", Margin = new Thickness(5), Padding = new Thickness(15, 7, 15, 7) };
            Button create = new Button { Content = "Create sheet", IsDefault = true, Margin = new Thickness(5), Padding = new Thickness(15, 7, 15, 7) };
            buttons.Children.Add(cancel); buttons.Children.Add(back); buttons.Children.Add(create);
            // Back and Cancel both close with `DialogResult` false, so this flag is the only way
            // the caller can tell that the user wants the settings dialog again.
            back.Click += (s, args) => { EditSettings = true; DialogResult = false; };
            create.Click += (s, args) =>
            {
                // Runs before DialogResult is set, so if validation throws the dialog stays open
                // with the message and no sheet is created.
                try {
                    JalnotiaPrintSheetLayout.ValidateRegions(items, Regions);
                    DialogResult = true;
                } catch (Exception ex) {
                    MessageBox.Show(this, ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            };

            var side = new StackPanel { Width = 270, Margin = new Thickness(0, 0, 15, 0) };
            var sideScroll = new ScrollViewer { Content = side, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
            DockPanel.SetDock(sideScroll, Dock.Left);
            root.Children.Add(sideScroll);
            side.Children.Add(new TextBlock { Text = "Sequence on sheet", FontWeight = FontWeights.SemiBold });
            order = new ComboBox { ItemsSource = new[] { "Top to bottom, left to right", "Clockwise around the plan",
                "Left to right" }, SelectedIndex = 0, Margin = new Thickness(0, 8, 0, 8) };
            side.Children.Add(order);
            list = new ListBox { Height = 360 }; side.Children.Add(list);
            var arrows = new StackPanel { Orientation = Orientation.Horizontal };
            side.Children.Add(arrows);
            Button up = new Button { Content = "↑ Earlier", Margin = new Thickness(3), Padding = new Thickness(10, 5, 10, 5) };
            Button down = new Button { Content = "↓ Later", Margin = new Thickness(3), Padding = new Thickness(10, 5, 10, 5) };
            arrows.Children.Add(up); arrows.Children.Add(down);
            up.Click += (s, args) => Move(-1); down.Click += (s, args) => Move(1);
            side.Children.Add(new TextBlock { Text = "Blue: openings. Gray: protected annotations. Green: crop regions. "
                + "Regions without openings may preserve notes or dimensions. "
                + "Use Back to settings to change the split limits.",
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0) });

            canvas = new Canvas { Width = 700, Height = 500 }; canvas.Background = new SolidColorBrush(Color.FromRgb(247, 249, 252));
            root.Children.Add(new Viewbox { Child = canvas, Stretch = Stretch.Uniform });
            order.SelectionChanged += (s, args) =>
            {
                // Sorting runs on the union of the region bounds, so the clockwise preset turns
                // around the centre of the covered area rather than around the origin.
                var src = JalnotiaPrintSheetLayout.Union(Regions.Select(x => x.Bounds));
                double cx = (src.X0 + src.X1) / 2.0, cy = (src.Y0 + src.Y1) / 2.0;
                if (order.SelectedIndex == 1)
                    Regions = Regions.OrderBy(x =>
                    {
                        // `Atan2` takes the x offset first, so the angle is measured from straight
                        // up toward +x. A region above the centre gives 0, one to the right gives
                        // π/2, one below gives π, and one to the left gives -π/2.
                        double a = Math.Atan2((x.Bounds.X0 + x.Bounds.X1) / 2.0 - cx, (x.Bounds.Y0 + x.Bounds.Y1) / 2.0 - cy);
                        // Shifting by 2π and taking the remainder maps -π/2 to 3π/2. The order is
                        // then top, right, bottom, left, which is clockwise with y pointing up.
                        return (a + Math.PI * 2) % (Math.PI * 2);
                    }).ToList();
                else if (order.SelectedIndex == 2)
                    Regions = Regions.OrderBy(x => x.Bounds.X0).ThenByDescending(x => x.Bounds.Y1).ToList();
                else
                    Regions = Regions.OrderByDescending(x => (x.Bounds.Y0 + x.Bounds.Y1) / 2.0)
                        .ThenBy(x => x.Bounds.X0).ToList();
                Draw();
            };
            Draw();
        }

        /// <summary>
        /// Moves the selected region one step earlier or later. It does nothing when no row is
        /// selected or the step would leave the list.
        /// </summary>
        private void Move(int delta)
        {
            int i = list.SelectedIndex, target = i + delta;
            if (i < 0 || target < 0 || target >= Regions.Count) return;
            var item = Regions[i]; Regions.RemoveAt(i); Regions.Insert(target, item);
            // `Draw` clears and refills the list, which drops the selection, so it is restored
            // afterward to allow repeated clicks on the same region.
            Draw(); list.SelectedIndex = target;
        }

        private void Draw()
        {
            canvas.Children.Clear(); list.Items.Clear();
            var src = JalnotiaPrintSheetLayout.Union(Regions.Select(x => x.Bounds));
            // Fits the union into 660 × 460, leaving a 20-unit margin on the 700 × 500 canvas. For
            // example, a 6600 × 2300 union gives min(0.1, 0.2) = 0.1.
            double scale = Math.Min(660 / src.Width, 460 / src.Height);
            Action<JalnotiaPrintSheetLayout.Box, Brush, Brush, double> draw = (r, fill, stroke, width) =>
            {
                // A 0.5 minimum keeps very thin boxes visible after scaling.
                var rect = new Rectangle { Width = Math.Max(.5, r.Width * scale), Height = Math.Max(.5, r.Height * scale),
                    Fill = fill, Stroke = stroke, StrokeThickness = width };
                Canvas.SetLeft(rect, 20 + (r.X0 - src.X0) * scale);
                // The top edge is measured down from the union's top (`Y1`) because canvas y grows
                // downward while source y grows upward.
                Canvas.SetTop(rect, 20 + (src.Y1 - r.Y1) * scale);
                canvas.Children.Add(rect);
            };
            // Openings sort after the other items so they are drawn last and sit on top of the
            // gray annotations.
            foreach (var item in items.OrderBy(x => x.Opening ? 1 : 0))
                draw(item.Bounds, item.Opening ? Brushes.SteelBlue : Brushes.LightGray, null, 0);
            for (int i = 0; i < Regions.Count; i++)
            {
                // The outline has no fill, so the items underneath stay visible through each
                // region.
                var region = Regions[i]; draw(region.Bounds, null, Brushes.Teal, 2);
                var number = new TextBlock { Text = (i + 1).ToString("00") + (region.RotateOnSheet ? " / 90 CW" : ""),
                    Foreground = Brushes.DarkCyan, Background = Brushes.White,
                    FontWeight = FontWeights.Bold, FontSize = 15 };
                Canvas.SetLeft(number, 22 + (region.Bounds.X0 - src.X0) * scale);
                Canvas.SetTop(number, 22 + (src.Y1 - region.Bounds.Y1) * scale);
                canvas.Children.Add(number);
                list.Items.Add(new TextBlock { MaxWidth = 240, TextWrapping = TextWrapping.Wrap,
                    Text = (i + 1).ToString("00") + " — " + region.OpeningCount + " openings — "
                    + Math.Round(region.PaperWidth) + " × " + Math.Round(region.PaperHeight) + " mm"
                    + (region.RotateOnSheet ? "\nRotate 90 degrees clockwise on sheet" : "") });
            }
            try
            {
                // Each region is packed by its paper size, with 20 added to its height. The
                // overview, when enabled, is a fixed 180 × 200 box placed first.
                var boxes = Regions.Select(x => new JalnotiaPrintSheetLayout.Box(0, 0, x.PaperWidth, x.PaperHeight + 20)).ToList();
                if (options.Overview) boxes.Insert(0, new JalnotiaPrintSheetLayout.Box(0, 0, 180, 200));
                var final = JalnotiaPrintSheetLayout.Pack(boxes, options.UsableHeight, options.Gap, options.UsableWidthLimit);
                // The 0.01 tolerance keeps rounding noise from counting a region at exactly the
                // preferred width as widened.
                int widened = Regions.Count(x => x.PaperWidth > options.MaxRegionWidth + .01);
                // The estimated length is the rightmost packed edge plus the left and right
                // margins, rounded up. The height is taken from the reference size, not from the
                // packing.
                summary.Text = Regions.Count + " regions at 1:25. Estimated sheet: "
                    + Math.Ceiling(final.Max(x => x.Bounds.X1) + options.Left + options.Right) + " × "
                    + Math.Round(options.Reference.Height) + " mm. Actual viewport titles may increase the required length."
                    + (widened > 0 ? " " + widened + " protected region(s) kept wider than the preferred width to avoid unsafe cuts." : "")
                    + " Rotated 90 degrees clockwise: " + Regions.Count(x => x.RotateOnSheet)
                    + ". Reduced background: " + Regions.Count(x => x.Context < options.Context)
                    + ". Map shows source orientation; listed sizes show sheet orientation.";
            }
            catch (Exception ex) { summary.Text = "Estimated packing warning: " + ex.Message + " Use Back to settings to adjust the sheet limits."; }
        }
    }
}
