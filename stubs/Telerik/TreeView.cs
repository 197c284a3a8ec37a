// Stand-in for Telerik UI for WPF (see README.md): a tree view whose items carry check boxes.
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace Telerik.Windows.Controls
{
    public class RadTreeViewCheckEventArgs : RadRoutedEventArgs
    {
        public RadTreeViewCheckEventArgs(RoutedEvent routedEvent, object source, bool isUserInitiated) : base(routedEvent, source)
        {
            IsUserInitiated = isUserInitiated;
        }

        /// <summary>True when the user clicked the check box, false when code set IsChecked.</summary>
        public bool IsUserInitiated { get; }
    }

    /// <summary>
    /// A tree view that shows a check box before each item's header while
    /// IsOptionElementsEnabled is true, and raises Checked and Unchecked with the item as source.
    /// </summary>
    public partial class RadTreeView : TreeView
    {
        public static readonly DependencyProperty IsOptionElementsEnabledProperty = DependencyProperty.Register(
            nameof(IsOptionElementsEnabled), typeof(bool), typeof(RadTreeView), new PropertyMetadata(false));
        public static readonly RoutedEvent CheckedEvent = EventManager.RegisterRoutedEvent(
            nameof(Checked), RoutingStrategy.Bubble, typeof(RadRoutedEventHandler), typeof(RadTreeView));
        public static readonly RoutedEvent UncheckedEvent = EventManager.RegisterRoutedEvent(
            nameof(Unchecked), RoutingStrategy.Bubble, typeof(RadRoutedEventHandler), typeof(RadTreeView));

        public bool IsOptionElementsEnabled
        {
            get => (bool)GetValue(IsOptionElementsEnabledProperty);
            set => SetValue(IsOptionElementsEnabledProperty, value);
        }

        public event RadRoutedEventHandler Checked
        {
            add => AddHandler(CheckedEvent, value);
            remove => RemoveHandler(CheckedEvent, value);
        }

        public event RadRoutedEventHandler Unchecked
        {
            add => AddHandler(UncheckedEvent, value);
            remove => RemoveHandler(UncheckedEvent, value);
        }
    }

    /// <summary>A tree item with a check state of its own; checking an item leaves its children as they are.</summary>
    public partial class RadTreeViewItem : TreeViewItem
    {
        private const string CheckBoxName = "OptionElement";

        public static readonly DependencyProperty IsCheckedProperty = DependencyProperty.Register(
            nameof(IsChecked), typeof(bool?), typeof(RadTreeViewItem),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                (d, e) => ((RadTreeViewItem)d).OnIsCheckedChanged((bool?)e.NewValue)));

        private static readonly DataTemplate CheckHeaderTemplate = CreateHeaderTemplate();

        private bool userChange;

        public RadTreeViewItem()
        {
            HeaderTemplate = CheckHeaderTemplate;
            AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(OnCheckBoxClick));
        }

        public bool? IsChecked
        {
            get => (bool?)GetValue(IsCheckedProperty);
            set => SetValue(IsCheckedProperty, value);
        }

        public ToggleState CheckState =>
            IsChecked == true ? ToggleState.On : IsChecked == false ? ToggleState.Off : ToggleState.Indeterminate;

        private void OnCheckBoxClick(object sender, RoutedEventArgs e)
        {
            // The innermost item owns the clicked box; handling the click keeps it from its parents.
            if (e.OriginalSource is CheckBox box && box.Name == CheckBoxName)
            {
                userChange = true;
                IsChecked = box.IsChecked;
                userChange = false;
                e.Handled = true;
            }
        }

        private void OnIsCheckedChanged(bool? value)
        {
            if (value == true)
                RaiseEvent(new RadTreeViewCheckEventArgs(RadTreeView.CheckedEvent, this, userChange));
            else if (value == false)
                RaiseEvent(new RadTreeViewCheckEventArgs(RadTreeView.UncheckedEvent, this, userChange));
        }

        private static DataTemplate CreateHeaderTemplate()
        {
            FrameworkElementFactory panel = new FrameworkElementFactory(typeof(StackPanel));
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);

            FrameworkElementFactory box = new FrameworkElementFactory(typeof(CheckBox), CheckBoxName);
            box.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            box.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 4, 0));
            box.SetBinding(ToggleButton.IsCheckedProperty, new Binding(nameof(IsChecked))
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(RadTreeViewItem), 1),
                Mode = BindingMode.OneWay,
            });
            box.SetBinding(UIElement.VisibilityProperty, new Binding(nameof(RadTreeView.IsOptionElementsEnabled))
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(RadTreeView), 1),
                Converter = new BooleanToVisibilityConverter(),
            });
            panel.AppendChild(box);

            FrameworkElementFactory header = new FrameworkElementFactory(typeof(ContentPresenter));
            header.SetBinding(ContentPresenter.ContentProperty, new Binding());
            panel.AppendChild(header);

            return new DataTemplate { VisualTree = panel };
        }
    }
}
