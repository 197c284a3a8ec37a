/*
 * Holds one named chart series as an observable collection of DateValuePoint entries, which starts
 * empty so points can be added without first creating it.
 */
using System.Collections.ObjectModel;

namespace SolvoZo.GUILibrary.Graphs {
    public class DateValueSeriesItem : System.ComponentModel.INotifyPropertyChanged {
        public string Name { get; set; }
        public ObservableCollection<DateValuePoint> DataPoints { get; set; }

        public DateValueSeriesItem() {
            DataPoints = new ObservableCollection<DateValuePoint>();
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
    }
}
