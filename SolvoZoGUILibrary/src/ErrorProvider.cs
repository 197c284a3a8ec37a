/*
 * Marks a WPF Control or Rectangle as invalid and later undoes the mark. DisplayError paints the
 * Control's border or the Rectangle's stroke in a fixed error color and puts the message in its
 * tooltip. The first time an element is flagged, its original brush and tooltip go into two
 * dictionaries keyed by element. ClearError restores those values and forgets them, and ClearAll
 * runs ClearError on every element still recorded. Both methods ignore any other UIElement type.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace SolvoZo.GUILibrary
{
    public class ErrorProvider : FrameworkElement
    {
        private readonly Dictionary<UIElement, Brush> savedBrushes;
        private readonly Dictionary<UIElement, Object> savedToolTips;
        private static readonly Color errorBorderColor = Color.FromRgb(255, 66, 47);

        public ErrorProvider()
        {
            savedBrushes = new Dictionary<UIElement, Brush>();
            savedToolTips = new Dictionary<UIElement, Object>();
        }

        public void DisplayError(UIElement element, string errorMessage)
        {
            if (element is Control)
            {
                Control c = (Control)element;
                // Only the first call saves the original, so flagging an element twice keeps its
                // real pre-error brush rather than the error brush.
                if (!savedBrushes.ContainsKey(c))
                {
                    savedBrushes.Add(c, c.BorderBrush);
                }
                if (!savedToolTips.ContainsKey(c))
                {
                    savedToolTips.Add(c, c.ToolTip);
                }
                c.BorderBrush = new SolidColorBrush(errorBorderColor);
                c.ToolTip = errorMessage;
            }
            else if (element is Rectangle)
            {
                Rectangle r = (Rectangle)element;
                if (!savedBrushes.ContainsKey(r))
                {
                    savedBrushes.Add(r, r.Stroke);
                }
                if (!savedToolTips.ContainsKey(r))
                {
                    savedToolTips.Add(r, r.ToolTip);
                }
                r.Stroke = new SolidColorBrush(errorBorderColor);
                r.ToolTip = errorMessage;
            }
        }

        public void ClearError(UIElement element)
        {
            if (element is Control)
            {
                Control c = (Control)element;
                // If there is no saved entry, because the element was never flagged or is already
                // cleared, the current brush is left unchanged.
                if (savedBrushes.ContainsKey(c))
                {
                    c.BorderBrush = savedBrushes[c];
                    savedBrushes.Remove(c);
                }
                if (savedToolTips.ContainsKey(c))
                {
                    c.ToolTip = savedToolTips[c];
                    savedToolTips.Remove(c);
                }
            }
            else if (element is Rectangle)
            {
                Rectangle r = (Rectangle)element;
                if (savedBrushes.ContainsKey(r))
                {
                    r.Stroke = savedBrushes[r];
                    savedBrushes.Remove(r);
                }
                if (savedToolTips.ContainsKey(r))
                {
                    r.ToolTip = savedToolTips[r];
                    savedToolTips.Remove(r);
                }
            }
        }

        public void ClearAll()
        {
            // The keys are copied to an array first because ClearError removes entries, and
            // removing from a dictionary while enumerating its key collection would throw.
            UIElement[] keys = new UIElement[savedToolTips.Count];
            savedToolTips.Keys.CopyTo(keys, 0);
            foreach (UIElement key in keys)
            {
                ClearError(key);
            }
        }
    }
}
