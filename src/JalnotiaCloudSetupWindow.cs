/*
 * A fixed-size modal WPF dialog, built in code, that collects a project key, a project name and a
 * model role for connecting a model to the cloud. The caller passes starting values, shows the
 * dialog, and after DialogResult is true reads the trimmed ProjectKey and ProjectName and the
 * Discipline tag. Connect refuses to close the dialog while the key or name is blank.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace JALNOTIA
{
    internal sealed class JalnotiaCloudSetupWindow : Window
    {
        private readonly TextBox _projectKey;
        private readonly TextBox _projectName;
        private readonly ComboBox _discipline;

        internal string ProjectKey => (_projectKey.Text ?? "").Trim();
        internal string ProjectName => (_projectName.Text ?? "").Trim();
        /// <summary>
        /// Returns the Tag of the chosen item, "openings" or "structure", and falls back to
        /// "openings" when nothing with a tag is selected.
        /// </summary>
        internal string Discipline
        {
            get
            {
                var item = _discipline.SelectedItem as ComboBoxItem;
                if (item == null || item.Tag == null) return "openings";
                return item.Tag.ToString();
            }
        }

        internal JalnotiaCloudSetupWindow(string projectKey, string projectName, string discipline)
        {
            Title = "JALNOTIA - Connect Project to Cloud";
            Width = 520;
            Height = 330;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ShowInTaskbar = false;

            var root = new Grid { Margin = new Thickness(24) };
            for (int i = 0; i < 7; i++)
                root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // Labels sit in a fixed 135-pixel column, and the inputs fill the remaining width.
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(135) });
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var help = new TextBlock
            {
                Text = "Connect this Revit model to the shared JALNOTIA project.",
                FontSize = 17,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 18)
            };
            Grid.SetRow(help, 0);
            Grid.SetColumnSpan(help, 2);
            root.Children.Add(help);

            AddLabel(root, "Project key:", 1);
            _projectKey = AddTextBox(root, projectKey, 1);
            AddLabel(root, "Project name:", 2);
            _projectName = AddTextBox(root, projectName, 2);
            AddLabel(root, "Model role:", 3);
            _discipline = new ComboBox { Height = 28, Margin = new Thickness(0, 0, 0, 12) };
            _discipline.Items.Add(new ComboBoxItem { Content = "Openings coordination", Tag = "openings" });
            _discipline.Items.Add(new ComboBoxItem { Content = "Structural review", Tag = "structure" });
            // Any value other than "structure", including null, selects the openings item.
            _discipline.SelectedIndex = discipline == "structure" ? 1 : 0;
            Grid.SetRow(_discipline, 3);
            Grid.SetColumn(_discipline, 1);
            root.Children.Add(_discipline);

            var note = new TextBlock
            {
                Text = "Use the same project key in every participating model. The project number is recommended.",
                TextWrapping = TextWrapping.Wrap,
                Foreground = Brushes.DimGray,
                Margin = new Thickness(0, 2, 0, 18)
            };
            Grid.SetRow(note, 4);
            Grid.SetColumnSpan(note, 2);
            root.Children.Add(note);

            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right
            };
            var cancel = new Button
            {
                Content = "Cancel",
                Width = 90,
                Height = 30,
                Margin = new Thickness(0, 0, 8, 0)
            };
            // Setting DialogResult closes a window that was opened with ShowDialog.
            cancel.Click += (s, e) => DialogResult = false;
            var ok = new Button
            {
                Content = "Connect",
                Width = 100,
                Height = 30,
                IsDefault = true
            };
            ok.Click += (s, e) =>
            {
                // Checks the trimmed properties, so whitespace-only input counts as missing, and
                // the dialog stays open.
                if (string.IsNullOrWhiteSpace(ProjectKey) || string.IsNullOrWhiteSpace(ProjectName))
                {
                    MessageBox.Show(this, "Project key and project name are required.", "JALNOTIA Cloud",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                DialogResult = true;
            };
            buttons.Children.Add(cancel);
            buttons.Children.Add(ok);
            Grid.SetRow(buttons, 5);
            Grid.SetColumnSpan(buttons, 2);
            root.Children.Add(buttons);

            Content = root;
        }

        /// <summary>
        /// Places a label in column 0 of the given row.
        /// </summary>
        private static void AddLabel(Grid root, string text, int row)
        {
            var label = new TextBlock
            {
                Text = text,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 12)
            };
            Grid.SetRow(label, row);
            Grid.SetColumn(label, 0);
            root.Children.Add(label);
        }

        /// <summary>
        /// Places a text box in column 1 of the given row, turning null into empty text, and
        /// returns it so the caller can read it later.
        /// </summary>
        private static TextBox AddTextBox(Grid root, string text, int row)
        {
            var box = new TextBox { Text = text ?? "", Height = 28, Margin = new Thickness(0, 0, 0, 12) };
            Grid.SetRow(box, row);
            Grid.SetColumn(box, 1);
            root.Children.Add(box);
            return box;
        }
    }
}
