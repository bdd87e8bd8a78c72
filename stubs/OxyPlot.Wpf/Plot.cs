// Stand-in for OxyPlot.Wpf's chart controls (a renderer, not served here; OxyPlot.Core is): a Plot
// with line series and axes whose properties can be set and bound from XAML. It draws no chart; it
// shows the plot's title.
using OxyPlot.Axes;
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://oxyplot.org/wpf", "OxyPlot.Wpf")]

namespace OxyPlot.Wpf
{
    public class Plot : ContentControl
    {
        public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
            "Title", typeof(string), typeof(Plot));

        public Plot()
        {
            SetBinding(ContentProperty, new Binding(nameof(Title)) { Source = this });
            Series.CollectionChanged += OnPartsChanged;
            Axes.CollectionChanged += OnPartsChanged;
        }

        public string Title
        {
            get => (string)GetValue(TitleProperty);
            set => SetValue(TitleProperty, value);
        }

        public ObservableCollection<LineSeries> Series { get; } = new ObservableCollection<LineSeries>();
        public ObservableCollection<Axis> Axes { get; } = new ObservableCollection<Axis>();

        /// <summary>The parts are not in the visual tree, so they take the plot's DataContext.</summary>
        private void OnPartsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            foreach (FrameworkElement part in e.NewItems ?? new object[0])
                part.SetBinding(DataContextProperty, new Binding(nameof(DataContext)) { Source = this });
        }
    }

    public class LineSeries : FrameworkElement
    {
        public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register(
            "ItemsSource", typeof(IEnumerable), typeof(LineSeries));
        public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
            "Title", typeof(string), typeof(LineSeries));

        public IEnumerable ItemsSource
        {
            get => (IEnumerable)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        public string Title
        {
            get => (string)GetValue(TitleProperty);
            set => SetValue(TitleProperty, value);
        }
    }

    public class Axis : FrameworkElement
    {
        public static readonly DependencyProperty PositionProperty = DependencyProperty.Register(
            "Position", typeof(AxisPosition), typeof(Axis), new PropertyMetadata(AxisPosition.Left));
        public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register(
            "Minimum", typeof(double), typeof(Axis), new PropertyMetadata(double.NaN));
        public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
            "Title", typeof(string), typeof(Axis));

        public AxisPosition Position
        {
            get => (AxisPosition)GetValue(PositionProperty);
            set => SetValue(PositionProperty, value);
        }

        public double Minimum
        {
            get => (double)GetValue(MinimumProperty);
            set => SetValue(MinimumProperty, value);
        }

        public string Title
        {
            get => (string)GetValue(TitleProperty);
            set => SetValue(TitleProperty, value);
        }
    }

    /// <summary>
    /// An empty subclass, so it treats nothing as dates, whereas the OxyPlot.Wpf DateTimeAxis adds
    /// date settings such as IntervalType and plots DateTime values on a date scale.
    /// </summary>
    public class DateTimeAxis : Axis
    {
    }

    public class LinearAxis : Axis
    {
    }
}
