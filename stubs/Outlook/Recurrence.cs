// Stand-in for Microsoft Outlook's interop (Microsoft.Office.Interop.Outlook), written for this project.
// Recurrence patterns and their exceptions, kept as <recurrence> (attributes named like the properties)
// with <exception> children inside an item of OutlookStore's XML file (EVVINOR_OUTLOOK_STORE or outlook-store.xml).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Office.Interop.Outlook
{
    public class RecurrencePattern
    {
        private static readonly DateTime Last = new DateTime(4500, 12, 31);
        internal readonly OutlookItemBase Owner;
        internal readonly List<Exception> ExceptionList = new List<Exception>();
        private OlRecurrenceType _type;
        private int _interval;
        private int _dayOfMonth;
        private int _monthOfYear;
        private int _occurrences;
        private DateTime _start;
        private DateTime _end = OutlookStore.EmptyDate;
        private bool _noEnd = true;

        /// <summary>Outlook's defaults for a new pattern: weekly on the start's day, no end date.</summary>
        internal RecurrencePattern(OutlookItemBase owner)
        {
            Owner = owner;
            _start = owner.Anchor.Date;
            var appt = owner as AppointmentItem;
            if (appt != null && appt.End > appt.Start)
            {
                Duration = (int)(appt.End - appt.Start).TotalMinutes;
            }
            RecurrenceType = OlRecurrenceType.olRecursWeekly;
        }

        /// <summary>Setting it resets the other fields to the defaults for the start date (Interval 12 for yearly kinds).</summary>
        public OlRecurrenceType RecurrenceType
        {
            get { return _type; }
            set
            {
                _type = value;
                _interval = Yearly ? 12 : 1;
                bool byDay = value == OlRecurrenceType.olRecursWeekly || value == OlRecurrenceType.olRecursMonthNth || value == OlRecurrenceType.olRecursYearNth;
                DayOfWeekMask = byDay ? Mask(_start) : 0;
                _dayOfMonth = _start.Day;
                _monthOfYear = _start.Month;
                Instance = (_start.Day - 1) / 7 + 1;
            }
        }

        /// <summary>In days, weeks or months (a yearly pattern counts 12 a year). Less than 1 throws.</summary>
        public int Interval
        {
            get { return _interval; }
            set
            {
                if (value < 1)
                {
                    throw new ArgumentOutOfRangeException("Interval", "The interval must be at least 1.");
                }
                _interval = value;
            }
        }

        public OlDaysOfWeek DayOfWeekMask { get; set; }

        public int Instance { get; set; }

        public int DayOfMonth
        {
            get { return _dayOfMonth; }
            set
            {
                if (value < 1 || value > (Yearly ? DateTime.DaysInMonth(2000, _monthOfYear) : 31))
                {
                    throw new ArgumentOutOfRangeException("DayOfMonth", "No such day of the month: " + value);
                }
                _dayOfMonth = value;
            }
        }

        public int MonthOfYear
        {
            get { return _monthOfYear; }
            set
            {
                if (value < 1 || value > 12)
                {
                    throw new ArgumentOutOfRangeException("MonthOfYear", "No such month: " + value);
                }
                _monthOfYear = value;
            }
        }

        public DateTime PatternStartDate
        {
            get { return _start; }
            set { _start = value.Date; }
        }

        /// <summary>4501-01-01 when there is no end.</summary>
        public DateTime PatternEndDate
        {
            get { return _end; }
            set
            {
                _end = value.Date;
                _noEnd = false;
                _occurrences = 0;
            }
        }

        public bool NoEndDate
        {
            get { return _noEnd; }
            set
            {
                _noEnd = value;
                if (value)
                {
                    _end = OutlookStore.EmptyDate;
                    _occurrences = 0;
                }
            }
        }

        /// <summary>Setting it ends the pattern on the date of that occurrence (PatternEndDate).</summary>
        public int Occurrences
        {
            get { return _occurrences; }
            set
            {
                if (value < 1)
                {
                    throw new ArgumentOutOfRangeException("Occurrences", "There must be at least one occurrence.");
                }
                _end = Dates(Last).Skip(value - 1).DefaultIfEmpty(Last).First();
                _noEnd = false;
                _occurrences = value;
            }
        }

        /// <summary>Minutes.</summary>
        public int Duration { get; set; }

        public Exceptions Exceptions
        {
            get { return new Exceptions(ExceptionList); }
        }

        /// <summary>The occurrence that starts at that time (or on that day); throws when there is none.</summary>
        public AppointmentItem GetOccurrence(DateTime StartDate)
        {
            var master = Owner as AppointmentItem;
            if (master == null)
            {
                throw new InvalidOperationException("Only appointments have occurrences.");
            }
            TimeSpan time = master.Start.TimeOfDay;
            DateTime original = StartDate.Date + time;
            Exception ex = ExceptionList.FirstOrDefault(e => e.OriginalDate == original);
            bool onTime = StartDate.TimeOfDay == time || StartDate.TimeOfDay == TimeSpan.Zero;
            if (!onTime || (ex != null && ex.Deleted) || !Dates(_noEnd ? Last : _end).TakeWhile(d => d <= StartDate.Date).Contains(StartDate.Date))
            {
                throw new ArgumentException("Could not find the requested occurrence: " + StartDate.ToString("s"));
            }
            return master.Occurrence(original, ex);
        }

        private bool Yearly
        {
            get { return _type == OlRecurrenceType.olRecursYearly || _type == OlRecurrenceType.olRecursYearNth; }
        }

        private static OlDaysOfWeek Mask(DateTime d)
        {
            return (OlDaysOfWeek)(1 << (int)d.DayOfWeek);
        }

        // The occurrence dates from PatternStartDate up to limit, in order.
        internal IEnumerable<DateTime> Dates(DateTime limit)
        {
            int step = Math.Max(1, _interval);
            if (_type == OlRecurrenceType.olRecursDaily || _type == OlRecurrenceType.olRecursWeekly)
            {
                bool daily = _type == OlRecurrenceType.olRecursDaily;
                OlDaysOfWeek mask = DayOfWeekMask != 0 ? DayOfWeekMask : daily ? (OlDaysOfWeek)127 : Mask(_start);
                DateTime first = daily ? _start : _start.AddDays(-(int)_start.DayOfWeek);
                int span = daily && DayOfWeekMask == 0 ? step : daily ? 1 : 7 * step;
                for (DateTime from = first; from <= limit; from = from.AddDays(span))
                {
                    for (int i = 0; i < (daily ? 1 : 7); i++)
                    {
                        DateTime d = from.AddDays(i);
                        if (d >= _start && d <= limit && (mask & Mask(d)) != 0)
                        {
                            yield return d;
                        }
                    }
                }
                yield break;
            }
            int months = Yearly && step % 12 != 0 ? step * 12 : step;
            bool nth = _type == OlRecurrenceType.olRecursMonthNth || _type == OlRecurrenceType.olRecursYearNth;
            for (DateTime m = new DateTime(_start.Year, Yearly ? _monthOfYear : _start.Month, 1); m <= limit; m = m.AddMonths(months))
            {
                DateTime d = nth ? NthDay(m) : m.AddDays(Math.Min(_dayOfMonth, DateTime.DaysInMonth(m.Year, m.Month)) - 1);
                if (d >= _start && d <= limit)
                {
                    yield return d;
                }
            }
        }

        // The Instance-th day of the month that is in DayOfWeekMask (Instance 5 = the last).
        private DateTime NthDay(DateTime month)
        {
            OlDaysOfWeek mask = DayOfWeekMask != 0 ? DayOfWeekMask : Mask(_start);
            List<DateTime> days = Enumerable.Range(0, DateTime.DaysInMonth(month.Year, month.Month)).Select(i => month.AddDays(i)).Where(d => (mask & Mask(d)) != 0).ToList();
            return Instance >= 1 && Instance <= 4 && Instance <= days.Count ? days[Instance - 1] : days[days.Count - 1];
        }

        internal void SetException(DateTime originalDate, bool deleted, Dictionary<string, string> props)
        {
            ExceptionList.RemoveAll(e => e.OriginalDate == originalDate);
            ExceptionList.Add(new Exception(this, originalDate, deleted, props));
            ExceptionList.Sort((a, b) => a.OriginalDate.CompareTo(b.OriginalDate));
        }

        internal XElement ToXml()
        {
            var e = new XElement("recurrence",
                new XAttribute("RecurrenceType", _type),
                new XAttribute("Interval", _interval),
                new XAttribute("DayOfWeekMask", DayOfWeekMask),
                new XAttribute("DayOfMonth", _dayOfMonth),
                new XAttribute("MonthOfYear", _monthOfYear),
                new XAttribute("Instance", Instance),
                new XAttribute("PatternStartDate", _start.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)),
                new XAttribute("PatternEndDate", _end.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)),
                new XAttribute("NoEndDate", _noEnd ? "true" : "false"),
                new XAttribute("Duration", Duration));
            if (_occurrences > 0)
            {
                e.SetAttributeValue("Occurrences", _occurrences);
            }
            foreach (Exception x in ExceptionList)
            {
                var xe = new XElement("exception", new XAttribute("OriginalDate", OutlookStore.Format(x.OriginalDate)), new XAttribute("Deleted", x.Deleted ? "true" : "false"));
                OutlookItemBase.WriteProps(xe, x.Props);
                e.Add(xe);
            }
            return e;
        }

        // Attributes left out take Outlook's defaults; Occurrences without PatternEndDate sets the end.
        internal static RecurrencePattern FromXml(OutlookItemBase owner, XElement e)
        {
            Func<string, string> a = name => (string)e.Attribute(name);
            Func<string, int> n = name => int.Parse(a(name), CultureInfo.InvariantCulture);
            var p = new RecurrencePattern(owner);
            if (a("PatternStartDate") != null)
            {
                p._start = OutlookStore.ParseDate(a("PatternStartDate")).Date;
            }
            p.RecurrenceType = (OlRecurrenceType)Enum.Parse(typeof(OlRecurrenceType), a("RecurrenceType") ?? "olRecursWeekly", true);
            if (a("Interval") != null) p._interval = n("Interval");
            if (a("DayOfWeekMask") != null) p.DayOfWeekMask = (OlDaysOfWeek)Enum.Parse(typeof(OlDaysOfWeek), a("DayOfWeekMask"), true);
            if (a("DayOfMonth") != null) p._dayOfMonth = n("DayOfMonth");
            if (a("MonthOfYear") != null) p._monthOfYear = n("MonthOfYear");
            if (a("Instance") != null) p.Instance = n("Instance");
            if (a("Duration") != null) p.Duration = n("Duration");
            if (a("PatternEndDate") != null) p.PatternEndDate = OutlookStore.ParseDate(a("PatternEndDate"));
            if (a("NoEndDate") != null) p.NoEndDate = bool.Parse(a("NoEndDate"));
            if (a("Occurrences") != null && a("PatternEndDate") == null) p.Occurrences = n("Occurrences");
            else if (a("Occurrences") != null) p._occurrences = n("Occurrences");
            foreach (XElement x in e.Elements("exception"))
            {
                var props = new Dictionary<string, string>();
                OutlookItemBase.ReadProps(x, props, true);
                bool deleted = string.Equals((string)x.Attribute("Deleted"), "true", StringComparison.OrdinalIgnoreCase);
                p.SetException(OutlookStore.ParseDate((string)x.Attribute("OriginalDate")), deleted, props);
            }
            return p;
        }
    }

    /// <summary>
    /// Only Count and enumeration are offered here. Outlook's Exceptions collection also has an
    /// Item method taking a 1-based index, which this stub lacks, so code built against it reaches
    /// an exception only by enumerating.
    /// </summary>
    public class Exceptions : IEnumerable
    {
        private readonly List<Exception> _list;

        internal Exceptions(List<Exception> list)
        {
            _list = list;
        }

        public int Count
        {
            get { return _list.Count; }
        }

        public IEnumerator GetEnumerator()
        {
            return _list.ToList().GetEnumerator();
        }
    }

    /// <summary>A changed or deleted occurrence of a recurring appointment.</summary>
    public class Exception
    {
        private readonly RecurrencePattern _pattern;
        internal readonly Dictionary<string, string> Props;

        internal Exception(RecurrencePattern pattern, DateTime originalDate, bool deleted, Dictionary<string, string> props)
        {
            _pattern = pattern;
            OriginalDate = originalDate;
            Deleted = deleted;
            Props = props;
        }

        public bool Deleted { get; private set; }

        /// <summary>The original start of the occurrence.</summary>
        public DateTime OriginalDate { get; private set; }

        /// <summary>The changed occurrence (null when it was deleted); Save() on it keeps further changes.</summary>
        public AppointmentItem AppointmentItem
        {
            get
            {
                var master = _pattern.Owner as AppointmentItem;
                return Deleted || master == null ? null : master.Occurrence(OriginalDate, this);
            }
        }
    }
}
