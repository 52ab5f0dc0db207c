namespace Evvinor.Common.DeviceServiceLib.Interface.DeviceDataService
{
    /// <summary>
    /// The SYNC_MODIFIED_TYPE column of the phone's tables, as the contact providers name it.
    /// 0: the record is on the phone and in step (changes are found by hash or modification time);
    /// 2: the phone removed the record (kept for sync history). Same values as ITEM_MODIFY_TYPE.
    /// </summary>
    public enum SYNC_MODIFIED_TYPE
    {
        /// <summary>
        /// The value for a record that is on the phone and needs no delete.
        /// </summary>
        SYNC_MODIFIED_TYPE_NONE = 0,
        /// <summary>
        /// The value the callers test for "already removed on the phone, send no delete": PhoneContactProvider
        /// compares with it where the MemDB contact provider compares with ITEM_MODIFY_TYPE.REMOVED and the calendar provider with "2".
        /// </summary>
        SYNC_MODIFIED_TYPE_CHANGE = 2,
    }

    /// <summary>
    /// The SYNC_MODIFIED_TYPE column of the phone's tables, as PhoneProvider names it (same values as SYNC_MODIFIED_TYPE).
    /// </summary>
    public enum ITEM_MODIFY_TYPE
    {
        /// <summary>
        /// Both members are defined from SYNC_MODIFIED_TYPE, so the two enums keep equal values and
        /// a cast between them never changes a row's meaning.
        /// </summary>
        UNCHANGE = SYNC_MODIFIED_TYPE.SYNC_MODIFIED_TYPE_NONE,
        REMOVED = SYNC_MODIFIED_TYPE.SYNC_MODIFIED_TYPE_CHANGE,
    }
}
