using System;

namespace Evvinor.Common.DeviceServiceLib.DeviceDataService.Data
{
    /// <summary>
    /// One row of the phone's contact-to-group table (name kept as the callers spell it).
    /// </summary>
    [Serializable]
    public class GroupMacthItem
    {
        public int RecordID;
        public int PB_ID;
        public int GROUP_ID;
    }
}
