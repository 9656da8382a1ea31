/*
 * Checks that a hot-key press callback turns the device's ScoutModeOnOff on and off. The test
 * reads the result through its own SoundCoreObject, which shares the endpoint's values with the
 * one HotKeyMgr uses. It also checks that a press for an endpoint with no known CLSID passes
 * without throwing.
 */
using Xunit;

namespace Meltazo.Tests
{
    public class HotKeyMgrTests
    {
        [Fact]
        public void PressedHotKeyTurnsScoutModeOnAndOff()
        {
            string endpointID = MalLgcyLib.DeviceEndpointID;
            SoundCoreObject device = new SoundCoreObject(MalLgcyLib.GetMeltazoCLSID(endpointID), endpointID, false);
            HotKeyMgr hotKeyMgr = new HotKeyMgr();

            hotKeyMgr.ReceiveCallback(HKDetectLibrary.CTHK_CALLBACKEVENT_HKPRESSED, endpointID, HotKeyTask.ScoutModeOn);
            Assert.True(device.GetParamBool(MeltazoControlID.ScoutModeOnOff));

            hotKeyMgr.ReceiveCallback(HKDetectLibrary.CTHK_CALLBACKEVENT_HKPRESSED, endpointID, HotKeyTask.ScoutModeOff);
            Assert.False(device.GetParamBool(MeltazoControlID.ScoutModeOnOff));

            hotKeyMgr.Uninitialize();
        }

        [Fact]
        public void HotKeyPressedForDeviceThatFailsToInitializeIsIgnored()
        {
            HotKeyMgr hotKeyMgr = new HotKeyMgr();

            // This endpoint gets an empty CLSID, so the device does not initialize, and the test
            // passes as long as no exception is thrown.
            hotKeyMgr.ReceiveCallback(HKDetectLibrary.CTHK_CALLBACKEVENT_HKPRESSED, "{0.0.0.00000000}.{unknown}", HotKeyTask.ScoutModeOn);

            hotKeyMgr.Uninitialize();
        }
    }
}
