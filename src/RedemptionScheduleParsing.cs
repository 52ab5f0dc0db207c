/*
 * Copies every field value of one ADODB record into a name-keyed dictionary when it is
 * constructed, so the row can still be read after the recordset moves on. Each property then reads
 * one column from that copy through RedemptionParsing's Text or Date helpers.
 */
using System;
using System.Collections.Generic;

namespace Evvinor.Plugin.SyncProviderLib
{
    /// <summary>One appointment or task row of RedemptionControl.GetChangedRecordset, read when it is made.</summary>
    public class RedemptionScheduleParsing
    {
        /// <summary>
        /// Keys are compared without case, so a column named "entryid" still answers the "EntryID"
        /// lookup; a repeated column name keeps its last value.
        /// </summary>
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public RedemptionScheduleParsing(ADODB.Fields fields)
        {
            foreach (ADODB.Field field in fields)
            {
                _values[field.Name] = field.Value;
            }
        }

        public string GetEntryID
        {
            get { return RedemptionParsing.Text(_values, "EntryID"); }
        }

        public string GetSubject
        {
            get { return RedemptionParsing.Text(_values, "Subject"); }
        }

        public DateTime GetStarttime
        {
            get { return RedemptionParsing.Date(_values, "Start"); }
        }

        public DateTime GetEndtime
        {
            get { return RedemptionParsing.Date(_values, "End"); }
        }

        public DateTime GetLastModified
        {
            get { return RedemptionParsing.Date(_values, "LastModificationTime"); }
        }

        /// <summary>"True" for a recurring item, "False" otherwise (what GeneralProvider.GetAlterEndTime tests).</summary>
        public string GetRecurrenceType
        {
            // A missing text value falls back to false.ToString(), which is "False".
            get { return RedemptionParsing.Text(_values, "IsRecurring") ?? false.ToString(); }
        }

        /// <summary>The recurrence's end date (4501-01-01 when it has none), DateTime.MinValue when not recurring.</summary>
        public DateTime GetrecurrenceExpireDate
        {
            get { return RedemptionParsing.Date(_values, "PatternEndDate"); }
        }

        public bool GetIsAllDay
        {
            // An ordinal, case-sensitive match against "True"; any other text, null included,
            // gives false.
            get { return RedemptionParsing.Text(_values, "AllDayEvent") == true.ToString(); }
        }
    }
}
