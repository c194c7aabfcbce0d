using System.Windows;

namespace VxDesktop {
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application {}
}
