namespace Evvinor.Interface.Device
{
    /// <summary>
    /// The helper apps of the suite that can be installed on the phone.
    /// </summary>
    public enum DeviceServiceEnum
    {
        DeviceMultimediaHelper = 0,
    }
}
