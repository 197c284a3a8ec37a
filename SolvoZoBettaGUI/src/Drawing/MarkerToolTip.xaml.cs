/*
 * Builds a tooltip body for a chart marker: a trimmed name line, an optional wrapped description,
 * a time line, and then one row per shown series value. Each row has a 25-wide colour swatch and a
 * ValueDisplay. Overall series are skipped unless they are Ln, TaktMax or LAE types. The values
 * list is read by its own index, which advances only for series that are not skipped, so it must
 * hold one entry per kept series, in series order.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

using SolvoZo.GUILibrary;
using SolvoZo.Localisation;
using SolvoZo.Betta.Drawing;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Data.Calculation;

namespace SolvoZo.Betta.GUI.Drawing
{
	public partial class MarkerToolTip : UserControl
	{
		public MarkerToolTip()
		{
			InitializeComponent();
		}

		public MarkerToolTip(string name, string description, string time, IList<SeriesBase> series, IList<AcousticValue> values, bool show2DecimalPlaces) : this()
		{
			// Strips surrounding spaces, tabs and line breaks so the padded text block holds only
			// the label itself.
			name = name.Trim(' ', '\t', '\r', '\n');
			pnlContent.Children.Add(new TextBlock() { Text = name, Padding = new Thickness(0, 3, 0, 3) });
			if (!string.IsNullOrEmpty(description))
			{
				description = description.Trim(' ', '\t', '\r', '\n');
				pnlContent.Children.Add(new TextBlock() { Text = description, TextWrapping = TextWrapping.Wrap, MaxWidth = 400, Padding = new Thickness(0, 0, 0, 2) });
			}
			pnlContent.Children.Add(new TextBlock() { Text = time, Padding = new Thickness(0, 3, 0, 3) });

			// Without both lists, only the name, description and time lines appear.
			if ((values == null) || (series == null))
				return;

			int index = 0;
			foreach (SeriesBase sb in series)
			{
				// A skipped series does not advance index. For example, with series [A, overall X
				// that is not Ln, B], values[0] goes with A and values[1] with B.
				if (sb is OverallSeries &&
					!CalcHelper.IsLnType(sb.Label) &&
					!CalcHelper.IsTaktMaxType(sb.Label) &&
					(sb.Label != "LAE"))
					continue;

				AcousticValue av = values[index];
				// A null entry still uses up its slot, so later values stay aligned, but it adds
				// no row.
				if (av == null)
				{
					++index;
					continue;
				}

				StackPanel spValue = new StackPanel()
				{
					Orientation = Orientation.Horizontal,
				};

				// Stretch.Fill widens the one-unit line to the 25-wide swatch; the series colour's
				// alpha is dropped.
				Line line = new Line()
				{
					Stroke = new SolidColorBrush(Color.FromRgb(sb.Colour.R, sb.Colour.G, sb.Colour.B)),
					StrokeThickness = 3,
					X2 = 1,
					Stretch = Stretch.Fill,
					Margin = new Thickness(2),
					Width = 25
				};

				// Dashes set overall series apart from plain series.
				if (sb is OverallSeries)
				{
					line.StrokeDashArray.Add(2);
					line.StrokeDashArray.Add(1);
				}
				spValue.Children.Add(line);

				ValueDisplay vd = new ValueDisplay() { ValueName = StringManager.GetString(av.Name) };
				if (float.IsNaN(av.ToSingle()))
				{
					vd.Value = "---";
					vd.Units = " ";
				}
				else
				{
					// For example, 63.456 shows as "63.46" with two decimal places, otherwise
					// "63.5".
					vd.Value = av.ToSingle().ToString(show2DecimalPlaces ? "0.00" : "0.0");
					vd.Units = av.Units;
				}
				vd.TextPadding = 2;
				spValue.Children.Add(vd);

				pnlValues.Children.Add(spValue);

				++index;
			}
		}
	}
}
