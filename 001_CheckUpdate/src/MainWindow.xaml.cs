using System;
using System.Windows;

namespace CheckUpdate
{
    /// <summary>
    /// Shows the new version that App.OnStartup found: the product as the title, the update note,
    /// and a button that opens the download link in the browser.
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            App app = (App)Application.Current;
            Title = app.product;
            noteText.Text = app.note;
        }

        private void DownloadButton_Click(object sender, RoutedEventArgs e)
        {
            // Only absolute http or https links are opened, as in the WinForms version.
            Uri downloadUri;
            if (Uri.TryCreate(((App)Application.Current).package, UriKind.Absolute, out downloadUri)
                && (downloadUri.Scheme == Uri.UriSchemeHttp || downloadUri.Scheme == Uri.UriSchemeHttps))
            {
                System.Diagnostics.Process.Start(downloadUri.AbsoluteUri);
            }
            Close();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
