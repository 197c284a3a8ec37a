/*
 * Holds the display settings shared by every time-history series: label, line style, thickness,
 * colour and an optional group. Label, style and thickness are fixed at construction, while colour
 * and group can change later through ChangeColour and SetGroup. Equality and the hash code both
 * use all five values, so changing colour or group changes how an instance compares and hashes.
 */
using System;

using SolvoZo.Betta.Data;

namespace SolvoZo.Betta.Drawing
{
    //Base of series values for time history drawing
    public abstract class SeriesBase : IEquatable<SeriesBase>
    {
        /// <summary>
        /// Group is not set by the constructor and stays null until SetGroup is called, so two
        /// ungrouped series still compare equal on this field.
        /// </summary>
        public string Group { get; private set; }
        public string Label { get; private set; }
        public GraphLineStyle LineStyle { get; private set; }
        public float LineThickness { get; private set; }
        public Colour Colour { get; private set; }

        protected SeriesBase(string label, GraphLineStyle lineStyle, float lineThickness, Colour colour)
        {
            Label = label;
            LineStyle = lineStyle;
            LineThickness = lineThickness;
            Colour = colour;
        }

        public void ChangeColour(Colour colour)
        {
            Colour = colour;
        }

        public void SetGroup(string group)
        {
            Group = group;
        }


        public override bool Equals(object obj)
        {
            return Equals(obj as SeriesBase);
        }

        public bool Equals(SeriesBase other)
        {
            return other != null &&
                   Group == other.Group &&
                   Label == other.Label &&
                   LineStyle == other.LineStyle &&
                   LineThickness == other.LineThickness &&
                   Colour.Equals(other.Colour);
        }

        public override int GetHashCode()
        {
#pragma warning disable S2328 // "GetHashCode" should not reference mutable fields
            // Colour and Group can be reassigned after construction, so an instance's hash changes
            // if either is altered while it sits in a hash-based collection.
            return HashCode.Combine(Group, Label, LineStyle, LineThickness, Colour);
        }
    }
}
