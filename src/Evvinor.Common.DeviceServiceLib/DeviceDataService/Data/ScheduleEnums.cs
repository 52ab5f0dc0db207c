namespace Evvinor.Common.DeviceServiceLib.DeviceDataService.Data
{
    /// <summary>
    /// Event or task. Spellings of one meaning share one value.
    /// </summary>
    public enum CalendarEnumType
    {
        CALENDAR = 0,
        Standard = CALENDAR,
        APPOINTMENT = CALENDAR,
        SCHEDULEEVENT = CALENDAR,

        TASK = 1,
        Task = TASK,
        TODO = TASK,
        TASKEVENT = TASK,
        PCS_CALENDAR_TYPE_TASK = TASK,
    }

    public enum PriorityEnumType
    {
        PRIORITY_UNDEFINED = 0,
        PRIORITY_LOW = 1,
        Low = PRIORITY_LOW,
        PRIORITY_NORMAL = 2,
        Normal = PRIORITY_NORMAL,
        PRIORITY_HIGH = 3,
        High = PRIORITY_HIGH,
    }

    /// <summary>
    /// Place of an item in a recurrence. The phone keeps (int)value in its EXTYPE column (1 = cancelled, 2 = rescheduled);
    /// Outlook's deleted and changed occurrences mean the same.
    /// </summary>
    public enum RecurrenceExcptionType
    {
        NONE = 0,
        EXTYPE_CANCELED = 1,
        DELETED_CHILD = EXTYPE_CANCELED,
        Exception = EXTYPE_CANCELED,
        EXTYPE_RESCHEDULED = 2,
        VISIBLE_CHILD = EXTYPE_RESCHEDULED,
        PARENT = 3,
    }

    /// <summary>
    /// The phone's schedule categories (CalendarItem.Type holds the number). The text after the first '_' of a
    /// name, upper-cased, is the category name of the device profile's alarm entries.
    /// </summary>
    public enum ScheduleEnumType
    {
        SCHEDULE_SCHEDULE = 0,
        SCHEDULE_APPOINTMENT,
        SCHEDULE_MISCELLANEOUS,
        SCHEDULE_ANNIVERSARY,
        SCHEDULE_BUSINESS,
        SCHEDULE_BUSSINESSTRIP,
        SCHEDULE_BIRTHDAY,
        SCHEDULE_CRAMMER,
        SCHEDULE_CIRCLE,
        SCHEDULE_CLUB,
        SCHEDULE_DRIVE,
        SCHEDULE_DINNER,
        SCHEDULE_EDUCATION,
        SCHEDULE_EXAMINATION,
        SCHEDULE_FEAST,
        SCHEDULE_FAMBLE,
        SCHEDULE_HOLIDAY,
        SCHEDULE_HOBBY,
        SCHEDULE_HAIRSALON,
        SCHEDULE_IMPORTANT,
        SCHEDULE_KARAOKE,
        SCHEDULE_LESSON,
        SCHEDULE_MEETING,
        SCHEDULE_PERSONAL,
        SCHEDULE_PRIVATE,
        SCHEDULE_SPECIALOCCASION,
        SCHEDULE_SIDEJOB,
        SCHEDULE_SPORTS,
        SCHEDULE_SHOPPING,
        SCHEDULE_SICKDAY,
        SCHEDULE_TRAVEL,
        SCHEDULE_TRAINING,
        SCHEDULE_VIEWING,
        SCHEDULE_WEDDING,
        SCHEDULE_EVENT,
        SCHEDULE_MEMO,
    }

    /// <summary>
    /// How a phone model sets an alarm. Names equal the device profile's dataType strings (parsed with Enum.Parse).
    /// </summary>
    public enum EnumProfileAlarmTimeType
    {
        OnEventDay = 0,
        ALARM,
        REMINDER,
        NOTIFICATION,
        MEMO,
        SOS,
    }
}
