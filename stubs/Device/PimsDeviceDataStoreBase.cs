// Stand-in for the phone, written for this project: the suite's base of its phone data stores, reduced to
// the one member the providers call (turning the agent's last error code into a reason).
using Evvinor.Common.DeviceServiceLib.Interface.DeviceDataService;

namespace Evvinor.Common.DeviceServiceLib.DeviceDataService
{
    /// <summary>The error codes DeviceDataProvider.GetLastErrorCode returns.</summary>
    public static class PhoneErrorCode
    {
        public const uint None = 0;
        /// <summary>The phone refused the session: its screen is locked.</summary>
        public const uint DeviceLocked = 0x80040101;
        /// <summary>The phone refused the session: a call is going on.</summary>
        public const uint Calling = 0x80040102;
        /// <summary>The action named a record that the phone's table does not have.</summary>
        public const uint ItemNotFound = 0x80040103;
        /// <summary>The action could not be carried out (database error).</summary>
        public const uint Failed = 0x80040104;
        /// <summary>The phone refused the session for another reason.</summary>
        public const uint Refused = 0x80040105;
    }

    public abstract class PimsDeviceDataStoreBase<T>
    {
        /// <summary>Why the phone failed, from DeviceDataProvider.GetLastErrorCode().</summary>
        public static SerivceErrorReason GetServiceErrorCode(uint errorCode)
        {
            switch (errorCode)
            {
                case PhoneErrorCode.None:
                    return SerivceErrorReason.eSERIVCEERROR_NONE;
                case PhoneErrorCode.DeviceLocked:
                    return SerivceErrorReason.eSERIVCEERROR_DEVICE_LOCKED;
                case PhoneErrorCode.Calling:
                    return SerivceErrorReason.eSERIVCEERROR_CALLING;
                default:
                    return SerivceErrorReason.eSERIVCEERROR_UNKNOWN;
            }
        }
    }
}
