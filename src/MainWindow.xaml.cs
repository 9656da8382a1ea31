/*
 * Sets up the main window around a single settings page for the one device. The device identity is
 * handed to FWUpdateManager before the page reads it. Once the window is rendered, the optional
 * automatic firmware check runs. On close, the page and hot keys are released.
 */
using System;
using System.Windows;

namespace Meltazo
{
    public partial class MainWindow : Window
    {
        private readonly HotKeyMgr HotKeys = new HotKeyMgr();
        private readonly MeltazoPage CurrentPage;

        public MainWindow()
        {
            InitializeComponent();
            Title = App.AppTitle;

            // These setters must run before ResetDeviceInfo, which reads
            // FWUpdateManager.DeviceName.
            FWUpdateManager.SetFirmwareID(MalLgcyLib.DeviceFirmwareID);
            FWUpdateManager.SetDeviceName(MalLgcyLib.DeviceName);
            FWUpdateManager.SetSerialNumber(MalLgcyLib.DeviceSerialNumber);

            CurrentPage = new SettingsPage(MalLgcyLib.DeviceEndpointID, MalLgcyLib.DeviceFirmwareVersion);
            CurrentPage.ResetDeviceInfo();
            CurrentPage.ResetPage(true);
            PageFrame.Navigate(CurrentPage);
        }

        // The window is shown now, so that it can own the update dialog
        private void OnContentRendered(object ASender, EventArgs AArgs)
        {
            if (FWUpdateManager.IsAutoCheckFirmwareUpdateEnabled())
            {
                FWUpdateManager.AutoCheckFirmwareUpdate(MalLgcyLib.DeviceFirmwareVersion);
                // Refreshed after the check so the page shows the version and check date that the
                // check may have stored.
                CurrentPage.ResetPage(true);
            }
        }

        private void OnClosed(object ASender, EventArgs AArgs)
        {
            // The page is stopped and unloaded, which unsubscribes it from HotKeyMgr, before the
            // hot keys are uninitialized.
            CurrentPage.StopActivities();
            CurrentPage.UnloadPage();
            HotKeys.Uninitialize();
        }
    }
}
