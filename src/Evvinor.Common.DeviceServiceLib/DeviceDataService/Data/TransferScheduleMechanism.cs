/*
 * Carries one calendar change. The constructor puts the item into the base ItemData and copies the
 * subject, start, end and alternative end time. Those copies do not follow later edits to the item
 * itself.
 */
using System;

namespace Evvinor.Common.DeviceServiceLib.DeviceDataService.Data
{
    /// <summary>
    /// An event or task change with its duplicate-matching keys. Schedule and OldSchedule are typed views of ItemData and OldItemData.
    /// </summary>
    [Serializable]
    public class TransferScheduleMechanism : TransferMechanism
    {
        public TransferScheduleMechanism(CalendarItem schedule, string subject, DateTime startTime, DateTime endTime, DateTime alterEndTime)
        {
            ItemData = schedule;
            Subject = subject;
            StartTime = startTime;
            EndTime = endTime;
            AlterEndTime = alterEndTime;
        }

        public CalendarItem Schedule
        {
            // Gives null rather than throwing when ItemData was set, through the base class, to an
            // object that is not a CalendarItem.
            get { return ItemData as CalendarItem; }
            set { ItemData = value; }
        }

        public CalendarItem OldSchedule
        {
            get { return OldItemData as CalendarItem; }
            set { OldItemData = value; }
        }

        public string Subject { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public DateTime AlterEndTime { get; set; }
    }
}
