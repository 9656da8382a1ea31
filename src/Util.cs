/*
 * Provides small helpers: debug output and a readable file size in Util, and in MeltazoUtil
 * resource-string lookup, message boxes owned by the main window, and typed current-user registry
 * values under Software\Meltazo. Registry reads return the caller's default when the key, value or
 * type does not match. Writes store a long as a QWORD and anything else as a string.
 */
using Microsoft.Win32;
using System.Diagnostics;
using System.Windows;

namespace Meltazo
{
    public static class Util
    {
        private static readonly string[] FileSizeUnits = { "B", "KB", "MB", "GB" };

        public static void PrintDebug(string AText)
        {
            Debug.WriteLine(AText);
        }

        public static string ConvertToFileSizeString(long ABytes)
        {
            double size = ABytes;
            int unit = 0;
            // Divides by 1024 until below 1024 or at GB. For example, 1536 gives 1.5 KB, while 5
            // TB stays as 5120 GB.
            while (size >= 1024 && unit < FileSizeUnits.Length - 1)
            {
                size /= 1024;
                unit++;
            }

            // The "0.#" format keeps at most one decimal and drops a trailing zero, so 1024 bytes
            // give "1 KB". The decimal separator follows the current culture.
            return size.ToString("0.#") + " " + FileSizeUnits[unit];
        }
    }

    public static class MeltazoUtil
    {
        private const string RegistryPath = @"Software\Meltazo";

        public static string GetResourceString(string AKey)
        {
            // The as cast gives null for a missing key or a resource that is not a string.
            return Application.Current.TryFindResource(AKey) as string;
        }

        public static MessageBoxResult ShowMessageBox(string AText, string ATitle, MessageBoxButton AButton)
        {
            // Owned by the main window, so the box stays in front of it.
            return MessageBox.Show(Application.Current.MainWindow, AText, ATitle, AButton);
        }

        // A value of another type than the default's counts as missing
        public static T GetCurrentUserRegistryKey<T>(string ASubKey, string AValueName, T ADefault)
        {
            // OpenSubKey gives null for a missing key, and that path returns the default.
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(GetRegistryPath(ASubKey)))
            {
                object value = key == null ? null : key.GetValue(AValueName);
                return value is T ? (T)value : ADefault;
            }
        }

        // A long is kept as a QWORD, so that it reads back as the long it was
        public static void SetCurrentUserRegistryKey(string ASubKey, string AValueName, object AValue)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(GetRegistryPath(ASubKey)))
            {
                key.SetValue(AValueName, AValue, AValue is long ? RegistryValueKind.QWord : RegistryValueKind.String);
            }
        }

        private static string GetRegistryPath(string ASubKey)
        {
            // An empty sub key means the root path itself.
            return ASubKey == "" ? RegistryPath : RegistryPath + @"\" + ASubKey;
        }
    }
}
