using SolvoZo.Betta.Data;
using System;
using System.ComponentModel;

namespace SolvoZo.Betta.Drawing
{

    /// <summary>
    /// Contains the colour, how it should be drawn and what it is showing
    /// </summary>
    public class Annotation : INotifyPropertyChanged
    {

        /// <summary>
        /// Whether the annotation is shown or hidden
        /// </summary>
        public bool IsEnabled { get; set; }


        /// <summary>
        /// The colour to draw it with
        /// </summary>
        public Colour Colour { get; set; }


        /// <summary>
        /// The label to draw for the annotation
        /// </summary>
        public string Label { get; set; }


        /// <summary>
        /// Property update event
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Empty constructor for inheritance
        /// </summary>
        protected Annotation()
        { }

        /// <summary>
        /// Clone constructor
        /// </summary>
        /// <param name="item">Item to clone</param>
        protected Annotation(Annotation item)
        {
            IsEnabled = item.IsEnabled;
            Colour = item.Colour;
            Label = item.Label;
        }

        /// <summary>
        /// Constructs a new annotation based on the desired colour and label to show for it
        /// </summary>
        /// <param name="colour">Colour for drawing</param>
        /// <param name="label">Text label for it</param>
        protected Annotation(Colour colour, string label)
        {
            // Only this constructor enables the annotation; the parameterless one leaves it
            // hidden.
            IsEnabled = true;
            Colour = colour;
            Label = label;
        }


        /// <summary>
        /// Notifies listeners that a property has been changed
        /// </summary>
        /// <param name="propertyName">Name of property that was changed</param>
        protected void InvokePropertyChanged(string propertyName)
        {
            // The event is null when nothing has subscribed.
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }


    /// <summary>
    /// An annotation that pertains to a level
    /// </summary>
    public class LevelAnnotation : Annotation
    {
        /// <summary>
        /// The level to target and pull annotations out for
        /// </summary>
        private float level;

        /// <summary>
        /// Constructs a new level annotation
        /// </summary>
        public LevelAnnotation()
            : base()
        { }

        /// <summary>
        /// Constructs a new level annotation based on the level target, desired colour and label to show for it
        /// </summary>
        /// <param name="level">Level to target</param>
        /// <param name="colour">Colour for drawing</param>
        /// <param name="label">Text label for it</param>
        public LevelAnnotation(float level, Colour colour, string label)
            : base(colour, label)
        {
            // The field is still 0 here, so the given label is kept unchanged.
            Level = level;
        }

        /// <summary>
        /// Clone constructor
        /// </summary>
        /// <param name="item">Item to clone</param>
        public LevelAnnotation(LevelAnnotation item)
            : base(item)
        {
            // The base has already copied the label, and the old level here is 0, so the label is
            // not rewritten.
            Level = item.Level;
        }

        /// <summary>
        /// The level to target and pull annotations out for
        /// </summary>
        public float Level
        {
            get
            {
                return level;
            }
            set
            {
                // The label is rewritten only when the old level is positive and its text appears
                // in the label. For example, level 5 with label "Target 5", set to 7, gives
                // "Target 7". Replace changes every occurrence of the old text, and both values
                // are formatted with the current culture.
                if (Level > 0 && Label != null && Label.Contains(level.ToString()))
                {
                    Label = Label.Replace(level.ToString(), value.ToString());

                    InvokePropertyChanged("Label");
                }

                // The new value is stored after the rewrite, which needs the old value to find it
                // in the label.
                level = value;
            }
        }
    }

}
