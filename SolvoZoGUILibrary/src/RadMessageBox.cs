/*
 * Shows a modal Telerik dialog in place of the WPF MessageBox and returns a MessageBoxResult. Show
 * builds one DialogParameters object holding a wrapped text block, the caption, an optional glyph
 * icon and event handlers. It then opens Alert, Confirm or a modal RadConfirm, depending on the
 * requested buttons. The Closed handler stores the window's DialogResult in a local, and a click
 * on the extra Cancel button clears it. GetMessageBoxResult then maps the stored bool? and the
 * button set to the result.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Telerik.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Controls;


namespace SolvoZo.GUILibrary
{
    // For use in place of WPF MessageBox. MessageBox contains annoying flashing behavior
    // Also, MessageBox always shows an "X" close box and the ShowDialog returns null when closed
    // without selecting any of the options.
    public sealed class RadMessageBox
    {
        /// <summary>
        /// Maps each icon kind to a RadGlyph character reference. Aliases such as Hand or
        /// Exclamation share numeric values with Error and Warning, so they find the same entry.
        /// </summary>
        private static readonly Dictionary<MessageBoxImage, string> messageBoxImageToGlyphDictionary =
            new Dictionary<MessageBoxImage, string> {
                { MessageBoxImage.Information, "&#xe401;" },
                { MessageBoxImage.Question, "&#xe402;" },
                { MessageBoxImage.Warning, "&#xe403;" },
                { MessageBoxImage.Error, "&#xe11c;" }
            };

        public static MessageBoxResult Show(string messageBoxText, string caption)
        {
            // With only OK offered, GetMessageBoxResult returns OK however the window is closed.
            return Show(messageBoxText, caption, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// defaultButton is passed through as the focused button; null leaves the choice to the
        /// Telerik dialog.
        /// </summary>
        public static MessageBoxResult Show(
            string messageBoxText, string caption, MessageBoxButton button,
            MessageBoxImage icon,
            ResponseButton? defaultButton = null
        )
        {
            // Stays null unless the Closed handler runs; null later maps to Cancel for every
            // button set except OK.
            bool? dialogResult = null;
            var extraCancelButtonClicked = false;

            // The text is fixed at 400 pixels wide and wraps, so long messages make the dialog
            // taller rather than wider.
            var radWindowContentSource = new DialogParameters
            {
                Content = new TextBlock { Text = messageBoxText, Width = 400, TextWrapping = TextWrapping.Wrap },
                Header = caption,
                DefaultFocusedButton = defaultButton,
            };

            if (icon != MessageBoxImage.None)
            {
                // A value missing from the dictionary, such as a cast number, throws
                // KeyNotFoundException before any window opens.
                var iconGlyph = messageBoxImageToGlyphDictionary[icon];
                radWindowContentSource.IconTemplate = CreateIconTemplate(iconGlyph);
            }

            // We need to capture the result when the window is closed anyway
            // apparently so we get the DialogResult always as true/false from this event rather
            // than what's returned from the Confirm or Alert methods
            radWindowContentSource.Closed += (s, args) => { dialogResult = args.DialogResult; };

            // Each branch adds its own Opened handler that raises the window above others; Alert
            // offers a single button.
            if (button == MessageBoxButton.OK)
            {
                radWindowContentSource.Opened += (s, args) => { ((RadWindow)s).BringToFront(); };
                RadWindow.Alert(radWindowContentSource);
            }
            else if (button == MessageBoxButton.OKCancel)
            {
                radWindowContentSource.Opened += (s, args) => { ((RadWindow)s).BringToFront(); };
                RadWindow.Confirm(radWindowContentSource);
            }
            else if (button == MessageBoxButton.YesNo)
            {
                // GetMessageBoxResult reads false as No and true as Yes, so only the labels of
                // Confirm's two buttons change.
                radWindowContentSource.CancelButtonContent = "No"; // Cancel button content
                radWindowContentSource.OkButtonContent = "Yes"; // Ok button content

                // Show the no close button
                radWindowContentSource.Opened += (s, args) =>
                {
                    ((RadWindow)s).BringToFront();
                    ((RadWindow)s).CanClose = false;
                };

                // Show the Confirm dialog
                RadWindow.Confirm(radWindowContentSource);
            }
            else if (button == MessageBoxButton.YesNoCancel)
            {
                radWindowContentSource.CancelButtonContent = "No"; // Cancel button content
                radWindowContentSource.OkButtonContent = "Yes"; // Ok button content
                radWindowContentSource.Opened += (s, args) => { ((RadWindow)s).BringToFront(); };

                // A RadConfirm created here, rather than through RadWindow.Confirm, gives access
                // to its visual tree so a third button can be added.
                var confirm = new RadConfirm();
                // The button panel exists only once the template is applied, so the button is
                // added on Loaded.
                confirm.Loaded += (s, e) =>
                {
                    var extraCancelButton = AddExtraCancelButton(confirm);

                    // Only this flag marks the third choice; the reset below overrides whatever
                    // DialogResult the Cancel command leaves.
                    extraCancelButton.Click += (bS, bArgs) => { extraCancelButtonClicked = true; };
                };

                // Show a window containing a "RadConfirm" control.
                RadWindow.ConfigureModal(confirm, radWindowContentSource);
            }

            // reset to null if the user clicked the 3rd button (Cancel)
            if (extraCancelButtonClicked)
            {
                dialogResult = null;
            }

            // Example: YesNoCancel with the extra button clicked gives null, hence Cancel; with No
            // clicked, false gives No.
            return GetMessageBoxResult(dialogResult, button);
        }

        #region Telerik RadMessageBox thingys

        private static DataTemplate CreateIconTemplate(string iconGlyph)
        {
            // The glyph goes in as an XML character reference, which the parser turns into the
            // character RadGlyph draws.
            var xamlMarkup = @"<DataTemplate><telerik:RadGlyph FontSize=""30"" Glyph=""" + iconGlyph + @""" /></DataTemplate>";

            // The markup declares no xmlns attributes, so each prefix it uses is mapped here for
            // the parser.
            var parserContext = new ParserContext();
            parserContext.XmlnsDictionary.Add("telerik", "http://schemas.telerik.com/2008/xaml/presentation");
            parserContext.XmlnsDictionary.Add("x", "http://schemas.microsoft.com/winfx/2006/xaml");
            // The empty prefix makes unprefixed elements such as DataTemplate resolve to WPF
            // presentation types.
            parserContext.XmlnsDictionary.Add(string.Empty, "http://schemas.microsoft.com/winfx/2006/xaml/presentation");

            var template = (DataTemplate)XamlReader.Parse(xamlMarkup, parserContext);
            return template;
        }

        /// <summary>
        /// Checks run in order: OK returns OK before the result is read, then null becomes Cancel
        /// for all other sets.
        /// </summary>
        private static MessageBoxResult GetMessageBoxResult(bool? dialogResult, MessageBoxButton button)
        {
            if (button == MessageBoxButton.OK)
                return MessageBoxResult.OK;
            if (dialogResult == null)
                return MessageBoxResult.Cancel;
            if (button == MessageBoxButton.OKCancel)
            {
                if (dialogResult == false) return MessageBoxResult.Cancel;
                return MessageBoxResult.OK;
            }
            if (button == MessageBoxButton.YesNo || button == MessageBoxButton.YesNoCancel)
            {
                if (dialogResult == false) return MessageBoxResult.No;
                return MessageBoxResult.Yes;
            }
            // Reached only for a button value outside the four handled, with a non-null result.
            return MessageBoxResult.None;
        }

        // Found here:
        // https://stackoverflow.com/questions/29937626/add-custom-buttons-in-telerik-radwindow-radconfirm
        private static RadButton AddExtraCancelButton(RadConfirm confirm)
        {
            // Created up front so a button is returned even without the panel; then it is never
            // shown and never clicked.
            var cancelButton = new RadButton();
            var panel = confirm.ChildrenOfType<Panel>().FirstOrDefault(x => x.Name == "DialogButtons");

            if (panel != null)
            {
                // Expects the panel's first two children to be RadButtons; the cast throws
                // otherwise.
                var styleNormal = (RadButton)panel.Children[0];
                var styleFocused = (RadButton)panel.Children[1];

                // Both existing buttons get a left margin of 10 and no right margin, keeping their
                // top and bottom.
                styleNormal.Margin = new Thickness(10, styleNormal.Margin.Top, 0, styleNormal.Margin.Bottom);
                styleFocused.Margin = new Thickness(10, styleFocused.Margin.Top, 0, styleFocused.Margin.Bottom);

                cancelButton.Command = WindowCommands.Cancel;
                cancelButton.Content = "Cancel";
                cancelButton.Margin = new Thickness(10, styleNormal.Margin.Top, 10, styleNormal.Margin.Bottom); //Margin around Buttons
                // Copying MinWidth keeps the third button as wide as the others at minimum.
                cancelButton.MinWidth = styleNormal.MinWidth; // Default width

                panel.Children.Add(cancelButton);
                // In a Grid the new child would share the first column, so a column is added and
                // the button placed at index 2.
                if (panel is Grid grid)
                {
                    grid.ColumnDefinitions.Add(new ColumnDefinition());
                    Grid.SetColumn(cancelButton, 2);
                }
            }

            return cancelButton;
        }

        #endregion
    }
}
