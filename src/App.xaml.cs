using System.Windows;

namespace BTMidiConnector
{
    /// <summary>
    /// Starts the program on the "Add device" window (StartupUri in App.xaml).
    /// </summary>
    public partial class App : Application
    {
    }
}
