using System.Windows;
using System.Windows.Controls;
using System.Timers;
using FellowOakDicom.Network;

namespace WelroFen
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml...
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// This window holds the log and settings tabs; their logic lives in LogTab and SettingsTab.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
        }
    }
}
