/*
 * Shows the device's name and firmware version, the firmware update state and one editable hot-key
 * row per HotKeyTask. The constructor subscribes to the static HotKeyMgr.HotKeyStatusChanged
 * event, and UnloadPage must run to undo this. ResetPage reads the latest version, last check date
 * and auto-check flag from FWUpdateManager and rebuilds the hot-key rows. Each edit to a row
 * writes the whole list back through HotKeyMgr.SetHotKeyList. A status change for this page's
 * endpoint reloads the rows from the device.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;

namespace Meltazo
{
    public partial class SettingsPage : MeltazoPage
    {
        private readonly string EndpointID;
        private readonly string FirmwareVersion;
        private List<HotKeyInfo> HotKeys = new List<HotKeyInfo>();

        public SettingsPage(string AEndpointID, string AFirmwareVersion)
        {
            InitializeComponent();
            EndpointID = AEndpointID;
            FirmwareVersion = AFirmwareVersion;
            // A static event keeps a reference to this page until UnloadPage removes the handler.
            HotKeyMgr.HotKeyStatusChanged += OnHotKeyStatusChanged;
        }

        public override void UnloadPage()
        {
            HotKeyMgr.HotKeyStatusChanged -= OnHotKeyStatusChanged;
        }

        public override void ResetDeviceInfo()
        {
            DeviceNameText.Text = FWUpdateManager.DeviceName;
            FirmwareVersionText.Text = FirmwareVersion;
        }

        public override void ResetPage(bool AUpdateNow)
        {
            LatestVersionText.Text = FWUpdateManager.GetLatestFWVersion();
            LastCheckDateText.Text = FWUpdateManager.GetLastCheckFirmwareUpdateDate().ToString();
            AutoCheckBox.IsChecked = FWUpdateManager.IsAutoCheckFirmwareUpdateEnabled();
            LoadHotKeys();
        }

        private void OnCheckUpdateClick(object ASender, RoutedEventArgs AArgs)
        {
            UpdateCheckStatus status = FWUpdateManager.CheckFirmwareUpdate(FirmwareVersion, false);
            if (status != UpdateCheckStatus.UpdateIsAvailable)
            {
                // These are resource keys, turned into text by GetResourceString.
                string message = status == UpdateCheckStatus.FailToCheck ? "resStrMsgFailToCheckUpdate" : "resStrMsgNoUpdateIsAvailable";
                MeltazoUtil.ShowMessageBox(MeltazoUtil.GetResourceString(message), App.AppTitle, MessageBoxButton.OK);
            }

            // Runs for every result, so the page shows whatever the check stored, including after
            // a failure.
            ResetPage(true);
        }

        private void OnAutoCheckClick(object ASender, RoutedEventArgs AArgs)
        {
            // IsChecked is a bool?, and comparing with true maps an indeterminate null to false.
            FWUpdateManager.EnableAutoCheckFirmwareUpdate(AutoCheckBox.IsChecked == true);
        }

        // One row per task, a new one where the device's list lacks it
        private void LoadHotKeys()
        {
            List<HotKeyInfo> hotKeyList = new List<HotKeyInfo>();
            HotKeyMgr.GetHotKeyList(EndpointID, hotKeyList);

            // A new list, not a cleared one, so assigning ItemsSource below hands the control a
            // new reference and the rows are rebuilt.
            HotKeys = new List<HotKeyInfo>();
            // Rows follow the enum's order, and entries whose task is not in the enum are left
            // out.
            foreach (HotKeyTask task in Enum.GetValues(typeof(HotKeyTask)))
            {
                // Find takes the first entry for a task, so a second entry for the same task is
                // dropped.
                HotKeyInfo hotKey = hotKeyList.Find(AHotKey => AHotKey.TaskID == task);
                if (hotKey == null)
                {
                    hotKey = new HotKeyInfo();
                    hotKey.TaskID = task;
                    hotKey.EndpointID = EndpointID;
                }
                HotKeys.Add(hotKey);
            }

            HotKeyRows.ItemsSource = HotKeys;
        }

        private void OnHotKeyStatusChanged(string AEndpointID)
        {
            if (AEndpointID == EndpointID)
                LoadHotKeys();
        }

        private void OnHotKeyBoxKeyDown(object ASender, KeyEventArgs AArgs)
        {
            // Marked handled so the pressed key is captured as a hot key, not typed into the box.
            AArgs.Handled = true;

            // While Alt is held, WPF reports Key.System and puts the real key in SystemKey.
            Key key = AArgs.Key == Key.System ? AArgs.SystemKey : AArgs.Key;
            // A modifier on its own binds nothing, and the row waits for a non-modifier key.
            if (key == Key.LeftCtrl || key == Key.RightCtrl || key == Key.LeftShift || key == Key.RightShift || key == Key.LeftAlt || key == Key.RightAlt)
                return;

            HotKeyInfo hotKey = (HotKeyInfo)((FrameworkElement)ASender).DataContext;
            // Cleared, then rebuilt from the modifiers held now. For example, Ctrl+Shift+F5 gives
            // 2|4 = 6, with VirtualKey the Key value of F5.
            hotKey.ModifierKey = 0;
            if ((Keyboard.Modifiers & ModifierKeys.Control) != 0)
                hotKey.ModifierKey |= (uint)HotKeyModifier.CTRL;
            if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0)
                hotKey.ModifierKey |= (uint)HotKeyModifier.SHIFT;
            if ((Keyboard.Modifiers & ModifierKeys.Alt) != 0)
                hotKey.ModifierKey |= (uint)HotKeyModifier.ALT;
            hotKey.VirtualKey = (uint)key;

            // Every row is written back, not only the edited one.
            HotKeyMgr.SetHotKeyList(EndpointID, HotKeys);
        }

        private void OnHotKeyEnabledClick(object ASender, RoutedEventArgs AArgs)
        {
            HotKeyMgr.SetHotKeyList(EndpointID, HotKeys);
        }

        private void OnClearHotKeysClick(object ASender, RoutedEventArgs AArgs)
        {
            HotKeyMgr.UnbindAllHotKey(EndpointID);
        }
    }
}
