// Stand-in for Telerik UI for WPF (see README.md): context menus and their items, the expander,
// the busy indicator, the step progress bar and the map type.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace Telerik.Windows.Controls
{
    /// <summary>A context menu, attached to any element through RadContextMenu.ContextMenu.</summary>
    public partial class RadContextMenu : ContextMenu
    {
        public static readonly DependencyProperty ContextMenuProperty = DependencyProperty.RegisterAttached(
            "ContextMenu", typeof(RadContextMenu), typeof(RadContextMenu),
            new PropertyMetadata(null, (d, e) => { if (d is FrameworkElement element) element.ContextMenu = (ContextMenu)e.NewValue; }));

        public static RadContextMenu GetContextMenu(DependencyObject element) => (RadContextMenu)element.GetValue(ContextMenuProperty);

        public static void SetContextMenu(DependencyObject element, RadContextMenu value) => element.SetValue(ContextMenuProperty, value);
    }

    /// <summary>A menu item whose Click is a RadRoutedEventHandler.</summary>
    public partial class RadMenuItem : MenuItem
    {
        public static new readonly RoutedEvent ClickEvent = EventManager.RegisterRoutedEvent(
            nameof(Click), RoutingStrategy.Bubble, typeof(RadRoutedEventHandler), typeof(RadMenuItem));

        public new event RadRoutedEventHandler Click
        {
            add => AddHandler(ClickEvent, value);
            remove => RemoveHandler(ClickEvent, value);
        }

        protected override void OnClick()
        {
            base.OnClick();
            RaiseEvent(new RadRoutedEventArgs(ClickEvent, this));
        }
    }

    public partial class RadMenuSeparatorItem : Separator
    {
    }

    public partial class RadExpander : Expander
    {
    }

    /// <summary>Covers the area it is placed over with a running progress bar while IsBusy.</summary>
    public partial class RadBusyIndicator : ContentControl
    {
        public static readonly DependencyProperty IsBusyProperty = DependencyProperty.Register(
            nameof(IsBusy), typeof(bool), typeof(RadBusyIndicator),
            new PropertyMetadata(false, (d, e) => ((RadBusyIndicator)d).Visibility = (bool)e.NewValue ? Visibility.Visible : Visibility.Collapsed));

        public RadBusyIndicator()
        {
            Visibility = Visibility.Collapsed;
            Background = new SolidColorBrush(Color.FromArgb(0x80, 0xFF, 0xFF, 0xFF));
            Content = new ProgressBar { IsIndeterminate = true, Width = 150, Height = 16, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        }

        public bool IsBusy
        {
            get => (bool)GetValue(IsBusyProperty);
            set => SetValue(IsBusyProperty, value);
        }

        protected override void OnRender(DrawingContext dc) => dc.DrawRectangle(Background, null, new Rect(RenderSize));
    }

    /// <summary>
    /// Steps side by side, the selected one in bold. A click on a step raises StepClicked; the
    /// selection moves only when the code sets SelectedIndex.
    /// </summary>
    public partial class RadStepProgressBar : Selector
    {
        public RadStepProgressBar()
        {
            FrameworkElementFactory panel = new FrameworkElementFactory(typeof(UniformGrid));
            panel.SetValue(UniformGrid.RowsProperty, 1);
            ItemsPanel = new ItemsPanelTemplate(panel);
        }

        public event EventHandler<StepProgressBar.StepClickedEventArgs> StepClicked;

        protected override bool IsItemItsOwnContainerOverride(object item) => item is RadStepProgressBarItem;

        protected override DependencyObject GetContainerForItemOverride() => new RadStepProgressBarItem();

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            if (ContainerFromElement(this, e.OriginalSource as DependencyObject) is RadStepProgressBarItem step)
                StepClicked?.Invoke(this, new StepProgressBar.StepClickedEventArgs(ItemContainerGenerator.ItemFromContainer(step)));
        }
    }

    public partial class RadStepProgressBarItem : ContentControl
    {
        public RadStepProgressBarItem()
        {
            Padding = new Thickness(8, 4, 8, 4);
            HorizontalContentAlignment = HorizontalAlignment.Center;
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (e.Property == Selector.IsSelectedProperty)
                FontWeight = (bool)e.NewValue ? FontWeights.Bold : FontWeights.Normal;
        }
    }

    /// <summary>The map control; its callers only test a target's type against it.</summary>
    public partial class RadMap : Control
    {
    }
}

namespace Telerik.Windows.Controls.StepProgressBar
{
    public class StepClickedEventArgs : EventArgs
    {
        public StepClickedEventArgs(object clickedItem)
        {
            ClickedItem = clickedItem;
        }

        public object ClickedItem { get; }
    }
}
