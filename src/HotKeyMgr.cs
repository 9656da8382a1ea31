/*
 * Connects the native HKDetect.dll hot key service to the application's sound devices.
 * HKDetectLibrary declares the native structs and entry points. HotKeyMgr initializes the library
 * with a callback; on a hot key press it turns Scout Mode on or off through a SoundCoreObject for
 * the reported endpoint, caching those objects in a static list. Its static methods read, write
 * and unbind an endpoint's hot keys by marshaling CTHOTKEY arrays, and raise HotKeyStatusChanged
 * after a change succeeds. Each of them returns false unless a constructed HotKeyMgr initialized
 * the library. HotKeyInfo is the managed form shown to the UI.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Input;
using System.Windows.Interop;

namespace Meltazo
{
    /// <summary>
    /// Task IDs are cast directly to and from the native nTaskID field, so these values must match
    /// the ones the library uses.
    /// </summary>
    public enum HotKeyTask
    {
        ScoutModeOn = 1001,
        ScoutModeOff = 1002
    }

    class HKDetectLibrary
    {
        /// <summary>
        /// SetHotKeyList truncates endpoint IDs longer than this before passing them to native
        /// code.
        /// </summary>
        public const int MAX_EPID_LEN = 260;

        public const int CTHK_CALLBACKEVENT_HKPRESSED = 1;
        public const int CTHK_CALLBACKEVENT_ENDPOINT_CLEARED = 2;

        private const string DLL_HKDETECT = "HKDetect.dll";

        /// <summary>
        /// Sequential layout with a Unicode LPWStr string has to match the native struct, because
        /// arrays of it are walked in steps of Marshal.SizeOf.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct CTHOTKEY
        {
            public UInt32 nTaskID;
            public UInt32 nRunTimeUniqueTaskID;
            public UInt32 nModifiers;
            public UInt32 nVirtKey;
            public UInt32 nEnableKey;
            public UInt32 nRegisterResult;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string szEPID;
        }

        /// <summary>
        /// A count plus a pointer to a contiguous native array of CTHOTKEY.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct CTHOTKEYCOLLECTION
        {
            public UInt32 dwCount;
            public IntPtr pCTHotkeyArray;
        }

        public delegate int CTHotkeyCallback(int eEvent, IntPtr pCTHotkey, int lpClientData);

        [DllImport(DLL_HKDETECT, CharSet = CharSet.Unicode)]
        public static extern int CTInitHotkey(UInt64 ddwAppFlag, CTHotkeyCallback lpfnHKCallback, int lpClientData);

        [DllImport(DLL_HKDETECT, CharSet = CharSet.Unicode)]
        public static extern int CTGetHotkey([MarshalAs(UnmanagedType.LPWStr)] string lpwszEndpointId, ref CTHOTKEYCOLLECTION pCTHotkeyCollection);

        [DllImport(DLL_HKDETECT, CharSet = CharSet.Unicode)]
        public static extern int CTReleaseHKInfo(ref CTHOTKEYCOLLECTION pCTHotkeyCollection);

        [DllImport(DLL_HKDETECT, CharSet = CharSet.Unicode)]
        public static extern int CTSetHotkey(ref CTHOTKEYCOLLECTION pCTHotkeyCollection);

        [DllImport(DLL_HKDETECT, CharSet = CharSet.Unicode)]
        public static extern int CTUnbindHotkey([MarshalAs(UnmanagedType.LPWStr)] string lpwszEndpointId, UInt32 nTaskID);

        [DllImport(DLL_HKDETECT, CharSet = CharSet.Unicode)]
        public static extern int CTUninitHotkey();
    }

    class HotKeyMgr
    {
        public static event HotKeyStatusChangedEventHandle HotKeyStatusChanged;

        /// <summary>
        /// Shared by all HotKeyMgr instances and the static methods. It holds one initialized
        /// SoundCoreObject per endpoint.
        /// </summary>
        static List<SoundCoreObject> SndCoreCtrlList = null;

        /// <summary>
        /// Keeping the delegate in a field keeps it reachable while native code holds the callback
        /// pointer. A temporary delegate could be garbage-collected while still registered.
        /// </summary>
        HKDetectLibrary.CTHotkeyCallback CTHotkeyCallbackProc = null;

        /// <summary>
        /// Static, so the static Get, Set and Unbind methods can refuse to call the library when
        /// initialization failed.
        /// </summary>
        static bool CTHotKeyInitialized = false;

        public HotKeyMgr()
        {
            if (SndCoreCtrlList == null)
            {
                SndCoreCtrlList = new List<SoundCoreObject>();
            }

            // The delegate has to exist before InitializeCTHotkey registers it.
            CTHotkeyCallbackProc = new HKDetectLibrary.CTHotkeyCallback(CTHotkeyCallbackFunc);

            CTHotKeyInitialized = InitializeCTHotkey();
        }

        /// <summary>
        /// Releases every cached sound core before uninitializing the library. The library is
        /// uninitialized only if initialization succeeded.
        /// </summary>
        public void Uninitialize()
        {
            for (int i = 0; i < SndCoreCtrlList.Count; i++)
            {
                SndCoreCtrlList[i].Uninitialize();
            }
            SndCoreCtrlList.Clear();

            if (CTHotKeyInitialized)
                UninitializeCTHotkey();
        }

        public static void RemoveSoundcoreObject(string AEndpointID)
        {
            int i;

            // "RemoveAll" is a sentinel that releases every cached object. The loop runs backwards
            // so removals do not skip entries.
            if (AEndpointID == "RemoveAll")
            {
                for (i = SndCoreCtrlList.Count - 1; i >= 0; i--)
                {
                    SndCoreCtrlList[i].Uninitialize();
                    SndCoreCtrlList.Remove(SndCoreCtrlList[i]);
                }
                Util.PrintDebug("RemoveSoundcoreObject - RemoveAll");
            }
            else
            {
                for (i = 0; i < SndCoreCtrlList.Count; i++)
                {
                    // Endpoint IDs are compared case-insensitively through ToLower, and only the
                    // first match is removed.
                    if (SndCoreCtrlList[i].GetEndpointID.ToLower() == AEndpointID.ToLower())
                    {
                        SndCoreCtrlList[i].Uninitialize();
                        SndCoreCtrlList.Remove(SndCoreCtrlList[i]);
                        Util.PrintDebug("RemoveSoundcoreObject");
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// A press event resolves the endpoint's CLSID, reuses or creates its SoundCoreObject and
        /// sets ScoutModeOnOff for the two known tasks. Other task IDs, and endpoints whose object
        /// fails to initialize, are ignored. An endpoint-cleared event drops the cached object.
        /// </summary>
        public void ReceiveCallback(int eEvent, string AEndpointID, HotKeyTask ATaskID)
        {
            if (eEvent == HKDetectLibrary.CTHK_CALLBACKEVENT_HKPRESSED)
            {
                string CLSID = MalLgcyLib.GetMeltazoCLSID(AEndpointID);

                SoundCoreObject soundCore = GetSoundCoreObject(CLSID, AEndpointID);
                if (soundCore == null)
                    return;

                switch (ATaskID)
                {
                    case HotKeyTask.ScoutModeOn: soundCore.SetParamBool(MeltazoControlID.ScoutModeOnOff, true); break;
                    case HotKeyTask.ScoutModeOff: soundCore.SetParamBool(MeltazoControlID.ScoutModeOnOff, false); break;
                }                
            }
            else if (eEvent == HKDetectLibrary.CTHK_CALLBACKEVENT_ENDPOINT_CLEARED)
            {
                RemoveSoundcoreObject(AEndpointID);
            }
        }

        private int CTHotkeyCallbackFunc(int eEvent, IntPtr ACTHotkey, int lpClientData)
        {
            // Copies the native struct, including its endpoint string, into managed memory before
            // dispatching. S_OK is returned whenever ReceiveCallback returns normally.
            HKDetectLibrary.CTHOTKEY sHotkey = (HKDetectLibrary.CTHOTKEY)Marshal.PtrToStructure(ACTHotkey, typeof(HKDetectLibrary.CTHOTKEY));

            ReceiveCallback(eEvent, sHotkey.szEPID, (HotKeyTask)sHotkey.nTaskID);

            return MalConst.S_OK;
        }

        /// <summary>
        /// Looks in the cache first, ignoring case. Otherwise it creates a new object and caches it
        /// only if it initialized, so a failure returns null and the next call tries again.
        /// </summary>
        SoundCoreObject GetSoundCoreObject(string ACLSID, string AEndpointID)
        {
            for (int i = 0; i < SndCoreCtrlList.Count; i++)
            {
                if (SndCoreCtrlList[i].GetEndpointID.ToLower() == AEndpointID.ToLower())
                {
                    return SndCoreCtrlList[i];
                }
            }

            var SndCoreCtrl = new SoundCoreObject(ACLSID, AEndpointID, false);

            if (SndCoreCtrl.IsInitialized)
            {
                SndCoreCtrlList.Add(SndCoreCtrl);
                return SndCoreCtrl;
            }

            return null;
        }

        public static bool GetHotKeyList(string AEndpointID, List<HotKeyInfo> AHKInfoList)
        {
            // The list is cleared first, so callers see it empty on any failure.
            AHKInfoList.Clear();

            bool IsOK = false;
            if (!CTHotKeyInitialized)
                return IsOK;

            HKDetectLibrary.CTHOTKEYCOLLECTION CTHotKeyCollection = new HKDetectLibrary.CTHOTKEYCOLLECTION();
            try
            {
                if (HKDetectLibrary.CTGetHotkey(AEndpointID, ref CTHotKeyCollection) == MalConst.S_OK)
                {
                    int cbCTHKStruct;
                    IntPtr pCTHotKeyAddr = CTHotKeyCollection.pCTHotkeyArray;
                    HKDetectLibrary.CTHOTKEY[] hotkeys = new HKDetectLibrary.CTHOTKEY[CTHotKeyCollection.dwCount];

                    // The native array is contiguous. Each element is read and the pointer
                    // advanced by the struct size, so element 2 starts at 2 * SizeOf(CTHOTKEY).
                    for (int i = 0; i < CTHotKeyCollection.dwCount; i++)
                    {
                        hotkeys[i] = (HKDetectLibrary.CTHOTKEY)Marshal.PtrToStructure(pCTHotKeyAddr, typeof(HKDetectLibrary.CTHOTKEY));

                        cbCTHKStruct = Marshal.SizeOf(hotkeys[i]);
                        pCTHotKeyAddr = pCTHotKeyAddr + cbCTHKStruct;
                    }

                    // Released only after every struct, endpoint string included, has been copied
                    // into managed memory.
                    HKDetectLibrary.CTReleaseHKInfo(ref CTHotKeyCollection);

                    for (int i = 0; i < hotkeys.Length; i++)
                    {
                        HotKeyInfo hi = new HotKeyInfo();
                        hi.TaskID = (HotKeyTask)hotkeys[i].nTaskID;
                        hi.ModifierKey = hotkeys[i].nModifiers;
                        // Native virtual-key codes are stored as WPF Key values, which KeySequence
                        // and SetHotKeyList expect. Only nEnableKey equal to 1 counts as enabled.
                        hi.VirtualKey = (uint)KeyInterop.KeyFromVirtualKey((int)hotkeys[i].nVirtKey);
                        hi.IsEnabled = hotkeys[i].nEnableKey == 1;
                        hi.IsRegistered = hotkeys[i].nRegisterResult;
                        hi.EndpointID = hotkeys[i].szEPID;
                        AHKInfoList.Add(hi);
                    }

                    IsOK = true;
                }
                else
                    IsOK = false;
            }
            catch
            {
            }

            return IsOK;           
        }

        public static bool SetHotKeyList(string AEndpointID, List<HotKeyInfo> AHKInfoList)
        {
            bool IsOK = false;
            if (!CTHotKeyInitialized)
                return IsOK;

            HKDetectLibrary.CTHOTKEYCOLLECTION CTCollection = new HKDetectLibrary.CTHOTKEYCOLLECTION();
            CTCollection.dwCount = (uint)AHKInfoList.Count;

            // A 300-character ID is cut to its first 260 characters. That truncated ID is also
            // what the status event reports.
            if (AEndpointID.Length > HKDetectLibrary.MAX_EPID_LEN)
                AEndpointID = AEndpointID.Substring(0, HKDetectLibrary.MAX_EPID_LEN);

            HKDetectLibrary.CTHOTKEY[] hotkeys = new HKDetectLibrary.CTHOTKEY[AHKInfoList.Count];

            for (int i = 0; i < AHKInfoList.Count; i++)
            {
                hotkeys[i] = new HKDetectLibrary.CTHOTKEY();
                hotkeys[i].nTaskID = (uint)AHKInfoList[i].TaskID;
                hotkeys[i].nModifiers = AHKInfoList[i].ModifierKey;
                // WPF Key values are converted back to Win32 virtual-key codes. nRegisterResult is
                // left zero on input and read back after the call.
                hotkeys[i].nVirtKey = (uint)KeyInterop.VirtualKeyFromKey((Key)AHKInfoList[i].VirtualKey);
                hotkeys[i].nEnableKey = (uint)(AHKInfoList[i].IsEnabled ? 1 : 0);
                hotkeys[i].szEPID = AEndpointID;
            }

            if (hotkeys.Length > 0)
            {
                // One unmanaged block holds all structs back to back. StructureToPtr gets
                // fDeleteOld false because the fresh memory holds no old strings to free. An empty
                // list passes a zero pointer with count 0.
                CTCollection.pCTHotkeyArray = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(HKDetectLibrary.CTHOTKEY)) * hotkeys.Length);

                IntPtr p = CTCollection.pCTHotkeyArray;
                for (int i = 0; i < hotkeys.Length; i++)
                {
                    Marshal.StructureToPtr(hotkeys[i], p, false);
                    p = p + Marshal.SizeOf(hotkeys[i]);
                }
            }

            else
                CTCollection.pCTHotkeyArray = IntPtr.Zero;

            try
            {
                if (HKDetectLibrary.CTSetHotkey(ref CTCollection) == MalConst.S_OK)
                {
                    // Results are copied back only if the library reports the same count, updating
                    // each HotKeyInfo in place, including its registration result. Otherwise
                    // success is still returned and the list is left as it was.
                    if (CTCollection.dwCount == hotkeys.Length)
                    {
                        IntPtr p = CTCollection.pCTHotkeyArray;
                        for (int i = 0; i < CTCollection.dwCount; i++)
                        {
                            hotkeys[i] = (HKDetectLibrary.CTHOTKEY)Marshal.PtrToStructure(p, typeof(HKDetectLibrary.CTHOTKEY));
                            p = p + Marshal.SizeOf(hotkeys[i]);
                        }

                        for (int i = 0; i < hotkeys.Length; i++)
                        {
                            AHKInfoList[i].TaskID = (HotKeyTask)hotkeys[i].nTaskID;
                            AHKInfoList[i].ModifierKey = hotkeys[i].nModifiers;
                            AHKInfoList[i].VirtualKey = (uint)KeyInterop.KeyFromVirtualKey((int)hotkeys[i].nVirtKey);
                            AHKInfoList[i].IsEnabled = hotkeys[i].nEnableKey == 1;
                            AHKInfoList[i].IsRegistered = hotkeys[i].nRegisterResult;
                            AHKInfoList[i].EndpointID = hotkeys[i].szEPID;
                        }
                    }

                    IsOK = true;
                }
                else
                    IsOK = false;
            }
            catch
            {
            }

            if (CTCollection.pCTHotkeyArray != IntPtr.Zero)
            {
                // Frees the endpoint strings that StructureToPtr copied, then the array itself
                for (int i = 0; i < hotkeys.Length; i++)
                    Marshal.DestroyStructure(CTCollection.pCTHotkeyArray + i * Marshal.SizeOf(typeof(HKDetectLibrary.CTHOTKEY)), typeof(HKDetectLibrary.CTHOTKEY));
                Marshal.FreeHGlobal(CTCollection.pCTHotkeyArray);
            }

            if (IsOK)
                CallHotKeyStatusChanged(AEndpointID);

            return IsOK;
        }

        public static bool UnbindAllHotKey(string AEndpointID)
        {
            if (!CTHotKeyInitialized)
                return false;

            try
            {
                // Passes task ID 0. Both S_OK and S_FALSE count as success and raise
                // HotKeyStatusChanged.
                int hr = HKDetectLibrary.CTUnbindHotkey(AEndpointID, 0);
                if (hr == MalConst.S_OK || hr == MalConst.S_FALSE)
                {
                    CallHotKeyStatusChanged(AEndpointID);
                    return true;
                }
            }
            catch
            {
            }

            return false;
        }

        static private void CallHotKeyStatusChanged(string AEndpointID)
        {
            if (HotKeyStatusChanged != null)
                HotKeyStatusChanged(AEndpointID);
        }

        bool InitializeCTHotkey()
        {
            try
            {
                // Any exception, such as DllNotFoundException when HKDetect.dll is absent, yields
                // false, which turns off all static hot key calls.
                return HKDetectLibrary.CTInitHotkey(ProductInfo.GetSupportedSoftwareFlag(), CTHotkeyCallbackProc, 0) == MalConst.S_OK;
            }
            catch
            {
            }

            return false;
        }

        public bool UninitializeCTHotkey()
        {
            try
            {
                return HKDetectLibrary.CTUninitHotkey() == MalConst.S_OK;
            }
            catch
            {
            }

            return false;
        }
    }

    public class HotKeyInfo
    {
        public HotKeyTask TaskID { get; set; }
        public UInt32 ModifierKey { get; set; }
        /// <summary>
        /// Holds a WPF Key enum value, not a Win32 virtual-key code.
        /// </summary>
        public UInt32 VirtualKey { get; set; }
        public bool IsEnabled { get; set; }
        public UInt32 IsRegistered { get; set; }
        public string EndpointID { get; set; }
        /// <summary>
        /// Empty for any task ID other than the two Scout Mode tasks.
        /// </summary>
        public string TaskName
        {
            get
            {
                switch (TaskID)
                {
                    case HotKeyTask.ScoutModeOn: return MeltazoUtil.GetResourceString("resStrHotKeyTurnOnScoutMode");
                    case HotKeyTask.ScoutModeOff: return MeltazoUtil.GetResourceString("resStrHotKeyTurnOffScoutMode");
                }
                return "";
            }
        }
        /// <summary>
        /// Lists the modifiers in the fixed order Ctrl, Shift, Alt, then the key name. With CTRL
        /// and ALT set and Key.F5, the resource texts for Ctrl and Alt each get " + " and "F5"
        /// follows. With VirtualKey 0 (Key.None), only the modifiers remain, ending in " + ".
        /// </summary>
        public string KeySequence
        {
            get
            {
                string keys = "";

                if ((ModifierKey & (uint)HotKeyModifier.CTRL) != 0)
                {
                    keys += MeltazoUtil.GetResourceString("resStrKeyCtrl") + " + ";
                }
                if ((ModifierKey & (uint)HotKeyModifier.SHIFT) != 0)
                {
                    keys += MeltazoUtil.GetResourceString("resStrKeyShift") + " + ";
                }
                if ((ModifierKey & (uint)HotKeyModifier.ALT) != 0)
                {
                    keys += MeltazoUtil.GetResourceString("resStrKeyAlt") + " + ";
                }

                if (VirtualKey == 0)
                    return keys;

                return keys + ((Key)VirtualKey).ToString();
            }
        }

        public HotKeyInfo()
        {
        }
    }
}
