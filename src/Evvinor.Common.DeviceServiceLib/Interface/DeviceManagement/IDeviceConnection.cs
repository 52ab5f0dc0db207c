using Evvinor.Interface.Device;

namespace Evvinor.Common.DeviceServiceLib.Interface.DeviceManagement
{
    /// <summary>
    /// A live connection to the phone; Parent describes the phone model.
    /// </summary>
    public interface IDeviceConnection : IDeviceConnectionInfo
    {
        int DeviceConnectionID { get; }
    }
}
