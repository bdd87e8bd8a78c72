/*
 * Main window code: once loaded, it has its view model run LoadFileOnStart, gives the report
 * table's generated columns Russian headers, and keeps the log box scrolled to its end.
 */
using SMLoggerFree.ViewModels;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace SMLoggerFree
{
    /// <summary>
    /// The main window; its DataContext is the SMLoggerViewModel, which reloads the last
    /// configuration once the window has loaded.
    /// </summary>
    public partial class SMLoggerWindow : Window
    {
        /// <summary>
        /// The indexer lookup in ReportTable_AutoGeneratingColumn needs every property that gets a
        /// generated column to be listed here, or it throws.
        /// </summary>
        private static readonly Dictionary<string, string> ReportHeaders = new Dictionary<string, string>
        {
            { "FirstDate", "Начало" },
            { "SecondDate", "Окончание" },
            { "FirstValue", "Значение 1" },
            { "SecondValue", "Значение 2" },
            { "ThirdValue", "Значение 3" },
        };

        public SMLoggerWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// DataContext must already be an SMLoggerViewModel when the window loads.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            ((SMLoggerViewModel)DataContext).LoadFileOnStart.Execute(null);
        }

        private void ReportTable_AutoGeneratingColumn(object sender, DataGridAutoGeneratingColumnEventArgs e)
        {
            e.Column.Header = ReportHeaders[e.PropertyName];
        }

        private void Log_TextChanged(object sender, TextChangedEventArgs e)
        {
            ((TextBox)sender).ScrollToEnd();
        }
    }
}
