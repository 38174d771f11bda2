using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Color = System.Windows.Media.Color;
using Point = System.Windows.Point;

namespace JALNOTIA
{
    /// <summary>
    /// Asks Automatic Dimensions for its scope, the dimension style and the offset of the first
    /// dimension line in paper millimetres.
    /// </summary>
    internal sealed class JalnotiaDimensionOptionsWindow : Window
    {
        private readonly CheckBox selectedOnly;
        private readonly ComboBox style;
        private readonly TextBox offset;
        internal JalnotiaDimensionOptions Options { get; private set; }

        internal JalnotiaDimensionOptionsWindow(IList<DimensionType> styles, int selectedCount, int totalCount,
            DimensionType defaultStyle)
        {
            Title = "JALNOTIA - Automatic Dimensions";
            Width = 460; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;
            FontFamily = new FontFamily("Segoe UI"); FontSize = 13; Background = Brushes.White;
            var panel = new StackPanel { Margin = new Thickness(20) };
            Content = panel;
            panel.Children.Add(new TextBlock { Text = "Dimension openings to nearby walls and columns", FontSize = 18,
                FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 8) });
            panel.Children.Add(new TextBlock
            {
                Text = "Openings in this view: " + totalCount + ". Existing verified dimensions are kept; only missing ones are added.",
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10)
            });
            // "Selected only" is offered only when the selection holds openings of this view.
            selectedOnly = new CheckBox
            {
                Content = "Selected openings only (" + selectedCount + ")", IsChecked = selectedCount > 0,
                IsEnabled = selectedCount > 0, Margin = new Thickness(0, 0, 0, 8)
            };
            panel.Children.Add(selectedOnly);
            // The default linear style is preselected when it is one of the compatible styles.
            style = new ComboBox { ItemsSource = styles, DisplayMemberPath = "Name", MinHeight = 26,
                SelectedItem = styles.FirstOrDefault(x => defaultStyle != null && x.Id == defaultStyle.Id) ?? styles.FirstOrDefault() };
            panel.Children.Add(new TextBlock { Text = "Dimension style", Margin = new Thickness(0, 8, 0, 3) });
            panel.Children.Add(style);
            offset = new TextBox { Text = "8", MinHeight = 26 };
            panel.Children.Add(new TextBlock { Text = "Offset from the opening centre (paper mm)", Margin = new Thickness(0, 8, 0, 3) });
            panel.Children.Add(offset);
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin = new Thickness(0, 16, 0, 0) };
            var ok = new Button { Content = "Create dimensions", IsDefault = true, Margin = new Thickness(5), Padding = new Thickness(15, 6, 15, 6) };
            var cancel = new Button { Content = "Cancel", IsCancel = true, Margin = new Thickness(5), Padding = new Thickness(15, 6, 15, 6) };
            buttons.Children.Add(ok); buttons.Children.Add(cancel);
            panel.Children.Add(buttons);
            // Options is set only together with DialogResult. The offset must be above 0 and at
            // most 210 mm, so that the layout's widest offset (offset + 40 mm) stays within 250 mm.
            ok.Click += (sender, args) =>
            {
                double value;
                var chosen = style.SelectedItem as DimensionType;
                if (chosen == null || (!double.TryParse(offset.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out value)
                    && !double.TryParse(offset.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                    || double.IsNaN(value) || value <= 0 || value > 210)
                {
                    MessageBox.Show(this, "Choose a dimension style and an offset above 0 and up to 210 mm.", Title,
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                Options = new JalnotiaDimensionOptions
                {
                    SelectedOnly = selectedOnly.IsChecked == true,
                    DimensionTypeId = chosen.Id,
                    OffsetMm = value,
                };
                DialogResult = true;
            };
        }

        /// <summary>
        /// Builds the 32×32 toolbar icon as a vector drawing: an opening dimensioned from a wall.
        /// </summary>
        internal static ImageSource CreateIcon()
        {
            var group = new DrawingGroup();
            var line = new Pen(new SolidColorBrush(Color.FromRgb(87, 109, 131)), 1.5);
            var opening = new Pen(new SolidColorBrush(Color.FromRgb(31, 103, 187)), 1.5);
            using (var context = group.Open())
            {
                // The transparent full-size rectangle fixes the drawing bounds at 0–32.
                context.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, 32, 32));
                context.DrawRectangle(new SolidColorBrush(Color.FromRgb(200, 205, 212)), line, new Rect(2, 4, 4, 24));
                context.DrawRectangle(new SolidColorBrush(Color.FromRgb(226, 239, 252)), opening, new Rect(18, 16, 10, 10));
                // The dimension line from the wall face to the opening centre, with its witness
                // lines and ticks.
                context.DrawLine(line, new Point(6, 9), new Point(23, 9));
                context.DrawLine(line, new Point(23, 6), new Point(23, 21));
                context.DrawLine(line, new Point(4.5, 11.5), new Point(7.5, 6.5));
                context.DrawLine(line, new Point(21.5, 11.5), new Point(24.5, 6.5));
            }
            group.Freeze();
            var image = new DrawingImage(group); image.Freeze(); return image;
        }
    }
}
