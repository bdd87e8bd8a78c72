// Stand-in for LiveCharts' ChartValues<T> (not served here): the program only uses it as a
// property type, so it is an observable collection of chart points.
using System.Collections.ObjectModel;

namespace LiveCharts
{
    public class ChartValues<T> : ObservableCollection<T>
    {
    }
}
