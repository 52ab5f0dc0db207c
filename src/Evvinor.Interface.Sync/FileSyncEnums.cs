namespace Evvinor.Interface.Sync
{
    /// <summary>
    /// The volumes of the phone a file sync uses. The providers name the first and second volume in
    /// several ways; those names share one value.
    /// </summary>
    public enum FileSyncConnectionOrder
    {
        Internal = 0,
        First = Internal,
        first = Internal,
        External = 1,
        Second = External,
        second = External,
        External_SD = 2,
        External_USB = 3,
    }

    /// <summary>
    /// The progress messages of a file sync. The providers name them in four ways; one meaning, one value.
    /// </summary>
    public enum FileSyncProgressMessage
    {
        Start = 0,
        ready = Start,
        MSG_CHECK_COMPLITED = Start,
        Sync = 1,
        sync = Sync,
        Updating = Sync,
        MSG_RUN_SYNC = Sync,
        Complete = 2,
        complete = Complete,
        MSG_COMPLETE_SYNC = Complete,
        Cancel = 3,
        cancelled = Cancel,
        Fail = Cancel,
        MSG_CANCEL_SYNC = Cancel,
    }
}
