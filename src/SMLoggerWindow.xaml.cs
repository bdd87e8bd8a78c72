using SMLoggerFree.ViewModels;
using System.Windows;

namespace SMLoggerFree
{
    /// <summary>
    /// The main window; its DataContext is the SMLoggerViewModel, which reloads the last
    /// configuration once the window has loaded.
    /// </summary>
    public partial class SMLoggerWindow : Window
    {
        public SMLoggerWindow()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            ((SMLoggerViewModel)DataContext).LoadFileOnStart.Execute(null);
        }
    }
}
