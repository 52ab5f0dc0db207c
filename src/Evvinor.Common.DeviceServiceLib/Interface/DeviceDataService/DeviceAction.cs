namespace Evvinor.Common.DeviceServiceLib.Interface.DeviceDataService
{
    /// <summary>
    /// What the phone's agent reports in an answer (DeviceDataProvider.LastActionResponse.actionFlag).
    /// </summary>
    public enum tagACTIONFLAG
    {
        /// <summary>No answer yet.</summary>
        PDSTATUS_NONE = 0,
        PDSTATUS_STARTSESSION = 1,
        PDSTATUS_ENDSESSION = 2,
        /// <summary>The number of items the phone is about to report.</summary>
        PDSTATUS_COUNT = 3,
        PDSTATUS_ADDED = 4,
        PDSTATUS_UPDATED = 5,
        PDSTATUS_REMOVED = 6,
    }

    /// <summary>
    /// The kind of phone record an *Ex action works on.
    /// </summary>
    public enum tagDATATYPE
    {
        /// <summary>A phonebook group (table PB_GROUP).</summary>
        PD_GROUP = 1,
    }

    /// <summary>
    /// The agent's last answer: what it reports and a number that goes with it (the item count of a
    /// session start, the record id of an action, the number of actions done at a session end).
    /// </summary>
    public struct tagACTIONRESPONSE
    {
        public tagACTIONFLAG actionFlag;
        public uint response;

        public tagACTIONRESPONSE(tagACTIONFLAG actionFlag, uint response)
        {
            this.actionFlag = actionFlag;
            this.response = response;
        }
    }
}
