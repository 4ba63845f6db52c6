using System.Windows;

namespace TalmeNex.Raya.Ui
{
    /// <summary>
    /// "A new version of the Raya plugin is available: {version}" with three
    /// actions: download it now, remind me later, or skip this version.
    /// </summary>
    public partial class UpdateWindow : Window
    {
        /// <summary>
        /// Later is the first member and also the property default; the caller treats anything that
        /// is not Download or Skip as Later.
        /// </summary>
        public enum UpdateChoice { Later, Download, Skip }

        public UpdateChoice Choice { get; private set; } = UpdateChoice.Later;

        public UpdateWindow(string main, string content, string btnDownload, string btnLater, string btnSkip)
        {
            InitializeComponent();
            MainText.Text = main;
            ContentText.Text = content;
            BtnDownload.Content = btnDownload;
            BtnLater.Content = btnLater;
            BtnSkip.Content = btnSkip;
        }

        /// <summary>
        /// Choice is set before Close so the caller reads it once ShowDialog returns.
        /// </summary>
        void OnDownload(object sender, RoutedEventArgs e) { Choice = UpdateChoice.Download; Close(); }
        void OnLater(object sender, RoutedEventArgs e) { Choice = UpdateChoice.Later; Close(); }
        void OnSkip(object sender, RoutedEventArgs e) { Choice = UpdateChoice.Skip; Close(); }
    }
}
