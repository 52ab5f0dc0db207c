using Evvinor.Common.DeviceServiceLib.Interface.DeviceManagement;

namespace Evvinor.Common.DeviceServiceLib.DeviceDataService
{
    /// <summary>
    /// What the schedule provider tells the suite's SQL writers about the phone it syncs with
    /// (set when a PhoneScheduleProvider is made).
    /// </summary>
    public static class QueryHelper
    {
        /// <summary>The connection to the phone; Calendar.SQLGenerator falls back to it when it is given none.</summary>
        public static IDeviceConnection _connection;

        /// <summary>The model's data agent ("DCAProgID" model property).</summary>
        public static string dcaTypeString;

        /// <summary>
        /// The phone keeps the exceptions of a recurring event as rows of their own (UID, EXTYPE, EXDATE)
        /// (device profile "Calendar/SupportRecurrenceException").
        /// </summary>
        public static bool IsSupportExceptionRecurrence;
    }
}
