using System;
using System.Collections.Generic;
using System.Globalization;
using Evvinor.Interface.Device;
using Evvinor.Plugin.SyncProviderLib;

namespace Evvinor.Common.DeviceServiceLib.DeviceDataService.Data
{
    /// <summary>
    /// One event or task (CalendarType) as every schedule provider hands it on. Written with BinaryFormatter.
    /// Recurrence: RecurrenceType "0" none .. "6"; RecurrenceExpireType "0" until a date, "1" a count, "2" no end.
    /// </summary>
    [Serializable]
    public class CalendarItem
    {
        public int RecordID;
        public int SUID;
        public CalendarEnumType CalendarType;

        /// <summary>Schedule category number (see ScheduleEnumType).</summary>
        public string Type;
        public string Subject = string.Empty;
        public string Detail;
        public string Location;
        public string DateType;
        public string IconType;
        public string SyncAccountName;

        public DateTime StartTime;
        public DateTime EndTime;
        public bool IsAllDay;
        public DateTime LastModificationTime;
        public DateTime SavedTime;

        /// <summary>"None", "Minute", "Hour", "Day", "Week", "OnTime", "Target", "Time", "BeforeTarget" or "0".</summary>
        public string AlarmType = string.Empty;
        public int AlarmMinutes;
        public DateTime AlarmTargetDate;
        public int AlarmBeforeTargetValue;
        public DateTime AlarmBeforeTargetTime;

        public string Status;
        public string Sensitivity;
        public string DoneState;
        public string CategoryNames;
        public PriorityEnumType PriorityType;

        public string RecurrenceType;
        public int RecurrenceEvery;
        public int RecurrenceFlag;
        public DateTime RecurrenceEveryDate;
        public DateTime RecurrenceStartDate;
        public string RecurrenceExpireType;
        public int RecurrenceExpireValue;
        public DateTime RecurrenceExpireDate;

        /// <summary>Shared by a recurring item and its exceptions; "" when none.</summary>
        public string UID = string.Empty;
        public RecurrenceExcptionType ExType;
        public DateTime ExDate;
        public List<CalendarItem> ExItems;

        /// <summary>
        /// The fields that two stores compare and merge, always the same keys in the same order.
        /// forCompare (first-sync duplicate checks) normalises the values so that one appointment kept by two
        /// different stores gives equal values: text without white space, times to the minute, all-day dates
        /// to the day, and the fields only Outlook keeps (RecurrenceEveryDate, RecurrenceStartDate) left empty.
        /// Empty ("") means no value.
        /// </summary>
        public Dictionary<string, string> GetDataDictionary(bool forCompare)
        {
            bool recurring = !string.IsNullOrEmpty(RecurrenceType) && RecurrenceType != "0";
            string dateFormat = forCompare ? (IsAllDay ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm") : "yyyy-MM-dd HH:mm:ss";

            Dictionary<string, string> dic = new Dictionary<string, string>();
            dic.Add("Subject", Text(Subject, forCompare));
            dic.Add("Detail", Text(Detail, forCompare));
            dic.Add("Location", Text(Location, forCompare));
            dic.Add("StartTime", Date(StartTime, dateFormat));
            dic.Add("EndTime", Date(EndTime, dateFormat));
            dic.Add("AlarmValue", GetAlarmValue());
            dic.Add("Category", Type ?? string.Empty);
            dic.Add("IsAllDay", IsAllDay.ToString());
            dic.Add("Status", Status ?? string.Empty);
            dic.Add("Sensitivity", Sensitivity ?? string.Empty);
            dic.Add("RecurrenceType", recurring ? RecurrenceType : string.Empty);
            dic.Add("RecurrenceEvery", recurring ? RecurrenceEvery.ToString() : string.Empty);
            dic.Add("RecurrenceFlag", recurring ? RecurrenceFlag.ToString() : string.Empty);
            dic.Add("RecurrenceEveryDate", recurring && !forCompare ? Date(RecurrenceEveryDate, dateFormat) : string.Empty);
            dic.Add("RecurrenceStartDate", recurring && !forCompare ? Date(RecurrenceStartDate, dateFormat) : string.Empty);
            dic.Add("RecurrenceExpireType", recurring ? (RecurrenceExpireType ?? "0") : string.Empty);
            dic.Add("RecurrenceExpireDate", recurring ? GetRecurrenceEnd() : string.Empty);
            dic.Add("ExItemDate", GetExItemDates());
            return dic;
        }

        /// <summary>
        /// The fields whose values differ (ignoring blanks), with the value of newData; empty when the items are the same.
        /// </summary>
        public static Dictionary<string, string> GetDataDiff(Dictionary<string, string> oldData, Dictionary<string, string> newData)
        {
            Dictionary<string, string> diff = new Dictionary<string, string>();
            foreach (KeyValuePair<string, string> pair in newData)
            {
                string oldValue;
                oldData.TryGetValue(pair.Key, out oldValue);
                string newValue = pair.Value ?? string.Empty;
                if (newValue.Replace(" ", "") != (oldValue ?? string.Empty).Replace(" ", ""))
                {
                    diff.Add(pair.Key, newValue);
                }
            }
            foreach (KeyValuePair<string, string> pair in oldData)
            {
                if (!newData.ContainsKey(pair.Key) && !string.IsNullOrEmpty(pair.Value))
                {
                    diff.Add(pair.Key, string.Empty);
                }
            }
            return diff;
        }

        /// <summary>
        /// The text without line breaks, tabs and white space (for comparing).
        /// </summary>
        public static string SimpleString(string text)
        {
            return SyncHelper.SimpleString(text);
        }

        /// <summary>
        /// A copy whose subject, location and detail are cut to the phone profile's limits
        /// (keys: PROFILECATEGORY_SCHEDULE *_MAXLIMIT; a UTF-16 charset halves the byte limit; 0 = no limit).
        /// </summary>
        public CalendarItem GetAdjustedItem(Dictionary<int, DataFieldInfo> dicMaxLengthInfo)
        {
            CalendarItem item = (CalendarItem)MemberwiseClone();
            if (dicMaxLengthInfo == null)
            {
                return item;
            }

            if (CalendarType == CalendarEnumType.TASK)
            {
                item.Subject = Cut(Subject, dicMaxLengthInfo, (int)PROFILECATEGORY_SCHEDULE.SCHEDULE_TASK_SUBJECT_MAXLIMIT);
                item.Detail = Cut(Detail, dicMaxLengthInfo, (int)PROFILECATEGORY_SCHEDULE.SCHEDULE_TASK_NOTE_MAXLIMIT);
            }
            else
            {
                item.Subject = Cut(Subject, dicMaxLengthInfo, (int)PROFILECATEGORY_SCHEDULE.SCHEDULE_EVENT_SUBJECT_MAXLIMIT);
                item.Location = Cut(Location, dicMaxLengthInfo, (int)PROFILECATEGORY_SCHEDULE.SCHEDULE_EVENT_LOCATION_MAXLIMIT);
                item.Detail = Cut(Detail, dicMaxLengthInfo, (int)PROFILECATEGORY_SCHEDULE.SCHEDULE_EVENT_NOTE_MAXLIMIT);
            }
            return item;
        }

        private static string Cut(string text, Dictionary<int, DataFieldInfo> dicMaxLengthInfo, int category)
        {
            DataFieldInfo info;
            if (text == null || !dicMaxLengthInfo.TryGetValue(category, out info) || info == null || info.maxLength <= 0)
            {
                return text;
            }

            int maxLength = ImportPrePIMSData.Charset2CodePage(info.charset) == 1200 ? info.maxLength / 2 : info.maxLength;
            return text.Length > maxLength ? text.Substring(0, maxLength) : text;
        }

        private static string Text(string text, bool forCompare)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }
            return forCompare ? SimpleString(text) : text;
        }

        private static string Date(DateTime date, string format)
        {
            return date == DateTime.MinValue ? string.Empty : date.ToString(format, CultureInfo.InvariantCulture);
        }

        private string GetAlarmValue()
        {
            if (string.IsNullOrEmpty(AlarmType) || AlarmType == "0" || AlarmType == "None")
            {
                return string.Empty;
            }

            switch (AlarmType)
            {
                case "Target":
                case "Time":
                    return AlarmType + ":" + Date(AlarmTargetDate, "yyyy-MM-dd HH:mm");
                case "BeforeTarget":
                    return AlarmType + ":" + AlarmBeforeTargetValue + ":" + Date(AlarmBeforeTargetTime, "HH:mm");
                case "OnTime":
                    return "Minute:0";
                default:
                    return AlarmType + ":" + AlarmMinutes;
            }
        }

        private string GetRecurrenceEnd()
        {
            switch (RecurrenceExpireType)
            {
                case "1":
                    return RecurrenceExpireValue.ToString();
                case "2":
                    return string.Empty;
                default:
                    return Date(RecurrenceExpireDate, "yyyy-MM-dd");
            }
        }

        private string GetExItemDates()
        {
            if (ExItems == null || ExItems.Count == 0)
            {
                return string.Empty;
            }

            List<string> dates = new List<string>();
            foreach (CalendarItem ex in ExItems)
            {
                if (ex != null)
                {
                    dates.Add(ex.ExDate.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + "/" + (int)ex.ExType);
                }
            }
            dates.Sort(StringComparer.Ordinal);
            return string.Join(",", dates.ToArray());
        }
    }
}
