using System.Windows;

namespace LanvoTix
{
    /// <summary>
    /// The application; App.xaml starts MainWindow.
    /// </summary>
    public partial class App : Application
    {
    }
}
