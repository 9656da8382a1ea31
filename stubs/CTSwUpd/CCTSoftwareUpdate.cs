// Stand-in for the firmware update module CTSwUpd and its update server, with only the members that
// FWUpdateManager calls. The server is the folder UpdateServer beside the program: Catalog.xml names each
// product ID with its latest version, version text and file, and the file lies beside it.
using System;
using System.IO;
using System.Threading;
using System.Xml;

namespace CTSwUpd
{
    public class CCTSoftwareUpdate
    {
        public enum DownloadStatus
        {
            DL_Downloading,
            DL_Downloaded,
            DL_Cancel,
            DL_ERROR
        }

        public delegate void DownloadCallback(DownloadStatus AStatus, int AProgressPercent);

        private static readonly string ServerPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UpdateServer");

        private string LastCheckedProductID;
        private volatile bool CancelRequested;

        // Returns 0 when the catalogue was read, with the new version only when it is higher than the current one
        public int Check(string AProductID, string ACurrentVersion, int AAccessPath, out string ANewVersion, out string ANewVersionText, out long AFileSize)
        {
            ANewVersion = "";
            ANewVersionText = "";
            AFileSize = 0;

            XmlElement product;
            try
            {
                product = FindProduct(AProductID);
            }
            catch (Exception)
            {
                return 1;
            }

            LastCheckedProductID = AProductID;
            if (product != null && new Version(product.GetAttribute("version")) > new Version(ACurrentVersion))
            {
                ANewVersion = product.GetAttribute("version");
                ANewVersionText = product.GetAttribute("versionText");
                AFileSize = new FileInfo(Path.Combine(ServerPath, product.GetAttribute("file"))).Length;
            }

            return 0;
        }

        // Copies the product's file (the last checked one's for null) into the folder on a worker thread
        public int Download(string AProductID, string ADestinationFolder, object AUserData, DownloadCallback ACallback, out string AFileName)
        {
            string sourcePath = Path.Combine(ServerPath, FindProduct(AProductID ?? LastCheckedProductID).GetAttribute("file"));
            AFileName = Path.GetFileName(sourcePath);
            string destinationPath = Path.Combine(ADestinationFolder, AFileName);
            SynchronizationContext context = SynchronizationContext.Current;

            CancelRequested = false;
            Thread worker = new Thread(() => CopyFile(sourcePath, destinationPath, ACallback, context));
            worker.IsBackground = true;
            worker.Start();
            return 0;
        }

        public int Cancel()
        {
            CancelRequested = true;
            return 0;
        }

        private static XmlElement FindProduct(string AProductID)
        {
            XmlDocument catalogue = new XmlDocument();
            catalogue.XmlResolver = null;
            catalogue.Load(Path.Combine(ServerPath, "Catalog.xml"));

            foreach (XmlElement product in catalogue.GetElementsByTagName("Product"))
            {
                if (product.GetAttribute("id") == AProductID)
                    return product;
            }

            return null;
        }

        private void CopyFile(string ASourcePath, string ADestinationPath, DownloadCallback ACallback, SynchronizationContext AContext)
        {
            DownloadStatus status = DownloadStatus.DL_Downloaded;
            try
            {
                using (FileStream source = File.OpenRead(ASourcePath))
                using (FileStream destination = File.Create(ADestinationPath))
                {
                    byte[] buffer = new byte[256];
                    int read;
                    while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        if (CancelRequested)
                        {
                            status = DownloadStatus.DL_Cancel;
                            break;
                        }

                        destination.Write(buffer, 0, read);
                        Report(ACallback, AContext, DownloadStatus.DL_Downloading, (int)(destination.Length * 100 / source.Length));
                    }
                }
            }
            catch (Exception)
            {
                status = DownloadStatus.DL_ERROR;
            }

            Report(ACallback, AContext, status, status == DownloadStatus.DL_Downloaded ? 100 : 0);
        }

        // On the caller's SynchronizationContext when it has one, so that a window is updated on its own thread
        private static void Report(DownloadCallback ACallback, SynchronizationContext AContext, DownloadStatus AStatus, int APercent)
        {
            if (AContext != null)
                AContext.Post(AState => ACallback(AStatus, APercent), null);
            else
                ACallback(AStatus, APercent);
        }
    }
}
