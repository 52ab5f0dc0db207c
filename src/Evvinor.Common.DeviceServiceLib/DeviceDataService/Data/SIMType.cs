namespace Evvinor.Common.DeviceServiceLib.DeviceDataService.Data
{
    /// <summary>
    /// The kind of SIM card whose phonebook limits apply; AUTO (the default) lets the profile decide.
    /// </summary>
    public enum SIMType
    {
        AUTO = 0,
        NORMAL = 1,
        GSM = NORMAL,
        USIM = 2,
    }
}
