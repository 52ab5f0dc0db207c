namespace Evvinor.Interface.Device
{
    public enum ConnectionMode
    {
        Connection_Mode_New = 0,
    }

    /// <summary>
    /// What the host knows of one connection to the phone.
    /// </summary>
    public interface IDeviceConnectionInfo
    {
        IDeviceInfo Parent { get; }
        ConnectionMode ConnectionMode { get; }
    }
}
