using System.ComponentModel;

namespace SolvoZo.GUILibrary
{
    /// <summary>
    /// An entry of a list of check boxes: its text (Value, also bound as Text), its check state
    /// and a Tag for the caller's object. Changes are announced for bindings.
    /// </summary>
    public class CheckedListBoxItem : INotifyPropertyChanged
    {
        private bool isChecked;
        private string value;

        public CheckedListBoxItem(bool isChecked, string value)
        {
            this.isChecked = isChecked;
            this.value = value;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public bool IsChecked
        {
            get { return isChecked; }
            set
            {
                if (isChecked != value)
                {
                    isChecked = value;
                    OnPropertyChanged(nameof(IsChecked));
                }
            }
        }

        public string Value
        {
            get { return value; }
            set
            {
                if (this.value != value)
                {
                    this.value = value;
                    OnPropertyChanged(nameof(Value));
                    OnPropertyChanged(nameof(Text));
                }
            }
        }

        /// <summary>The same text as Value, under the name the item templates bind.</summary>
        public string Text
        {
            get { return Value; }
            set { Value = value; }
        }

        public object Tag { get; set; }

        public override string ToString()
        {
            return Value;
        }

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
