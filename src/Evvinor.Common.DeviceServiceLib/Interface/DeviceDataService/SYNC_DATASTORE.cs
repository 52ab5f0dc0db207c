namespace Evvinor.Common.DeviceServiceLib.Interface.DeviceDataService
{
    /// <summary>
    /// The data store a provider syncs. Names used by different callers for the same store share one value.
    /// </summary>
    public enum SYNC_DATASTORE
    {
        SYNC_DATASTORE_PHONEBOOK = 0,
        PIMS_SYNC_CONTACT = SYNC_DATASTORE_PHONEBOOK,
        CONTACT = SYNC_DATASTORE_PHONEBOOK,
        SYNC_DATASTORE_SCHEDULE = 1,
        PIMS_SYNC_CALENDAR = SYNC_DATASTORE_SCHEDULE,
        SCHEDULE = SYNC_DATASTORE_SCHEDULE,
        SYNC_DATASTORE_TODO = 2,
        SYNC_DATASTORE_MEMO = 3,
        PIMS_SYNC_MEMO = SYNC_DATASTORE_MEMO,
        MEMO = SYNC_DATASTORE_MEMO,
    }
}
