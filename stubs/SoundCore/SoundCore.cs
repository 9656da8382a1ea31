// Stand-in for the audio device's control layer (MalLgcyLib, SoundCoreObject): one device, whose
// control values are kept in memory per endpoint.
using System.Collections.Generic;

namespace Meltazo
{
    public static class MalLgcyLib
    {
        public const string DeviceEndpointID = "{0.0.0.00000000}.{6b1f0c2e-4d7a-4e95-a3c8-1f5e9d2b7a40}";
        public const string DeviceName = "Meltazo Speaker";
        public const string DeviceFirmwareID = "MLTZ-FW-01";
        public const string DeviceSerialNumber = "MLTZ-000123";
        public const string DeviceFirmwareVersion = "1.0.3";

        private const string DeviceCLSID = "{2f8e6a14-93c5-4b0d-8e71-5a2c4d9f0b36}";

        public static string GetMeltazoCLSID(string AEndpointID)
        {
            return AEndpointID == DeviceEndpointID ? DeviceCLSID : "";
        }
    }

    public class SoundCoreObject
    {
        // Keyed by endpoint ID and control, so that every object of one endpoint sees the same device
        private static readonly Dictionary<string, bool> ParamBoolValues = new Dictionary<string, bool>();

        private readonly string EndpointID;

        public bool IsInitialized { get; private set; }

        public string GetEndpointID
        {
            get { return EndpointID; }
        }

        // The stand-in ignores AOption, which its caller passes as false
        public SoundCoreObject(string ACLSID, string AEndpointID, bool AOption)
        {
            EndpointID = AEndpointID;
            IsInitialized = ACLSID != "" && ACLSID == MalLgcyLib.GetMeltazoCLSID(AEndpointID);
        }

        public void SetParamBool(MeltazoControlID AID, bool AValue)
        {
            ParamBoolValues[EndpointID + "/" + AID] = AValue;
        }

        public bool GetParamBool(MeltazoControlID AID)
        {
            bool value;
            return ParamBoolValues.TryGetValue(EndpointID + "/" + AID, out value) && value;
        }

        public void Uninitialize()
        {
            IsInitialized = false;
        }
    }
}
