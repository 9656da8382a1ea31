/*
 * Checks an update service for newer device firmware, then runs a download-and-install dialog.
 * IsFirmwareUpdateAvailable creates the shared CCTSoftwareUpdate instance on first use, normalizes
 * the current version and asks the service. CheckFirmwareUpdate records a found update in the
 * registry and, unless silent, shows DownloadUpdateDialog. The user's choices in that dialog
 * arrive in OnDownloadUpdateStatusChanged, and download progress arrives in
 * OnDownloadProgressCallback. All state is static: the dialog, the update control, the downloaded
 * file name and UpdatingInProgress are shared across calls. Per-device registry values are keyed
 * by FirmwareID, so it should be set before checking or reading them.
 */
using System;
using CTSwUpd;
using Microsoft.Win32;
using System.IO;
using System.Xml;
using System.Windows;
using System.Windows.Controls;

using System.Diagnostics;

namespace Meltazo
{
    class FWUpdateManager
    {
        /// <summary>
        /// Created on the first check and reused afterwards. The download and cancel handlers call
        /// this same instance, so it already exists whenever the dialog is shown.
        /// </summary>
        private static CCTSoftwareUpdate SWUpdateCtrl = null;
        /// <summary>
        /// Only one dialog reference is kept. It is set to null on close, so later progress
        /// callbacks are ignored.
        /// </summary>
        private static DownloadUpdateDialog UpdateDialog = null;

        /// <summary>
        /// Downloads go to the user's temp folder, fixed when the type initializes. The installer
        /// is later found by combining this path with DownloadedFilename.
        /// </summary>
        private static string DownloadedFilePath = Path.GetTempPath();
        /// <summary>
        /// Filled by the download call's out parameter. It is reset to empty before each dialog, so
        /// ProceedInstall does nothing until a download has produced a file name.
        /// </summary>
        private static string DownloadedFilename;

        /// <summary>
        /// Set when an update is found and cleared only by the install or cancel choices, so a
        /// silent check leaves it true.
        /// </summary>
        public static bool UpdatingInProgress = false;
        public static UpdateCheckStatus UpdateStatus = UpdateCheckStatus.NoUpdateIsAvailable;
        private static string NewFirmwareVersion = "";

        public static string FirmwareID = "";
        public static string DeviceName = "";
        public static string SerialNumber = "";

        /// <summary>
        /// This enable flag uses one value name for all devices. The two values below get the
        /// FirmwareID suffix from AppendFWInfo.
        /// </summary>
        private const string RegKeyCheckFWUpdate = "CheckFirmwareUpdate";
        private const string RegKeyLastCheckFWUpdate = "LastCheckFirmwareUpdate";
        private const string RegKeyLatestFWVersion = "LatestFWVersion";

        public static void SetFirmwareID(string aFirmwareID)
        {
            FirmwareID = aFirmwareID;
        }


        public static void SetDeviceName(string aDeviceName)
        {
            DeviceName = aDeviceName;
        }

        public static void SetSerialNumber(string aSerialNumber)
        {
            SerialNumber = aSerialNumber;
        }

        /// <summary>
        /// Runs a non-silent check only when the bi-weekly interval has elapsed. The check itself
        /// stamps the new date.
        /// </summary>
        public static void AutoCheckFirmwareUpdate(string ACurrentVersion)
        {
            if (IsAutoCheckFirmwareUpdateNow() == true)
            {
                CheckFirmwareUpdate(ACurrentVersion, false);
            }
        }

        private static bool CheckAndCreateSoftwareUpdateCtrl()
        {
            if(SWUpdateCtrl == null)
                SWUpdateCtrl = new CCTSoftwareUpdate();

            return SWUpdateCtrl != null;
        }

        /// <summary>
        /// Returns the status from IsFirmwareUpdateAvailable unchanged. Only when an update exists
        /// does it store the new version, mark an update in progress and, unless bSilent, show the
        /// dialog. FailToCheck and NoUpdateIsAvailable return without any UI.
        /// </summary>
        public static UpdateCheckStatus CheckFirmwareUpdate(string ACurrentVersion, bool bSilent)
        {
            string newFwVer, newFwVerEx;
            long newFwFileSize;
            UpdateCheckStatus result = IsFirmwareUpdateAvailable(ACurrentVersion, out newFwVer, out newFwVerEx, out newFwFileSize);

            if (result == UpdateCheckStatus.UpdateIsAvailable)
            {
                SetLatestFWVersion(newFwVer);
                NewFirmwareVersion = newFwVer;

                UpdatingInProgress = true;

                if (bSilent == true) return result;

                // Any earlier dialog reference is dropped, so each prompt builds a fresh dialog
                // with a single event subscription.
                if (UpdateDialog != null)
                {
                    UpdateDialog = null;
                }

                if(UpdateDialog == null)
                {                   
                    UpdateDialog = new DownloadUpdateDialog();
                    UpdateDialog.Owner = Application.Current.MainWindow;
                    UpdateDialog.DownloadUpdateStatusChanged += OnDownloadUpdateStatusChanged;
                }

                // Webservice level version may not be provided. If so, use the version provided by CTSwUpd module.
                if (string.IsNullOrEmpty(newFwVerEx))
                    newFwVerEx = newFwVer; 
                    
                DownloadedFilename = "";
                try
                {
                    // The message shows the device name, the display version and a readable file
                    // size. Exceptions while showing the dialog are only logged, so the method
                    // still returns UpdateIsAvailable.
                    UpdateDialog.ShowDialogWith(string.Format(MeltazoUtil.GetResourceString("resStrNewFirmwareIsAvailable"), DeviceName, newFwVerEx, Util.ConvertToFileSizeString(newFwFileSize)),
                                                            App.AppTitle, MeltazoUtil.GetResourceString("resStrDownloadingFirmware"));
                }
                catch(Exception ex)
                {
                    Util.PrintDebug(ex.ToString());
                }

            }
            return result;
        }

        /// <summary>
        /// Maps library download states onto the dialog. Downloading updates the progress, and
        /// DL_Downloaded shows 100 percent with the finished flag. Cancel, error or any other state
        /// closes the dialog, and DL_ERROR shows a failure message first. With no dialog open, each
        /// state is only logged.
        /// </summary>
        private static void OnDownloadProgressCallback(CCTSoftwareUpdate.DownloadStatus AStatus, int AProgressPercent)
        {
            Util.PrintDebug("CTSwUpd Callback: " + AStatus.ToString() + " " + AProgressPercent.ToString());
            if (UpdateDialog != null)
            {
                switch (AStatus)
                {
                    case CCTSoftwareUpdate.DownloadStatus.DL_Downloading: UpdateDialog.SetDownloadProgress(AProgressPercent, false); break;
                    case CCTSoftwareUpdate.DownloadStatus.DL_Downloaded: UpdateDialog.SetDownloadProgress(100, true); break;
                    case CCTSoftwareUpdate.DownloadStatus.DL_Cancel:
                        {
                            CloseAndReleaseUpdateDialog();
                        }break;
                    case CCTSoftwareUpdate.DownloadStatus.DL_ERROR:
                        {
                            MeltazoUtil.ShowMessageBox(MeltazoUtil.GetResourceString("resStrMsgFailToDownloadUpdate"), App.AppTitle, MessageBoxButton.OK);
                            CloseAndReleaseUpdateDialog();
                        }break;
                    default: CloseAndReleaseUpdateDialog(); break;
                }
            }
        }

        // Receive user's interaction result with Update Dlg
        private static void OnDownloadUpdateStatusChanged(DownloadUpdateStatus AStatus)
        {
            switch (AStatus)
            {
                // Starts the download into the temp folder, with progress reported through
                // OnDownloadProgressCallback. An exception is passed to that callback as DL_ERROR,
                // so the user sees the failure message and the dialog closes.
                case DownloadUpdateStatus.ProceedDownload:
                    {
                        if(SWUpdateCtrl != null)
                        {
                            try
                            {
                                SWUpdateCtrl.Download(null, DownloadedFilePath, null, OnDownloadProgressCallback, out DownloadedFilename);
                            }
                            catch (Exception ex)
                            {
                                Util.PrintDebug(ex.Message);
                                OnDownloadProgressCallback(CCTSoftwareUpdate.DownloadStatus.DL_ERROR, 0);
                            }
                        }
                    }
                    break;

                // The dialog is closed before the installer starts. The loop then waits in
                // one-second steps until the installer exits, blocking the calling thread for the
                // whole install. UpdatingInProgress is cleared afterwards even if the file was
                // missing or the launch failed, but only when a file name was recorded.
                case DownloadUpdateStatus.ProceedInstall:
                    {
                        if(DownloadedFilename != "")
                        {
                            string filePath = Path.Combine(DownloadedFilePath, DownloadedFilename);

                            CloseAndReleaseUpdateDialog();
                            
                            if(File.Exists(filePath))
                            {
                                Process proc = null;

                                try
									{
										proc = Process.Start(filePath);
										while (proc.WaitForExit(1000) == false)
										{ }
									}
									catch (Exception ex)
									{
										MeltazoUtil.ShowMessageBox(ex.Message, App.AppTitle, MessageBoxButton.OK);
									}
									finally
									{
										// proc stays null if Process.Start throws; otherwise Close
										// releases the process handle.
										if (proc != null)
										{
											proc.Close();
										}
									}
								}
                            UpdatingInProgress = false;
                        }
                    }
                    break;

                // Only asks the library to stop; the dialog is not closed here. The progress
                // callback closes it if the library then reports DL_Cancel or any other
                // non-progress state.
                case DownloadUpdateStatus.CancelDownload: 
                    {
                        UpdatingInProgress = false;
                        if (SWUpdateCtrl != null)
                        {
                            // A nonzero return is treated as failure and only logged.
                            if (SWUpdateCtrl.Cancel() != 0)
                                Util.PrintDebug("SWUpdateCtrl: Cancel failed");
                        }
                    } break;

                // Closes the dialog without calling the update library.
                case DownloadUpdateStatus.CancelUpdate: 
                    {
                        UpdatingInProgress = false;
                        CloseAndReleaseUpdateDialog();
                    } break;
            }
        }

        /// <summary>
        /// Does nothing when no dialog is open, so the cancel, error and install paths can each
        /// reach it in any order. Nulling the field stops later progress callbacks from touching
        /// the closed window.
        /// </summary>
        private static void CloseAndReleaseUpdateDialog()
        {
            if (UpdateDialog != null)
            {
                UpdateDialog.Close();
                UpdateDialog = null;
            }
        }

        /// <summary>
        /// Reads this device's stored DateTime.ToBinary value. With nothing stored, the default 0
        /// decodes to DateTime.MinValue, so the interval test sees more than 14 days and checks. A
        /// value FromBinary rejects falls back to now, which suppresses auto-checks until a check
        /// renews the stored date.
        /// </summary>
        public static DateTime GetLastCheckFirmwareUpdateDate()
        {
            string keyName = AppendFWInfo(RegKeyLastCheckFWUpdate);

            long ticks = MeltazoUtil.GetCurrentUserRegistryKey("", keyName, (long)0);
            try
            {
                DateTime lastDate = DateTime.FromBinary(ticks);
                return lastDate;
            }
            catch { }

            return DateTime.Now;
        }
        
        public static void EnableAutoCheckFirmwareUpdate(bool AEnable)
        {
            MeltazoUtil.SetCurrentUserRegistryKey("", RegKeyCheckFWUpdate, AEnable == true ? "1":"0");
        }

        /// <summary>
        /// A missing value defaults to "1", so auto-checking stays on until it is explicitly
        /// disabled.
        /// </summary>
        public static bool IsAutoCheckFirmwareUpdateEnabled()
        {
            return MeltazoUtil.GetCurrentUserRegistryKey("", RegKeyCheckFWUpdate, "1") == "1";
        }

        private static void RenewAutoCheckFirmwareUpdateDate()
        {
            string keyName = AppendFWInfo(RegKeyLastCheckFWUpdate);
            // Stores DateTime.Now.ToBinary(), the format that GetLastCheckFirmwareUpdateDate
            // decodes.
            MeltazoUtil.SetCurrentUserRegistryKey("", keyName, DateTime.Now.ToBinary());
        }

        public static bool IsAutoCheckFirmwareUpdateNow()
        {
            DateTime lastDate = GetLastCheckFirmwareUpdateDate();

            // True when more than 14 days have passed, e.g. a check 15 days ago gives 15.0 > 14.0.
            // It is also true when the stored date lies in the future, such as after the clock was
            // set back, so such a timestamp cannot hold off checks.
            return (DateTime.Now - lastDate).TotalDays > 14.0 || lastDate > DateTime.Now; // Bi-Weekly
        }

        /// <summary>
        /// Returns the inner text of the first strKey element in CTSwUpd.xml in the application
        /// directory. It returns an empty string when the file or element is absent. A non-empty
        /// result replaces the version sent to the update service. XmlResolver is null, so external
        /// DTDs and entities are not fetched.
        /// </summary>
        public static string SwUpd_GetCurrentVersion(string strKey)
        {
            // Test update by CTSwUpd.xml
            string swverTestXml = "";
            string testFile = "CTSwUpd.xml";
            string testFilePath = AppDomain.CurrentDomain.BaseDirectory;
            testFilePath += testFile;
            if (File.Exists(testFilePath))
            {
                Util.PrintDebug("Using " + testFile + " to test software update");

                XmlDocument oXmlDoc = new XmlDocument();
                oXmlDoc.XmlResolver = null;
                oXmlDoc.Load(testFilePath);
                XmlNodeList oXmlNodeList = oXmlDoc.GetElementsByTagName(strKey);

                if (oXmlNodeList != null && oXmlNodeList.Count > 0)
                {
                    swverTestXml = oXmlNodeList[0].InnerText;
                }
            }

            return swverTestXml;
        }

        public static UpdateCheckStatus IsFirmwareUpdateAvailable(string ACurrentVersion, out string ANewFwVer, out string ANewFwVerEx, out long ANewFwFileSize)
        {
            // The date is stamped before anything else, so failed and manual checks also restart
            // the 14-day interval.
            RenewAutoCheckFirmwareUpdateDate();

            ANewFwVer = "";
            ANewFwVerEx = "";
            ANewFwFileSize = 0;
            UpdateCheckStatus result = UpdateCheckStatus.NoUpdateIsAvailable;

            if (CheckAndCreateSoftwareUpdateCtrl() == true)
            {
                string updProdID = FirmwareID;
                string updVersion = ACurrentVersion;

                string swverTestXml = SwUpd_GetCurrentVersion("swver");

                if (!string.IsNullOrEmpty(swverTestXml))
                {
                    updVersion = swverTestXml;
                }

                // Invoke Check method
                #region Evaluate version string validation
                int pos = updVersion.IndexOf(" ");
                // Anything from the first space on is dropped, e.g. "1.2.3 Beta" becomes "1.2.3".
                // A space at index 0 is left in place.
                if (pos > 0) updVersion = updVersion.Substring(0, pos);
                try
                {
                    // System.Version rejects strings with fewer than two parts or non-numeric
                    // parts, such as "5" or "abc". Such versions are sent as "0.0.0".
                    Version version = new Version(updVersion);
                }
                catch
                {
                    updVersion = "0.0.0";
                }
                #endregion
                int accessPath = 0; // Access by 0:Auto 1:Direct 2:Cliet AP

                string newFwVer = "", newFwVerEx = "";

                long newFwFileSize;
                try
                {
                    // Result 0 with a non-empty newFwVer is an update. Result 0 with both versions
                    // empty is no update. Every other combination, including any nonzero result or
                    // an exception, is FailToCheck. The out values stay empty and zero unless an
                    // update is found.
                    int hr = SWUpdateCtrl.Check(updProdID, updVersion, accessPath, out newFwVer, out newFwVerEx, out newFwFileSize);
                    if (hr == 0 && !string.IsNullOrEmpty(newFwVer))
                    {
                        ANewFwVer = newFwVer;
                        ANewFwVerEx = newFwVerEx;
                        ANewFwFileSize = newFwFileSize;
                        result = UpdateCheckStatus.UpdateIsAvailable;
                    }
                    else if (hr == 0 && string.IsNullOrEmpty(newFwVerEx))
                    {
                        result = UpdateCheckStatus.NoUpdateIsAvailable;
                    }
                    else if (hr == 1)
                    {
                        result = UpdateCheckStatus.FailToCheck;
                    }
                    else
                    {
                        result = UpdateCheckStatus.FailToCheck;
                    }
                }
                catch(Exception ex)
                {
                    Util.PrintDebug(ex.Message);
                    result = UpdateCheckStatus.FailToCheck;
                }                
            }

            return result;
        }


        /// <summary>
        /// Returns the last version stored for this device, or "0.0.0" when the value is missing or
        /// empty.
        /// </summary>
        public static string GetLatestFWVersion()
        {
            string keyName = AppendFWInfo(RegKeyLatestFWVersion);

            string fwVer = MeltazoUtil.GetCurrentUserRegistryKey("", keyName, "0.0.0");
            if (string.IsNullOrEmpty(fwVer))
                fwVer = "0.0.0";

            return fwVer;
        }

        /// <summary>
        /// CheckFirmwareUpdate calls this whenever an update is found, including on silent checks.
        /// </summary>
        public static void SetLatestFWVersion(string strFWVer)
        {
            string keyName = AppendFWInfo(RegKeyLatestFWVersion);

            MeltazoUtil.SetCurrentUserRegistryKey("", keyName, strFWVer);
        }

        /// <summary>
        /// Suffixes a registry value name with the current FirmwareID, e.g. LatestFWVersion with ID
        /// "A1" becomes "LatestFWVersion_A1". With no ID the bare name is used, so all devices
        /// share it.
        /// </summary>
        private static string AppendFWInfo(string AStrInfo)
        {
            string appendData = AStrInfo;
            if (!string.IsNullOrEmpty(FirmwareID))
                appendData += "_" + FirmwareID;
            
            return appendData;
        }
    }
}
