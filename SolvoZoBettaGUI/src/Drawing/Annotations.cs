/*
 * Builds the dialog in code: a grid over a row of buttons, bound to a collection of copied level
 * annotations. Add and Delete change only that collection, and the graph sees the edits only when
 * Apply writes them back.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using SolvoZo.Betta.Drawing;
using SolvoZo.GUILibrary;

namespace SolvoZo.Betta.GUI.Drawing
{
    /// <summary>
    /// Edits the level annotations of a graph: whether each is shown, its level and its label.
    /// The edits work on copies; OK hands them to the graph and redraws it, Cancel drops them.
    /// </summary>
    public class Annotations : BasicWindow
    {
        private readonly GraphUI graphUI;
        private readonly ObservableCollection<LevelAnnotation> items;
        /// <summary>
        /// Rows come only from the Add button, because the grid's own new-row line is turned off.
        /// </summary>
        private readonly DataGrid grid = new DataGrid { AutoGenerateColumns = false, CanUserAddRows = false, Height = 200, Margin = new Thickness(8) };

        public Annotations(GraphUI graphUI)
        {
            this.graphUI = graphUI;
            Title = Squid.Languages.Language.Annotations;
            SizeToContent = SizeToContent.WidthAndHeight;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // The dialog centres on the window that holds graphUI.
            Owner = Window.GetWindow(graphUI);

            // Annotations of other kinds are kept as they are; the graph draws level annotations only.
            items = new ObservableCollection<LevelAnnotation>(graphUI.Annotations.OfType<LevelAnnotation>().Select(a => new LevelAnnotation(a)));
            grid.ItemsSource = items;
            grid.Columns.Add(new DataGridCheckBoxColumn { Header = Goldfish.Languages.Language.Enabled, Binding = new Binding(nameof(LevelAnnotation.IsEnabled)) });
            grid.Columns.Add(new DataGridTextColumn { Header = Squid.Languages.Language.Level_dB, Binding = new Binding(nameof(LevelAnnotation.Level)), Width = 80 });
            grid.Columns.Add(new DataGridTextColumn { Header = Squid.Languages.Language.Label, Binding = new Binding(nameof(LevelAnnotation.Label)), Width = 200 });

            Button add = new Button { Content = Squid.Languages.Language.Add, MinWidth = 80, Margin = new Thickness(4) };
            // A new row starts at level 0, with the graph's next palette colour and the word for
            // label as its text.
            add.Click += (s, e) => items.Add(new LevelAnnotation(0, graphUI.GetNextPalletteColour(), Squid.Languages.Language.Label));
            Button remove = new Button { Content = Squid.Languages.Language.Delete, MinWidth = 80, Margin = new Thickness(4) };
            // With no row selected this passes null, which Remove ignores.
            remove.Click += (s, e) => items.Remove(grid.SelectedItem as LevelAnnotation);
            // IsDefault makes Enter press OK, and Cancel's IsCancel lets Esc close the dialog with
            // a false result.
            Button ok = new Button { Content = Squid.Languages.Language.OK, MinWidth = 80, Margin = new Thickness(4), IsDefault = true };
            ok.Click += (s, e) => Apply();
            Button cancel = new Button { Content = Squid.Languages.Language.Cancel, MinWidth = 80, Margin = new Thickness(4), IsCancel = true };

            StackPanel buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(4) };
            foreach (Button button in new[] { add, remove, ok, cancel })
                buttons.Children.Add(button);
            DockPanel panel = new DockPanel();
            // The buttons are added before the grid so they take the bottom edge, and the grid, as
            // the last child, fills the rest.
            DockPanel.SetDock(buttons, Dock.Bottom);
            panel.Children.Add(buttons);
            panel.Children.Add(grid);
            Content = panel;
        }

        private void Apply()
        {
            // Commits a cell that is still being edited, so that a value typed but not yet left is
            // in items before they are copied out.
            grid.CommitEdit(DataGridEditingUnit.Row, true);
            // Keeps the annotations of other kinds in their order and puts the edited level
            // annotations after them, in grid order.
            graphUI.Annotations = graphUI.Annotations.Where(a => a is not LevelAnnotation).Concat(items).ToList();
            graphUI.Draw();
            // Setting DialogResult closes the dialog.
            DialogResult = true;
        }
    }
}
