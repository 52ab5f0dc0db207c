// Stand-in for the phone, written for this project: the phone model's database schema. There is no real
// phone here; the phone's records are the rows of its mirror tables (or the records of its MemDB tables).
using System;
using System.Collections.Generic;
using System.Text;

namespace Evvinor.Common.DeviceServiceLib.DeviceManagement
{
    /// <summary>
    /// The stand-in phone model's tables and their column lists, in the form of the model DB property
    /// "*.schema.TABLE.createTable": "NAME TYPE, NAME TYPE, ..." with the types INTEGER, VARCHAR, MEMO and
    /// DATETIME. Every table also has ID (autoincrement, first column) and SUID (the phone's own record id,
    /// second column), which the lists leave out as the suite's parsers expect.
    /// </summary>
    public static class PhoneSchema
    {
        public const string PHONEBOOK = "PHONEBOOK";
        public const string PB_GROUP = "PB_GROUP";
        public const string GROUP_MEMBERS = "GROUP_MEMBERS";
        public const string CALENDAR_EVENT = "CALENDAR_EVENT";
        public const string TASK = "TASK";
        public const string MEMOS = "MEMOS";

        /// <summary>How many telephone numbers, e-mail addresses, ... one contact row can hold.</summary>
        public const int TelSlots = 5;
        public const int EmailSlots = 3;
        public const int UrlSlots = 2;
        public const int AddressSlots = 2;

        /// <summary>The table names in the order Init creates them.</summary>
        public static readonly string[] Tables = { PHONEBOOK, PB_GROUP, GROUP_MEMBERS, CALENDAR_EVENT, TASK, MEMOS };

        public static readonly string PhonebookColumns = BuildPhonebookColumns();

        public static readonly string GroupColumns =
            "NAME VARCHAR, DISPLAY_NAME VARCHAR, ATTRIBUTE VARCHAR, SYNCACCOUNT VARCHAR, TWOPHONE_MODE VARCHAR, SYNC_MODIFIED_TYPE INTEGER";

        public static readonly string GroupMemberColumns = "PB_ID INTEGER, GROUP_ID INTEGER";

        /// <summary>
        /// Calendar events and tasks share one list. It holds every column the MemDB calendar writer
        /// (SQLBuilderBase.makeFieldValueForMemDB, which needs each written field here) and the readers use;
        /// ISALLDAY is text ("True"/"False"). ALARM_TIME is left out on purpose: the readers map it and
        /// ALARM_TARGET_DATE both to CalendarItem.AlarmTargetDate, so with both columns the later, empty one
        /// would wipe the value.
        /// </summary>
        public static readonly string ScheduleColumns =
            "TYPE VARCHAR, SUBJECT VARCHAR, DETAIL MEMO, LOCATION VARCHAR, " +
            "START_DATE DATETIME, END_DATE DATETIME, START_DATE_TYPE VARCHAR, END_DATE_TYPE VARCHAR, " +
            "ALARM_TYPE VARCHAR, ALARM_VALUE INTEGER, ALARM_TARGET_DATE DATETIME, " +
            "ALARM_BEFORETARGET_VALUE INTEGER, ALARM_BEFORETARGET_TIME DATETIME, " +
            "RECURRENCE_TYPE VARCHAR, RECURRENCE_EVERY INTEGER, RECURRENCE_FLAG INTEGER, RECURRENCE_EXPIRE_TYPE VARCHAR, " +
            "RECURRENCE_EXPIRE_VALUE INTEGER, RECURRENCE_EXPIRE_DATE DATETIME, RECURRENCE_EVERY_DATE DATETIME, " +
            "PRIORITY VARCHAR, DONE_STATE VARCHAR, ISALLDAY VARCHAR, CATEGORIES VARCHAR, SENSITIVITY VARCHAR, STATUS VARCHAR, " +
            "ICON_TYPE VARCHAR, UID VARCHAR, EXTYPE INTEGER, EXDATE DATETIME, LAST_MODIFIED DATETIME, " +
            "ACCOUNT VARCHAR, SYNCACCOUNT VARCHAR, TWOPHONE_MODE VARCHAR, SYNC_MODIFIED_TYPE INTEGER";

        public static readonly string MemoColumns =
            "DETAIL MEMO, CREATE_DATE DATETIME, ATTRIBUTE VARCHAR, MEMOTYPE INTEGER, SYNCACCOUNT VARCHAR, TWOPHONE_MODE VARCHAR, SYNC_MODIFIED_TYPE INTEGER";

        /// <summary>The model DB property key of a table's column list, e.g. "PhoneBook.schema.PHONEBOOK.createTable".</summary>
        public static string CreateTableKey(string table)
        {
            switch (table)
            {
                case PHONEBOOK:
                case PB_GROUP:
                case GROUP_MEMBERS:
                    return "PhoneBook.schema." + table + ".createTable";
                case CALENDAR_EVENT:
                case TASK:
                    return "Schedule.schema." + table + ".createTable";
                case MEMOS:
                    return "Memo.schema." + table + ".createTable";
                default:
                    return null;
            }
        }

        /// <summary>A table's column list (without ID and SUID); null for an unknown table.</summary>
        public static string ColumnsOf(string table)
        {
            if (table == null)
            {
                return null;
            }

            switch (table.ToUpperInvariant())
            {
                case PHONEBOOK: return PhonebookColumns;
                case PB_GROUP: return GroupColumns;
                case GROUP_MEMBERS: return GroupMemberColumns;
                case CALENDAR_EVENT: return ScheduleColumns;
                case TASK: return ScheduleColumns;
                case MEMOS: return MemoColumns;
                default: return null;
            }
        }

        /// <summary>The table's name as Init spells it (upper case), or null for an unknown table.</summary>
        public static string Normalize(string table)
        {
            if (table == null)
            {
                return null;
            }

            string upper = table.Trim().ToUpperInvariant();
            return Array.IndexOf(Tables, upper) >= 0 ? upper : null;
        }

        private static string BuildPhonebookColumns()
        {
            List<string> c = new List<string>();
            c.Add("FIRST_NAME VARCHAR");
            c.Add("LAST_NAME VARCHAR");
            c.Add("MIDDLE_NAME VARCHAR");
            c.Add("TITLE VARCHAR");
            c.Add("SUFFIX VARCHAR");
            c.Add("NICKNAME VARCHAR");
            c.Add("DISPLAY_NAME VARCHAR");

            c.Add("TEL_COUNT INTEGER");
            for (int i = 0; i < TelSlots; i++)
            {
                c.Add("TEL_TYPE_" + i + " VARCHAR");
                c.Add("TEL_NUM_" + i + " VARCHAR");
            }

            c.Add("EMAIL_COUNT INTEGER");
            for (int i = 0; i < EmailSlots; i++)
            {
                c.Add("EMAIL_TYPE_" + i + " VARCHAR");
                c.Add("EMAIL_ADDR_" + i + " VARCHAR");
            }

            c.Add("URL_COUNT INTEGER");
            for (int i = 0; i < UrlSlots; i++)
            {
                c.Add("URL_TYPE_" + i + " VARCHAR");
                c.Add("URL_ADDR_" + i + " VARCHAR");
            }

            c.Add("ADDR_COUNT INTEGER");
            for (int i = 0; i < AddressSlots; i++)
            {
                c.Add("ADDR_TYPE_" + i + " VARCHAR");
                c.Add("ADDR_DOMESTIC_" + i + " VARCHAR");
                c.Add("ADDR_POBOX_" + i + " VARCHAR");
                c.Add("ADDR_STREET_" + i + " VARCHAR");
                c.Add("ADDR_LOCALITY_" + i + " VARCHAR");
                c.Add("ADDR_REGION_" + i + " VARCHAR");
                c.Add("ADDR_POSTALCODE_" + i + " VARCHAR");
                c.Add("ADDR_COUNTRY_" + i + " VARCHAR");
            }

            c.Add("COMPANY_COUNT INTEGER");
            c.Add("COMPANY_TYPE_0 VARCHAR");
            c.Add("COMPANY_NAME_0 VARCHAR");
            c.Add("COMPANY_POS_0 VARCHAR");
            c.Add("DEPARTMENT_0 VARCHAR");
            c.Add("JOBTITLE VARCHAR");

            c.Add("NOTES_0 MEMO");
            c.Add("BIRTHDAY_TYPE VARCHAR");
            c.Add("BIRTHDAY DATETIME");
            c.Add("ANNIVERSARY_TYPE VARCHAR");
            c.Add("ANNIVERSARY_COUNT INTEGER");
            c.Add("ANNIVERSARY_DATE_0 DATETIME");
            c.Add("PHOTO_TYPE VARCHAR");
            c.Add("THUMBNAIL_PATH VARCHAR");

            c.Add("SYNCACCOUNT VARCHAR");
            c.Add("TWOPHONE_MODE VARCHAR");
            c.Add("SYNC_MODIFIED_TYPE INTEGER");

            StringBuilder sb = new StringBuilder();
            foreach (string column in c)
            {
                if (sb.Length > 0)
                {
                    sb.Append(", ");
                }

                sb.Append(column);
            }

            return sb.ToString();
        }
    }
}
