/*
 * Shows a named value with optional units as a user control. Four dependency properties share one
 * Changed callback. Whenever any of them changes, that callback rewrites the name, value and units
 * text, the padding and the units visibility from the current property values. SpecialImage and
 * ValueTextDecorations bypass this and act on the named elements directly.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SolvoZo.GUILibrary
{
    /// <summary>
    /// Interaction logic for ValueDisplay.xaml
    /// </summary>
    public partial class ValueDisplay : UserControl
    {
        private static DependencyProperty ValueNameProperty = DependencyProperty.Register("ValueName", typeof(string), typeof(ValueDisplay), new PropertyMetadata(new PropertyChangedCallback(Changed)));
        private static DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(string), typeof(ValueDisplay), new PropertyMetadata(new PropertyChangedCallback(Changed)));
        private static DependencyProperty UnitsProperty = DependencyProperty.Register("Units", typeof(string), typeof(ValueDisplay), new PropertyMetadata(new PropertyChangedCallback(Changed)));
        /// <summary>
        /// Padding defaults to 5 on all sides of the name and units labels. It is only applied once
        /// some property changes, since Changed is the only code that sets it.
        /// </summary>
        private static DependencyProperty TextPaddingProperty = DependencyProperty.Register("TextPadding", typeof(double), typeof(ValueDisplay), new PropertyMetadata(5.0, new PropertyChangedCallback(Changed)));

        public ValueDisplay()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Refreshes every part rather than just the changed one, so setting any property also
        /// applies the current values of the others.
        /// </summary>
        private static void Changed(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            ValueDisplay ctrl = (ValueDisplay)obj;
            ctrl.lblName.Text = ctrl.ValueName;
            // Names longer than 12 characters get the full name as a tooltip. The tooltip is not
            // cleared if a later name is shorter.
            if (ctrl.ValueName != null && ctrl.ValueName.Length > 12)
            {
                ctrl.lblName.ToolTip = ctrl.ValueName;
            }
            ctrl.txtValue.Text = ctrl.Value;
            ctrl.lblUnits.Text = ctrl.Units;
            ctrl.lblName.Padding = new Thickness(ctrl.TextPadding);
            ctrl.lblUnits.Padding = new Thickness(ctrl.TextPadding);
            // A null or empty Units hides the label; Hidden still reserves its layout space,
            // unlike Collapsed.
            if (ctrl.Units != null && ctrl.Units.Length > 0)
            {
                ctrl.lblUnits.Visibility = Visibility.Visible;
            }
            else
            {
                ctrl.lblUnits.Visibility = Visibility.Hidden;
            }
        }

        public string ValueName
        {
            get { return (string)GetValue(ValueNameProperty); }
            set
            {
                SetValue(ValueNameProperty, value);
            }
        }
        public string Value
        {
            get { return (string)GetValue(ValueProperty); }
            set
            {
                SetValue(ValueProperty, value);
            }
        }
        public string Units
        {
            get { return (string)GetValue(UnitsProperty); }
            set
            {
                SetValue(UnitsProperty, value);
            }
        }

        public double TextPadding
        {
            get { return (double)GetValue(TextPaddingProperty); }
            set
            {
                SetValue(TextPaddingProperty, value);
            }
        }

        /// <summary>
        /// Write-only: setting any image, null included, makes the image element visible.
        /// </summary>
        public ImageSource SpecialImage
        {
            set
            {
                this.imgSpecial.Source = value;
                this.imgSpecial.Visibility = Visibility.Visible;
            }
        }
        /// <summary>
        /// Passes straight through to the value text block; as a plain CLR property it cannot be a
        /// binding target.
        /// </summary>
        public TextDecorationCollection ValueTextDecorations
        {
            get { return this.txtValue.TextDecorations; }
            set { this.txtValue.TextDecorations = value; }
        }


        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {

        }
    }
}
