/*
 * Declares the shared types that the pages, dialog and device layer pass between them. These are
 * the control IDs, an effect parameter with its four raw bytes, and a union that reads those bytes
 * as a float or an int. They also include the HRESULT constants, this program's hot-key software
 * flag and the Win32 modifier bits. Last come the update-check and download-dialog statuses with
 * their event delegates.
 */
using System;
using System.Runtime.InteropServices;

namespace Meltazo
{
    //----------------------------------------------------------------------
    public enum MeltazoControlID
    {
        ScoutModeOnOff
    }
    //----------------------------------------------------------------------
    public enum MeltazoGroupID
    {
    }
    //----------------------------------------------------------------------
    public struct stEffectsParamDetail
    {
        public UInt32 ParamType;    // 0 = float, 1 and 2 = int
        public byte[] ParamValue;   // 4 bytes
    }
    //----------------------------------------------------------------------
    [StructLayout(LayoutKind.Explicit)]
    public struct UnionBytesEffect
    {
        /// <summary>
        /// Every view starts at offset 0, so the four bytes written one by one read back through
        /// EffectFloat or EffectInt. For example, the little-endian bytes of 1.5f (00 00 C0 3F)
        /// give EffectFloat 1.5.
        /// </summary>
        [FieldOffset(0)] public byte EffectByte1;
        [FieldOffset(1)] public byte EffectByte2;
        [FieldOffset(2)] public byte EffectByte3;
        [FieldOffset(3)] public byte EffectByte4;
        [FieldOffset(0)] public float EffectFloat;
        [FieldOffset(0)] public int EffectInt;
    }
    //----------------------------------------------------------------------
    // The HRESULT values that HKDetect.dll returns
    public static class MalConst
    {
        public const int S_OK = 0;
        public const int S_FALSE = 1;
    }
    //----------------------------------------------------------------------
    public static class ProductInfo
    {
        // This program's flag for CTInitHotkey
        private const UInt64 SupportedSoftwareFlag = 0x1;

        public static UInt64 GetSupportedSoftwareFlag()
        {
            return SupportedSoftwareFlag;
        }
    }
    //----------------------------------------------------------------------
    // The Win32 hot-key modifier bits
    public enum HotKeyModifier : uint
    {
        /// <summary>
        /// The bits combine with OR: Ctrl+Shift gives 2|4 = 6, which is how SettingsPage builds
        /// ModifierKey.
        /// </summary>
        ALT = 1,
        CTRL = 2,
        SHIFT = 4
    }

    /// <summary>
    /// The argument is the endpoint whose hot keys changed, so listeners can ignore other devices.
    /// </summary>
    public delegate void HotKeyStatusChangedEventHandle(string AEndpointID);
    //----------------------------------------------------------------------
    public enum UpdateCheckStatus
    {
        NoUpdateIsAvailable,
        UpdateIsAvailable,
        /// <summary>
        /// SettingsPage shows a separate message for FailToCheck and for NoUpdateIsAvailable.
        /// </summary>
        FailToCheck
    }

    public enum DownloadUpdateStatus
    {
        ProceedDownload,
        ProceedInstall,
        /// <summary>
        /// DownloadUpdateDialog raises CancelDownload only while a download runs, and CancelUpdate
        /// otherwise.
        /// </summary>
        CancelDownload,
        CancelUpdate
    }

    public delegate void DownloadUpdateStatusChangedEventHandle(DownloadUpdateStatus AStatus);
    //----------------------------------------------------------------------
}
