using System;

namespace Evvinor.Common.DeviceServiceLib.DeviceDataService.Data
{
    /// <summary>
    /// A dated event of a contact (an extra anniversary or another event).
    /// </summary>
    [Serializable]
    public class EventDay : CommonTypeElement
    {
        public DateTime Date;
        public int DateType;
    }
}
