using Avalonia.Controls;

namespace Crosscurrent.Launcher
{
    public partial class MainWindow : Window
    {
    }
}
