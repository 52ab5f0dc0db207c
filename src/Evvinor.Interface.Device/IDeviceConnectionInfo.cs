namespace Evvinor.Interface.Device
{
    public enum ConnectionMode
    {
        Connection_Mode_New = 0,
        MSC = 1,
        ConnectionModeMassStorage = MSC,
        MTP = 2,
        ConnectionModeMTP = MTP,
        ConnectionModeManual = 3,
    }

    /// <summary>
    /// What the host knows of one connection to the phone.
    /// </summary>
    public interface IDeviceConnectionInfo
    {
        IDeviceInfo Parent { get; }
        ConnectionMode ConnectionMode { get; }

        // For files each storage volume of the phone is a connection of its own; Drive is the root of its paths.
        VolumeInfo VolumeInfo { get; }
        int HardwareIndex { get; }
        string Drive { get; }
    }
}
