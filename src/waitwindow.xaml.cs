using System.Diagnostics;
using System.Windows;

namespace WEI
{
    /// <summary>
    /// Window shown while the assessment runs
    /// </summary>
    public partial class WaitWindow : Window
    {
        //Window Constructor with the assessment process; MainWindow closes the window when it exits
        public WaitWindow(ref Process p)
        {
            InitializeComponent();
        }
    }
}
