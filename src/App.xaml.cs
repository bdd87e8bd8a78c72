using System.Windows;

namespace SMLoggerFree
{
    public partial class App : Application
    {
    }
}
