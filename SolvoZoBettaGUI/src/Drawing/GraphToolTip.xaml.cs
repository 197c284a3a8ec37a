/*
 * Builds the hover tooltip for a graph out of a grid with separate rows for time, values, markers
 * and an overlap warning. The parameterless constructor only sets localised captions. The full
 * constructor chains to it and then fills each row from its arguments, collapsing a row to zero
 * height when it has nothing to show. Each value gets a coloured sample line from its series, the
 * formatted reading with units, and a star flag whose legend is shown only when some value uses
 * it.
 */
using SolvoZo.Betta.Data;
using SolvoZo.GUILibrary;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace SolvoZo.Betta.GUI.Drawing
{
    /// <summary>
    /// Tool tip for when mouse hovering over a graph
    /// </summary>
    public partial class GraphToolTip : UserControl
    {
        public GraphToolTip()
        {
            InitializeComponent();

            lblValues.Text = Goldfish.Languages.Language.HighlightedValues;
            lblMarkers.Text = Goldfish.Languages.Language.HighlightedMarkers;
            lblRecalc.Text = Goldfish.Languages.Language._Recalculated;
            lblMax.Text = Goldfish.Languages.Language._Maximum;
            lblOverlapWarning.Text = Goldfish.Languages.Language.TimeHistoryOverlapWarning;
        }
        
        public GraphToolTip(string time, IList<Betta.Drawing.SeriesBase> series, IList<AcousticValue> values, IList<MarkerToolTip> markers, bool overlapError, 
            bool show2DecimalPlaces)
            : this()
        {
            // A null or empty time collapses row 0 instead of showing a blank label.
            if (String.IsNullOrEmpty(time))
            {
                gridMain.RowDefinitions[0].Height = new GridLength(0);
            }
            else
            {
                lblTime.Text = time;
            }

            bool showRecalculated = false;
            bool showMax = false;

            // With no values, row 1 is collapsed and the separator line field is hidden as well.
            if (values == null || values.Count == 0)
            {
                gridMain.RowDefinitions[1].Height = new GridLength(0);
                line.Visibility = Visibility.Collapsed;
            }
            else
            {                
                // add values
                int count = 0;
                // count walks series in step with values, so a non-null series list needs at least
                // as many entries as values, in the same order.
                foreach (var v in values)
                {
                    var panel = new StackPanel()
                    {
                        Orientation = Orientation.Horizontal,
                    };

                    if (series != null)
                    {
                        // series line
                        Line line = new Line()
                        {
                            Stroke = new SolidColorBrush(Color.FromRgb(series[count].Colour.R, series[count].Colour.G, series[count].Colour.B)),
                            Margin = new Thickness(2),
                            StrokeThickness = 3,
                            X2 = 1,
                            Width = 25,
                            Stretch = Stretch.Fill,
                        };
                        // Overall series are drawn dashed (2 on, 1 off) and time-history ones
                        // solid, matching the two kinds of line on the graph.
                        if (series[count] is Betta.Drawing.OverallSeries)
                        {
                            line.StrokeDashArray.Add(2);
                            line.StrokeDashArray.Add(1);
                        }
                        panel.Children.Add(line);
                    }

                    // series value
                    ValueDisplay valueUpDown = new ValueDisplay()
                    {
                        ValueName = Localisation.StringManager.GetString(v.Name),
                        Value = ValueHelper.ToSingle(v).ToString(show2DecimalPlaces ? "0.00" : "0.0"),
                        Units = v.Units,
                        TextPadding = 2,
                    };
                    // The reading is rounded to one or two decimals, e.g. 63.456 shows as "63.5",
                    // or "63.46" when show2DecimalPlaces is set.
                    panel.Children.Add(valueUpDown);

                    // recalculated, max
                    string star = "";
                    // "R" marks a recalculated value with one star and "M" a maximum with two;
                    // each one seen turns on its legend line below.
                    if (v.ParameterData == "R")
                    {
                        star = "*";
                        showRecalculated = true;
                    }
                    else if (v.ParameterData == "M")
                    {
                        star = "**";
                        showMax = true;
                    }
                    // The star column has a fixed width of 20 even when empty, so the columns stay
                    // lined up from row to row.
                    panel.Children.Add(new TextBlock()
                    {
                        Text = star,
                        Width = 20,
                    });

                    pnlValues.Children.Add(panel);

                    count++;
                }                
            }

            // Each legend stays visible only if at least one value carried its flag.
            if (!showRecalculated)
            {
                lblRecalc.Visibility = Visibility.Collapsed;
            }

            if (!showMax)
            {
                lblMax.Visibility = Visibility.Collapsed;
            }

            // Markers are added as ready-made elements, so like any WPF element each one must not
            // already belong to another panel.
            if (markers == null || markers.Count == 0)
            {
                gridMain.RowDefinitions[3].Height = new GridLength(0);
            }
            else
            {
                foreach (var m in markers)
                {
                    pnlMarkers.Children.Add(m);
                }
            }

            // Row 4 shows the overlap warning only when overlapError is set.
            if (!overlapError)
            {
                gridMain.RowDefinitions[4].Height = new GridLength(0);
            }
        }
    }
}
