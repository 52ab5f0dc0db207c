namespace Evvinor.Common.DeviceServiceLib.DeviceDataService.Data
{
    /// <summary>
    /// The phone's MEMOTYPE column. The ordinary text memo has three names; the sync handles 0, 1 and 5.
    /// </summary>
    public enum MemoEnumType
    {
        MEMO = 0,
        Home = MEMO,
        Normal = MEMO,
        Business = 1,
        Unknown = 5,
        Notsupport = Unknown,
    }
}
