using System;
using Evvinor.Common.DeviceServiceLib.DeviceDataService;
using Evvinor.Common.DeviceServiceLib.DeviceDataService.Data;
using Evvinor.Common.DeviceServiceLib.Interface.DeviceManagement;

namespace MSC.Thunder.Services.DeviceDataServiceImpl
{
    /// <summary>
    /// The suite's calendar data service (here only its SQL writer).
    /// </summary>
    public static class Calendar
    {
        /// <summary>
        /// SQL text that writes an event (CALENDAR_EVENT) or a task (TASK), by CalendarType, into the phone's
        /// mirror database, with every column SQLBuilderBase.GetCalendarItem reads back. Only the columns of
        /// the model's createTable list ("Schedule.schema.TABLE.createTable") are written. A row made or
        /// changed here gets SYNC_MODIFIED_TYPE 1 (changed on the PC); the phone sets 0 when it takes it.
        /// </summary>
        public static class SQLGenerator
        {
            private const int ModifiedOnPC = 1;

            /// <summary>INSERT INTO [CALENDAR_EVENT|TASK] (...) VALUES (...); sSuid (when a number) is the row's SUID.</summary>
            public static string GenerateCalendarAddQuery(IDeviceConnection devCon, CalendarItem item, string sSuid)
            {
                string table = GetTableName(item);
                MirrorDBRow row = NewRow(devCon, table);
                uint suid;
                if (!string.IsNullOrEmpty(sSuid) && uint.TryParse(sSuid, out suid))
                {
                    row.Set("SUID", (int)suid);
                }

                SetColumns(row, item, devCon ?? QueryHelper._connection, true);
                return row.GetInsertQuery(table);
            }

            /// <summary>UPDATE [CALENDAR_EVENT|TASK] SET ... WHERE [SUID] = uri; "" when uri is not a SUID.</summary>
            public static string GenerateCalendarUpdatenQuery(IDeviceConnection devCon, CalendarItem item, string uri)
            {
                uint suid;
                if (!uint.TryParse(uri, out suid))
                {
                    return string.Empty;
                }

                string table = GetTableName(item);
                MirrorDBRow row = NewRow(devCon, table);
                SetColumns(row, item, devCon ?? QueryHelper._connection, false);
                return row.GetUpdateQuery(table, "SUID", suid);
            }

            private static string GetTableName(CalendarItem item)
            {
                return item.CalendarType == CalendarEnumType.TASK ? "TASK" : "CALENDAR_EVENT";
            }

            private static MirrorDBRow NewRow(IDeviceConnection devCon, string table)
            {
                return new MirrorDBRow(MirrorDBRow.GetCreateTable(devCon ?? QueryHelper._connection, "Schedule", table));
            }

            private static void SetColumns(MirrorDBRow row, CalendarItem item, IDeviceConnection devCon, bool isNew)
            {
                bool isTask = item.CalendarType == CalendarEnumType.TASK;

                row.Set("TYPE", item.Type);
                row.Set("SUBJECT", item.Subject);
                row.Set("DETAIL", item.Detail);
                row.Set("LOCATION", item.Location);
                row.SetDate("START_DATE", NoDateAsMin(item.StartTime));
                row.SetDate("END_DATE", NoDateAsMin(item.EndTime));
                string dateType = string.IsNullOrEmpty(item.DateType) ? null : item.DateType.ToUpper();
                row.Set("START_DATE_TYPE", dateType);
                row.Set("END_DATE_TYPE", dateType);

                // "OnTime" is kept as an alarm 0 minutes before, as the MemDB writer does
                bool onTime = item.AlarmType == "OnTime";
                row.Set("ALARM_TYPE", onTime ? "Minute" : item.AlarmType);
                row.Set("ALARM_VALUE", onTime ? 0 : item.AlarmMinutes);
                row.SetDate("ALARM_TIME", item.AlarmTargetDate);
                row.SetDate("ALARM_TARGET_DATE", item.AlarmTargetDate);
                row.Set("ALARM_BEFORETARGET_VALUE", item.AlarmBeforeTargetValue);
                row.SetDate("ALARM_BEFORETARGET_TIME", item.AlarmBeforeTargetTime);

                row.Set("RECURRENCE_TYPE", item.RecurrenceType);
                row.Set("RECURRENCE_EVERY", item.RecurrenceEvery);
                row.Set("RECURRENCE_FLAG", item.RecurrenceFlag);
                row.Set("RECURRENCE_EXPIRE_TYPE", item.RecurrenceExpireType);
                row.Set("RECURRENCE_EXPIRE_VALUE", item.RecurrenceExpireValue);
                // "2" is "no end": the readers then set the date themselves
                row.SetDate("RECURRENCE_EXPIRE_DATE", item.RecurrenceExpireType == "2" ? DateTime.MinValue : item.RecurrenceExpireDate);
                row.SetDate("RECURRENCE_EVERY_DATE", item.RecurrenceEveryDate);

                row.Set("PRIORITY", isTask ? GetTaskPriority(item.PriorityType) : GetSchedulePriority(item.PriorityType));
                row.Set("DONE_STATE", item.DoneState);
                row.Set("ISALLDAY", item.IsAllDay.ToString());
                row.Set("CATEGORIES", item.CategoryNames);
                row.Set("SENSITIVITY", item.Sensitivity);
                row.Set("STATUS", item.Status);
                row.SetDate("LAST_MODIFIED", item.LastModificationTime);
                row.Set("ICON_TYPE", item.IconType);

                // a recurrence exception shares its master's UID
                if (isNew)
                {
                    row.Set("UID", item.UID);
                }
                else
                {
                    row.SetIfAny("UID", item.UID);
                }

                bool isException = item.ExType == RecurrenceExcptionType.EXTYPE_CANCELED || item.ExType == RecurrenceExcptionType.EXTYPE_RESCHEDULED;
                row.Set("EXTYPE", isException ? (int)item.ExType : 0);
                row.SetDate("EXDATE", item.ExDate);

                string account = item.SyncAccountName == null ? string.Empty : item.SyncAccountName.Trim();
                string twoPhoneMode = MirrorDBRow.GetTwoPhoneMode(devCon);
                if (isNew)
                {
                    row.Set("SYNCACCOUNT", account);
                    row.Set("TWOPHONE_MODE", twoPhoneMode ?? string.Empty);
                }
                else
                {
                    row.SetIfAny("SYNCACCOUNT", account);
                    row.SetIfAny("TWOPHONE_MODE", twoPhoneMode);
                }

                row.Set("SYNC_MODIFIED_TYPE", ModifiedOnPC);
            }

            /// <summary>Outlook's "no date" (4501-01-01) is an empty column, as the readers expect for a task.</summary>
            private static DateTime NoDateAsMin(DateTime date)
            {
                return date.Year >= 4501 ? DateTime.MinValue : date;
            }

            /// <summary>TASK.PRIORITY as the readers parse it: "High", "Low", "Normal"; "" for none.</summary>
            private static string GetTaskPriority(PriorityEnumType priority)
            {
                switch (priority)
                {
                    case PriorityEnumType.PRIORITY_HIGH: return "High";
                    case PriorityEnumType.PRIORITY_LOW: return "Low";
                    case PriorityEnumType.PRIORITY_NORMAL: return "Normal";
                    default: return string.Empty;
                }
            }

            /// <summary>CALENDAR_EVENT.PRIORITY: "2" high, "1" normal, "0" low (as SQLBuilderBase.GetPrioritySchedule); "" for none.</summary>
            private static string GetSchedulePriority(PriorityEnumType priority)
            {
                switch (priority)
                {
                    case PriorityEnumType.PRIORITY_HIGH: return "2";
                    case PriorityEnumType.PRIORITY_NORMAL: return "1";
                    case PriorityEnumType.PRIORITY_LOW: return "0";
                    default: return string.Empty;
                }
            }
        }
    }
}
