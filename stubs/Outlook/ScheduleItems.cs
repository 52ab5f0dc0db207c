// Stand-in for Microsoft Outlook's interop (Microsoft.Office.Interop.Outlook), written for this project.
// Appointments (with occurrences), tasks and notes, kept as <appointment>, <task> and <note> elements in
// OutlookStore's XML file (EVVINOR_OUTLOOK_STORE or outlook-store.xml).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Office.Interop.Outlook
{
    public class AppointmentItem : OutlookItemBase
    {
        // Set on an occurrence: the recurring item it belongs to, and its original start.
        internal AppointmentItem Master;
        internal DateTime OriginalStart;

        internal AppointmentItem()
        {
        }

        internal override string Kind
        {
            get { return "appointment"; }
        }

        internal override DateTime Anchor
        {
            get { return Start == OutlookStore.EmptyDate ? DateTime.Today : Start; }
        }

        public string Subject { get { return Get(); } set { Set(value); } }
        public string Location { get { return Get(); } set { Set(value); } }

        /// <summary>On an all-day event Start snaps down and End up to midnight.</summary>
        public DateTime Start
        {
            get { return GetDate(); }
            set { SetDate(AllDayEvent ? value.Date : value); }
        }

        public DateTime End
        {
            get { return GetDate(); }
            set
            {
                if (AllDayEvent && value != OutlookStore.EmptyDate)
                {
                    value = value.TimeOfDay == TimeSpan.Zero ? value : value.Date.AddDays(1);
                    value = value > Start || Start == OutlookStore.EmptyDate ? value : Start.AddDays(1);
                }
                SetDate(value);
            }
        }

        public bool AllDayEvent
        {
            get { return GetBool(); }
            set
            {
                SetBool(value);
                if (value)
                {
                    Start = Start;
                    End = End;
                }
            }
        }

        public bool ReminderSet { get { return GetBool(); } set { SetBool(value); } }
        public int ReminderMinutesBeforeStart { get { return GetInt(15); } set { SetInt(value); } }
        public OlBusyStatus BusyStatus { get { return GetEnum(OlBusyStatus.olBusy); } set { SetEnum(value); } }
        public OlSensitivity Sensitivity { get { return GetEnum(OlSensitivity.olNormal); } set { SetEnum(value); } }
        public OlImportance Importance { get { return GetEnum(OlImportance.olImportanceNormal); } }

        public bool IsRecurring
        {
            get { return Pattern != null || Master != null; }
        }

        /// <summary>Makes the item recurring (weekly on its start day, no end) when it is not yet.</summary>
        public RecurrencePattern GetRecurrencePattern()
        {
            return Pattern ?? (Pattern = new RecurrencePattern(this));
        }

        public void ClearRecurrencePattern()
        {
            Pattern = null;
        }

        /// <summary>On an occurrence: keeps it as an exception of its recurring item and saves that item.</summary>
        public override void Save()
        {
            if (Master == null)
            {
                base.Save();
                return;
            }
            Dictionary<string, string> plain = Master.Occurrence(OriginalStart, null).Props;
            var diff = Props.Where(p => !plain.ContainsKey(p.Key) || plain[p.Key] != p.Value).ToDictionary(p => p.Key, p => p.Value);
            foreach (string key in plain.Keys.Where(k => !Props.ContainsKey(k)))
            {
                diff[key] = "";
            }
            Master.Pattern.SetException(OriginalStart, false, diff);
            Master.Save();
        }

        /// <summary>On an occurrence: marks it as a deleted exception and saves the recurring item.</summary>
        public override void Delete()
        {
            if (Master == null)
            {
                base.Delete();
                return;
            }
            Master.Pattern.SetException(OriginalStart, true, new Dictionary<string, string>());
            Master.Save();
        }

        // The occurrence that starts at originalStart, with the changes of its exception when there is one.
        internal AppointmentItem Occurrence(DateTime originalStart, Exception ex)
        {
            var o = new AppointmentItem { Master = this, OriginalStart = originalStart, Id = Id, Modified = Modified, Folder = Folder };
            foreach (KeyValuePair<string, string> p in Props)
            {
                o.Props[p.Key] = p.Value;
            }
            o.SetDate(originalStart, "Start");
            o.SetDate(originalStart + (End - Start), "End");
            if (ex != null)
            {
                foreach (KeyValuePair<string, string> p in ex.Props)
                {
                    o.Set(p.Value, p.Key);
                }
            }
            return o;
        }
    }

    public class TaskItem : OutlookItemBase
    {
        internal TaskItem()
        {
        }

        internal override string Kind
        {
            get { return "task"; }
        }

        internal override DateTime Anchor
        {
            get { return StartDate != OutlookStore.EmptyDate ? StartDate : DueDate != OutlookStore.EmptyDate ? DueDate : DateTime.Today; }
        }

        public string Subject { get { return Get(); } set { Set(value); } }
        public DateTime StartDate { get { return GetDate(); } set { SetDate(value); } }
        public DateTime DueDate { get { return GetDate(); } set { SetDate(value); } }
        public bool ReminderSet { get { return GetBool(); } set { SetBool(value); } }
        public DateTime ReminderTime { get { return GetDate(); } set { SetDate(value); } }
        public OlSensitivity Sensitivity { get { return GetEnum(OlSensitivity.olNormal); } set { SetEnum(value); } }
        public OlImportance Importance { get { return GetEnum(OlImportance.olImportanceNormal); } set { SetEnum(value); } }
        public OlTaskStatus Status { get { return GetEnum(OlTaskStatus.olTaskNotStarted); } }

        /// <summary>true sets Status to olTaskComplete; false turns a complete task back to not started.</summary>
        public bool Complete
        {
            get { return Status == OlTaskStatus.olTaskComplete; }
            set
            {
                if (value)
                {
                    SetEnum(OlTaskStatus.olTaskComplete, "Status");
                }
                else if (Complete)
                {
                    SetEnum(OlTaskStatus.olTaskNotStarted, "Status");
                }
            }
        }

        public bool IsRecurring
        {
            get { return Pattern != null; }
        }

        public RecurrencePattern GetRecurrencePattern()
        {
            return Pattern ?? (Pattern = new RecurrencePattern(this));
        }

        public void ClearRecurrencePattern()
        {
            Pattern = null;
        }
    }

    public class NoteItem : OutlookItemBase
    {
        internal NoteItem()
        {
        }

        internal override string Kind
        {
            get { return "note"; }
        }
    }
}
