namespace Evvinor.Common.DeviceServiceLib.DeviceDataService
{
    /// <summary>
    /// The phone's platform, as its agent reports it.
    /// </summary>
    public enum PlatformType
    {
        DOMESTIC = 0,
        QUAVILOR_SYMBIAN = 1,
        WM = 2,
        DCP_1level_INDIRECT_LINUX = 3,
        DCP_1level_INDIRECT_ANDROID = 4,
    }
}
