namespace Evvinor.Common.DeviceServiceLib.Interface.DeviceDataService
{
    /// <summary>
    /// The metadata tables of a sync. Names used by different callers for the same table share one value.
    /// </summary>
    public enum SYNC_TABLES
    {
        T_CONTACTS = 0,
        CONTACT = T_CONTACTS,
        Phonebook = T_CONTACTS,
        PHONEBOOK = T_CONTACTS,
        SYNC_TABLE_CONTACTS = T_CONTACTS,
        SYNC_TABLE_PHONEBOOK = T_CONTACTS,
        T_GROUPS = 1,
        GROUP = T_GROUPS,
        Group = T_GROUPS,
        PHONEBOOK_GROUP = T_GROUPS,
        SYNC_TABLE_GROUP = T_GROUPS,
        GROUP_MEMBERS = 3,
        PHONEBOOK_MAP = GROUP_MEMBERS,
        SYNC_TABLE_SCHEDULE = 4,
        SYNC_TABLE_MEMO = 5,
    }
}
