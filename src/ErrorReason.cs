/*
 * Integer codes for why an operation failed, how a first-sync item compares with an existing one,
 * and which change a phone-side item carries. Values are explicit, so renumbering changes any
 * stored or compared code.
 */
namespace Evvinor.Plugin.SyncProviderLib
{
    public enum Error_Reason
    {
        NONE = 0,
        SERVERERROR = 1,
        NETWORKERROR = 2,
        OTHERERROR = 3,
    };

    public enum FirstSyncDuplicateState
    {
        NoDuplicate = 1,
        TotallySame = 2,
        SameCanMerge = 3,
        SameButConflict = 4,
        NoItemMerge = 5,
    };

    public enum PhoneActionType
    {
        None = 0,
        Insert = 1,
        Update = 2,
        Delete = 3,
    };
}
