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
        /// This window holds only the log tab; all loading logic lives in LogTab.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
        }
    }
}
