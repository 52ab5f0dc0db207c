namespace Evvinor.Common.DeviceServiceLib.Interface.DeviceDataService
{
    /// <summary>
    /// Why the phone refused a session (PimsDeviceDataStoreBase&lt;T&gt;.GetServiceErrorCode). The spelling is the suite's.
    /// </summary>
    public enum SerivceErrorReason
    {
        eSERIVCEERROR_NONE = 0,
        /// <summary>The phone's screen is locked.</summary>
        eSERIVCEERROR_DEVICE_LOCKED = 1,
        /// <summary>The phone is in a call.</summary>
        eSERIVCEERROR_CALLING = 2,
        /// <summary>Any other failure.</summary>
        eSERIVCEERROR_UNKNOWN = 3,
    }
}
