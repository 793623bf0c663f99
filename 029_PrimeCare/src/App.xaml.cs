using System.Windows;

namespace PrimeCare
{
    /// <summary>
    /// Interaction logic for App.xaml: opens MainWindow
    /// </summary>
    public partial class App : Application
    {
    }
}
