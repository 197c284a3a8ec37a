/*
 * Adds a DisplayValue string to CheckedListBoxItem; the two-argument constructor copies Value into
 * it, the three-argument one uses display.
 */
namespace SolvoZo.GUILibrary
{
    public class THCheckedListBoxItem : CheckedListBoxItem
    {
        public THCheckedListBoxItem(bool chk, string val) : base(chk, val) {
            this.DisplayValue = this.Value;
        }
        public THCheckedListBoxItem(bool chk, string val, string display) : base(chk, val) {    
            this.DisplayValue = display;
        }
        public string DisplayValue { get; set; }
    }
}
