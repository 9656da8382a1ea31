/*
 * Shows a modal update dialog that turns each user choice into one DownloadUpdateStatus, raised
 * through DownloadUpdateStatusChanged. The caller opens it with ShowDialogWith. A download click
 * swaps in the downloading text and shows the progress bar. SetDownloadProgress then moves the bar
 * and, once done, shows the install button. Cancel reports CancelDownload while a download runs
 * and CancelUpdate otherwise. IsClosing lets the closing path run once, whether it starts from
 * Close or from the window closing.
 */
using System.ComponentModel;
using System.Windows;

namespace Meltazo
{
    public partial class DownloadUpdateDialog : Window
    {
        public event DownloadUpdateStatusChangedEventHandle DownloadUpdateStatusChanged;

        private string DownloadingText = "";
        private bool IsDownloading = false;
        private bool IsClosing = false;

        public DownloadUpdateDialog()
        {
            InitializeComponent();
        }

        public bool? ShowDialogWith(string AMessage, string ATitle, string ADownloadingText)
        {
            MessageText.Text = AMessage;
            Title = ATitle;
            // Kept until OnDownloadClick, which puts it in place of the message.
            DownloadingText = ADownloadingText;
            return ShowDialog();
        }

        public void SetDownloadProgress(int APercent, bool ADone)
        {
            DownloadProgress.Value = APercent;
            if (ADone)
            {
                // Once the download is done, Cancel reports CancelUpdate again, not
                // CancelDownload.
                IsDownloading = false;
                InstallButton.Visibility = Visibility.Visible;
            }
        }

        // FWUpdateManager closes the dialog on each answer, also on the CancelUpdate that a close by the user
        // raises while the window is already closing: that second close is dropped.
        public new void Close()
        {
            if (IsClosing)
                return;

            IsClosing = true;
            base.Close();
        }

        private void OnWindowClosing(object ASender, CancelEventArgs AArgs)
        {
            if (IsClosing)
                return;

            // Set before raising, so the handler's call to Close returns early instead of closing
            // a window that is already closing.
            IsClosing = true;
            RaiseStatusChanged(DownloadUpdateStatus.CancelUpdate);
        }

        private void OnDownloadClick(object ASender, RoutedEventArgs AArgs)
        {
            IsDownloading = true;
            MessageText.Text = DownloadingText;
            DownloadButton.Visibility = Visibility.Collapsed;
            DownloadProgress.Visibility = Visibility.Visible;
            RaiseStatusChanged(DownloadUpdateStatus.ProceedDownload);
        }

        private void OnInstallClick(object ASender, RoutedEventArgs AArgs)
        {
            RaiseStatusChanged(DownloadUpdateStatus.ProceedInstall);
        }

        private void OnCancelClick(object ASender, RoutedEventArgs AArgs)
        {
            RaiseStatusChanged(IsDownloading ? DownloadUpdateStatus.CancelDownload : DownloadUpdateStatus.CancelUpdate);
        }

        private void RaiseStatusChanged(DownloadUpdateStatus AStatus)
        {
            if (DownloadUpdateStatusChanged != null)
                DownloadUpdateStatusChanged(AStatus);
        }
    }
}
