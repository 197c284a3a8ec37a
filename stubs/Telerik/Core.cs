// Stand-in for Telerik UI for WPF (see README.md): tree-walking helpers and the base of the
// routed event arguments that the controls of this stand-in raise.
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace Telerik.Windows
{
    /// <summary>Routed event data raised by the controls of this stand-in.</summary>
    public class RadRoutedEventArgs : RoutedEventArgs
    {
        public RadRoutedEventArgs(RoutedEvent routedEvent, object source) : base(routedEvent, source)
        {
        }

        protected override void InvokeEventHandler(System.Delegate genericHandler, object genericTarget)
        {
            if (genericHandler is RadRoutedEventHandler handler)
                handler(genericTarget, this);
            else
                base.InvokeEventHandler(genericHandler, genericTarget);
        }
    }

    public delegate void RadRoutedEventHandler(object sender, RadRoutedEventArgs e);
}

namespace Telerik.Windows.Controls
{
    public static class TreeHelperExtensions
    {
        /// <summary>Every visual descendant of the element that is a T, depth first.</summary>
        public static IEnumerable<T> ChildrenOfType<T>(this DependencyObject element) where T : DependencyObject
        {
            if (element is not Visual && element is not System.Windows.Media.Media3D.Visual3D)
                yield break;
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(element); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(element, i);
                if (child is T match)
                    yield return match;
                foreach (T grandChild in child.ChildrenOfType<T>())
                    yield return grandChild;
            }
        }

        /// <summary>The nearest ancestor of the element (the element itself left out) that is a T, or null.</summary>
        public static T ParentOfType<T>(this DependencyObject element) where T : DependencyObject
        {
            DependencyObject parent = GetParent(element);
            while (parent != null && parent is not T)
                parent = GetParent(parent);
            return (T)parent;
        }

        private static DependencyObject GetParent(DependencyObject element)
        {
            DependencyObject parent = element is Visual || element is System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(element) : null;
            return parent ?? LogicalTreeHelper.GetParent(element);
        }
    }
}
