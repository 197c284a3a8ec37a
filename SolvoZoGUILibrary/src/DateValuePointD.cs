/*
 * Pairs a date expressed as a double with a float value; both stay settable after construction.
 */
namespace SolvoZo.GUILibrary
{
    public class DateValuePointD
    {
        public float Value { get; set; }

        public double Date { get; set; }

        public DateValuePointD(double date, float value)
        {
            this.Date = date;
            this.Value = value;
        }
    }
}
