using System;
using System.Collections.Generic;

namespace Evvinor.Common.DeviceServiceLib.DeviceDataService.Data
{
    /// <summary>
    /// A list of schedule items (the schedule data store's item type).
    /// </summary>
    [Serializable]
    public class CalendarItems : List<CalendarItem>
    {
    }
}
