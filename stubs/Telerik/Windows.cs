// Stand-in for Telerik UI for WPF (see README.md): RadWindow, a content control shown in a
// window of its own, and the alert and confirm dialogs built on it.
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Telerik.Windows.Controls
{
    public enum ResponseButton
    {
        Accept,
        Cancel
    }

    /// <summary>Commands that close the RadWindow holding their source with an OK or Cancel result.</summary>
    public static class WindowCommands
    {
        public static RoutedUICommand Confirm { get; } = new RoutedUICommand("OK", nameof(Confirm), typeof(WindowCommands));
        public static RoutedUICommand Cancel { get; } = new RoutedUICommand("Cancel", nameof(Cancel), typeof(WindowCommands));
    }

    public class WindowClosedEventArgs : EventArgs
    {
        public bool? DialogResult { get; set; }
    }

    public class WindowPreviewClosedEventArgs : EventArgs
    {
        public bool? DialogResult { get; set; }

        /// <summary>Set by a handler to keep the window open.</summary>
        public bool Cancel { get; set; }
    }

    /// <summary>What RadWindow.Alert, Confirm and ConfigureModal show and whom they tell.</summary>
    public class DialogParameters
    {
        public object Content { get; set; }
        public object Header { get; set; }
        public ResponseButton? DefaultFocusedButton { get; set; }
        public DataTemplate IconTemplate { get; set; }
        public object OkButtonContent { get; set; }
        public object CancelButtonContent { get; set; }

        /// <summary>Raised with the RadWindow as sender once the dialog is shown.</summary>
        public event EventHandler Opened;

        /// <summary>Raised with the RadWindow as sender once the dialog is closed.</summary>
        public event EventHandler<WindowClosedEventArgs> Closed;

        internal void OnOpened(RadWindow window) => Opened?.Invoke(window, EventArgs.Empty);

        internal void OnClosed(RadWindow window, WindowClosedEventArgs e) => Closed?.Invoke(window, e);
    }

    /// <summary>
    /// A content control that shows itself in a window of its own. The window takes the size of
    /// the content, its Header as title, and the Owner (else the active window) as owner.
    /// </summary>
    public partial class RadWindow : ContentControl
    {
        public static readonly DependencyProperty HeaderProperty = DependencyProperty.Register(
            nameof(Header), typeof(object), typeof(RadWindow),
            new PropertyMetadata(null, (d, e) => ((RadWindow)d).UpdateTitle()));

        private Window host;
        private bool closingFromCode;

        public RadWindow()
        {
            CommandBindings.Add(new CommandBinding(WindowCommands.Confirm, (s, e) => Close(true)));
            CommandBindings.Add(new CommandBinding(WindowCommands.Cancel, (s, e) => Close(false)));
        }

        public object Header
        {
            get => GetValue(HeaderProperty);
            set => SetValue(HeaderProperty, value);
        }

        /// <summary>When false the user cannot close the window from its frame; Close() still can.</summary>
        public bool CanClose { get; set; } = true;

        /// <summary>Null until the window is closed by an OK (true) or Cancel (false) command or set by code.</summary>
        public bool? DialogResult { get; set; }

        public ContentControl Owner { get; set; }

        public WindowStartupLocation WindowStartupLocation { get; set; } = WindowStartupLocation.CenterOwner;

        public event EventHandler<WindowPreviewClosedEventArgs> PreviewClosed;

        public event EventHandler<WindowClosedEventArgs> Closed;

        public void Show() => CreateHost().Show();

        /// <summary>Shows the window modally and returns once it is closed; the result is in DialogResult.</summary>
        public void ShowDialog() => CreateHost().ShowDialog();

        public void Close()
        {
            if (host == null)
                return;
            closingFromCode = true;
            host.Close();
            closingFromCode = false;
        }

        public void BringToFront() => host?.Activate();

        public static void Alert(DialogParameters parameters) => ConfigureModal(new RadAlert(), parameters);

        public static void Confirm(DialogParameters parameters) => ConfigureModal(new RadConfirm(), parameters);

        /// <summary>
        /// Shows the alert or confirm in a modal RadWindow set up from the parameters and returns
        /// once it is closed; the parameters' Closed event carries the result.
        /// </summary>
        public static void ConfigureModal(RadAlert content, DialogParameters parameters)
        {
            content.Configure(parameters);
            RadWindow window = new RadWindow { Content = content, Header = parameters.Header };
            window.Loaded += (s, e) =>
            {
                content.GetButton(parameters.DefaultFocusedButton).Focus();
                parameters.OnOpened(window);
            };
            window.Closed += (s, e) => parameters.OnClosed(window, e);
            window.ShowDialog();
        }

        private void Close(bool result)
        {
            DialogResult = result;
            Close();
        }

        private Window CreateHost()
        {
            if (host != null)
                return host;
            DialogResult = null;
            host = new Window
            {
                Content = this,
                SizeToContent = SizeToContent.WidthAndHeight,
                WindowStartupLocation = WindowStartupLocation,
                ShowInTaskbar = Navigation.RadWindowInteropHelper.GetShowInTaskbar(this),
            };
            UpdateTitle();
            Window owner = Owner as Window ?? (Owner != null ? Window.GetWindow(Owner) : null)
                ?? Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive);
            if (owner != null && owner.IsLoaded)
                host.Owner = owner;
            host.Closing += Host_Closing;
            host.Closed += Host_Closed;
            return host;
        }

        private void UpdateTitle()
        {
            if (host != null)
                host.Title = Header?.ToString() ?? string.Empty;
        }

        private void Host_Closing(object sender, CancelEventArgs e)
        {
            if (!CanClose && !closingFromCode)
            {
                e.Cancel = true;
                return;
            }
            WindowPreviewClosedEventArgs args = new WindowPreviewClosedEventArgs { DialogResult = DialogResult };
            PreviewClosed?.Invoke(this, args);
            e.Cancel = args.Cancel;
        }

        private void Host_Closed(object sender, EventArgs e)
        {
            Window closed = host;
            host = null;
            closed.Closing -= Host_Closing;
            closed.Closed -= Host_Closed;
            closed.Content = null;
            Closed?.Invoke(this, new WindowClosedEventArgs { DialogResult = DialogResult });
        }
    }

    /// <summary>A message with an optional icon and an OK button, in the panel named DialogButtons.</summary>
    public partial class RadAlert : UserControl
    {
        private readonly ContentPresenter icon = new ContentPresenter { Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Top };
        private readonly ContentPresenter message = new ContentPresenter { VerticalAlignment = VerticalAlignment.Center };
        private readonly Grid buttons = new Grid { Name = "DialogButtons", HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
        private readonly RadButton okButton = new RadButton { Content = "OK", MinWidth = 75, IsDefault = true, Command = WindowCommands.Confirm };

        public RadAlert()
        {
            Padding = new Thickness(12);
            AddButton(okButton);
            DockPanel body = new DockPanel();
            DockPanel.SetDock(buttons, Dock.Bottom);
            body.Children.Add(buttons);
            DockPanel.SetDock(icon, Dock.Left);
            body.Children.Add(icon);
            body.Children.Add(message);
            Content = body;
        }

        protected void AddButton(RadButton button)
        {
            Grid.SetColumn(button, buttons.ColumnDefinitions.Count);
            buttons.ColumnDefinitions.Add(new ColumnDefinition());
            buttons.Children.Add(button);
        }

        internal virtual void Configure(DialogParameters parameters)
        {
            message.Content = parameters.Content;
            icon.ContentTemplate = parameters.IconTemplate;
            icon.Content = parameters.IconTemplate != null ? string.Empty : null;
            if (parameters.OkButtonContent != null)
                okButton.Content = parameters.OkButtonContent;
        }

        internal virtual RadButton GetButton(ResponseButton? button) => okButton;
    }

    /// <summary>An alert with a Cancel button beside OK.</summary>
    public partial class RadConfirm : RadAlert
    {
        private readonly RadButton cancelButton = new RadButton { Content = "Cancel", MinWidth = 75, Margin = new Thickness(8, 0, 0, 0), IsCancel = true, Command = WindowCommands.Cancel };

        public RadConfirm()
        {
            AddButton(cancelButton);
        }

        internal override void Configure(DialogParameters parameters)
        {
            base.Configure(parameters);
            if (parameters.CancelButtonContent != null)
                cancelButton.Content = parameters.CancelButtonContent;
        }

        internal override RadButton GetButton(ResponseButton? button) =>
            button == ResponseButton.Cancel ? cancelButton : base.GetButton(button);
    }
}

namespace Telerik.Windows.Controls.Navigation
{
    public static class RadWindowInteropHelper
    {
        public static readonly DependencyProperty ShowInTaskbarProperty = DependencyProperty.RegisterAttached(
            "ShowInTaskbar", typeof(bool), typeof(RadWindowInteropHelper),
            new PropertyMetadata(true, OnShowInTaskbarChanged));

        public static bool GetShowInTaskbar(DependencyObject element) => (bool)element.GetValue(ShowInTaskbarProperty);

        /// <summary>Applies to the window itself, or to the window that hosts a RadWindow.</summary>
        public static void SetShowInTaskbar(DependencyObject element, bool value) => element.SetValue(ShowInTaskbarProperty, value);

        private static void OnShowInTaskbarChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            Window window = d as Window ?? Window.GetWindow(d);
            if (window != null)
                window.ShowInTaskbar = (bool)e.NewValue;
        }
    }
}
