/*
 * Copies the fields of one recordset row into a case-insensitive dictionary when constructed, so
 * later moves of the recordset do not change it. It then serves typed values from that copy. Text
 * and Date turn a missing, null or DBNull column into null or DateTime.MinValue. FirstSet walks
 * RedemptionControl's phone or e-mail column arrays and returns the first present value, and
 * SplitCategories is shared with GetAllCategoryName.
 */
using System;
using System.Collections.Generic;

namespace Evvinor.Plugin.SyncProviderLib
{
    /// <summary>
    /// One contact row of RedemptionControl.GetChangedRecordset, read when it is made: the key phone number
    /// and e-mail address are picked in the order OutlookContactProvider picks them.
    /// </summary>
    public class RedemptionParsing
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public RedemptionParsing(ADODB.Fields fields)
        {
            foreach (ADODB.Field field in fields)
            {
                // A repeated field name, in any case, overwrites the earlier value instead of
                // throwing.
                _values[field.Name] = field.Value;
            }
        }

        public string GetEntryID
        {
            get { return Text(_values, "EntryID"); }
        }

        public string GetLastName
        {
            get { return Text(_values, "LastName"); }
        }

        public string GetFirstName
        {
            get { return Text(_values, "FirstName"); }
        }

        /// <summary>The first phone number that is set, or "".</summary>
        public string GetKeyPhoneNumber
        {
            get { return FirstSet(RedemptionControl.ContactPhoneColumns); }
        }

        /// <summary>The first e-mail address that is set, or "".</summary>
        public string GetKeyEmailAddress
        {
            get { return FirstSet(RedemptionControl.ContactEmailColumns); }
        }

        public DateTime GetLastModified
        {
            get { return Date(_values, "LastModificationTime"); }
        }

        public List<string> Categories
        {
            get { return SplitCategories(Text(_values, "Categories")); }
        }

        /// <summary>
        /// Commas and semicolons both separate names, and parts are trimmed with blank ones
        /// dropped. For example, " A ;; B," gives A and B, and null or "" gives an empty list.
        /// </summary>
        internal static List<string> SplitCategories(string categories)
        {
            var list = new List<string>();
            if (!string.IsNullOrEmpty(categories))
            {
                foreach (string part in categories.Split(',', ';'))
                {
                    if (part.Trim().Length > 0)
                    {
                        list.Add(part.Trim());
                    }
                }
            }
            return list;
        }

        internal static string Text(Dictionary<string, object> values, string name)
        {
            object value;
            // Gives null rather than "" for a missing, null or DBNull column, so callers can tell
            // absent from empty.
            return values.TryGetValue(name, out value) && value != null && !(value is DBNull) ? value.ToString() : null;
        }

        internal static DateTime Date(Dictionary<string, object> values, string name)
        {
            object value;
            // Anything that is not a DateTime, DBNull included, gives DateTime.MinValue.
            return values.TryGetValue(name, out value) && value is DateTime ? (DateTime)value : DateTime.MinValue;
        }

        private string FirstSet(string[] columns)
        {
            foreach (string column in columns)
            {
                string value = Text(_values, column);
                // Any non-null value ends the search, an empty string included. "" is returned
                // only when every column is missing, null or DBNull.
                if (value != null)
                {
                    return value;
                }
            }
            return string.Empty;
        }
    }
}
