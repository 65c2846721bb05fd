using System.Windows;
using System.Windows.Controls;

namespace WEI
{
    /// <summary>
    /// Info window class
    /// </summary>
    public partial class UrlWindow : Window
    {
        //Default constructor
        public UrlWindow()
        {
            InitializeComponent();
        }

        //Window Constructor with URL
        public UrlWindow(string urltext)
        {
            InitializeComponent();
            // Shows the uploaded link in the read-only box, so it can be selected by hand as well
            // as copied.
            txtUrl.Text = urltext;
        }

        //Copy to clipboard button
        private void btnCopyToClipboard_Click(object sender, RoutedEventArgs e)
        {
            // Copying closes the window at once; Close is handled by the IsCancel button in XAML
            // without code.
            Clipboard.SetText(txtUrl.Text);
            Close();
        }
    }
}
