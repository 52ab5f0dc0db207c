using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using Evvinor.Common.DeviceServiceLib.Interface.DeviceManagement;

namespace Evvinor.Common.DeviceServiceLib.DeviceDataService
{
    /// <summary>
    /// The values of one row of a phone table (mirror database or MemDB), in column order, and the SQL text
    /// made from them. The row knows the table's columns from the model's createTable list
    /// ("NAME TYPE, NAME TYPE, ..."; ID and SUID are implied): a value for a column the table does not have
    /// is dropped. Without a list every value is kept.
    /// Values are string, int, DateTime or null; a text column gets "" for null, another column NULL. Text is
    /// quoted with doubled single quotes, dates are written 'yyyy-MM-dd HH:mm:ss'.
    /// </summary>
    internal class MirrorDBRow
    {
        private readonly Dictionary<string, string> _columnTypes;
        private readonly List<string> _names = new List<string>();
        private readonly List<object> _values = new List<object>();

        public MirrorDBRow(string createTable)
        {
            if (!string.IsNullOrEmpty(createTable))
            {
                _columnTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                _columnTypes["ID"] = "INTEGER";
                _columnTypes["SUID"] = "INTEGER";
                foreach (KeyValuePair<string, string> column in MemDBTable.ParseColumns(createTable))
                {
                    _columnTypes[column.Key] = column.Value;
                }
            }
        }

        /// <summary>The model's column list of a table: e.g. "PhoneBook.schema.PHONEBOOK.createTable"; null when unknown.</summary>
        public static string GetCreateTable(IDeviceConnection connection, string section, string table)
        {
            if (connection == null || connection.Parent == null)
            {
                return null;
            }

            return connection.Parent.GetModelDBProperty(section + ".schema." + table + ".createTable");
        }

        /// <summary>The lower-case two-phone mode ("home", "business") when the phone runs in two-phone mode, else null.</summary>
        public static string GetTwoPhoneMode(IDeviceConnection connection)
        {
            if (connection == null || connection.Parent == null)
            {
                return null;
            }

            if (connection.Parent.TwoPhoneSupport && connection.Parent.TwoPhoneService)
            {
                return connection.Parent.CurrentTwoPhoneMode.ToString().ToLower();
            }

            return null;
        }

        /// <summary>The first declared name of an enum value (the enums have several names per value), or its number.</summary>
        public static string EnumText(Enum value)
        {
            FieldInfo[] fields = value.GetType().GetFields(BindingFlags.Public | BindingFlags.Static);
            Array.Sort(fields, (a, b) => a.MetadataToken.CompareTo(b.MetadataToken));
            foreach (FieldInfo field in fields)
            {
                if (Equals(field.GetValue(null), value))
                {
                    return field.Name;
                }
            }

            return Convert.ToInt64(value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
        }

        public List<string> Names
        {
            get { return _names; }
        }

        /// <summary>The values converted to the column types (string, int, DateTime), as a MemDB record keeps them.</summary>
        public List<object> TypedValues
        {
            get
            {
                List<object> result = new List<object>();
                for (int i = 0; i < _names.Count; i++)
                {
                    result.Add(ToColumnType(_names[i], _values[i]));
                }

                return result;
            }
        }

        public bool HasColumn(string column)
        {
            return _columnTypes == null || _columnTypes.ContainsKey(column);
        }

        /// <summary>How many numbered columns prefix0, prefix1, ... the table has; fallback when the columns are not known.</summary>
        public int CountSlots(string prefix, int fallback)
        {
            if (_columnTypes == null)
            {
                return fallback;
            }

            int count = 0;
            while (_columnTypes.ContainsKey(prefix + count))
            {
                count++;
            }

            return count;
        }

        /// <summary>Sets a column's value (replacing an earlier one); dropped when the table has no such column.</summary>
        public void Set(string column, object value)
        {
            if (!HasColumn(column))
            {
                return;
            }

            int index = _names.FindIndex(n => string.Equals(n, column, StringComparison.OrdinalIgnoreCase));
            if (index >= 0)
            {
                _values[index] = value;
            }
            else
            {
                _names.Add(column);
                _values.Add(value);
            }
        }

        /// <summary>Sets a date column; DateTime.MinValue is NULL.</summary>
        public void SetDate(string column, DateTime value)
        {
            Set(column, value == DateTime.MinValue ? (object)null : value);
        }

        /// <summary>Sets a text column only when the text is not empty.</summary>
        public void SetIfAny(string column, string value)
        {
            if (!string.IsNullOrEmpty(value))
            {
                Set(column, value);
            }
        }

        /// <summary>INSERT INTO [table] ([A], [B]) VALUES ('a', 1)</summary>
        public string GetInsertQuery(string table)
        {
            StringBuilder columns = new StringBuilder();
            StringBuilder values = new StringBuilder();
            for (int i = 0; i < _names.Count; i++)
            {
                if (i > 0)
                {
                    columns.Append(", ");
                    values.Append(", ");
                }

                columns.Append('[').Append(_names[i]).Append(']');
                values.Append(Literal(ToColumnType(_names[i], _values[i])));
            }

            return "INSERT INTO [" + table + "] (" + columns + ") VALUES (" + values + ")";
        }

        /// <summary>UPDATE [table] SET [A] = 'a', [B] = 1 WHERE [keyColumn] = key</summary>
        public string GetUpdateQuery(string table, string keyColumn, long key)
        {
            StringBuilder sets = new StringBuilder();
            for (int i = 0; i < _names.Count; i++)
            {
                if (i > 0)
                {
                    sets.Append(", ");
                }

                sets.Append('[').Append(_names[i]).Append("] = ").Append(Literal(ToColumnType(_names[i], _values[i])));
            }

            return "UPDATE [" + table + "] SET " + sets + " WHERE [" + keyColumn + "] = " + key.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>A value as Jet SQL: NULL, a number, or quoted text ('' for a quote); a date as 'yyyy-MM-dd HH:mm:ss'.</summary>
        public static string Literal(object value)
        {
            if (value == null || value is DBNull)
            {
                return "NULL";
            }

            if (value is DateTime)
            {
                return "'" + ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "'";
            }

            if (value is int || value is long || value is uint || value is short)
            {
                return Convert.ToInt64(value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
            }

            return "'" + Convert.ToString(value, CultureInfo.InvariantCulture).Replace("'", "''") + "'";
        }

        private object ToColumnType(string column, object value)
        {
            string type;
            if (_columnTypes == null || !_columnTypes.TryGetValue(column, out type))
            {
                return value;
            }

            bool isText = type.Contains("CHAR") || type.Contains("MEMO") || type.Contains("TEXT");
            if (value == null)
            {
                return isText ? string.Empty : null; // a text column holds "" for no value (the readers call ToString on it)
            }

            if (type.Contains("INT"))
            {
                if (value is string)
                {
                    int number;
                    return int.TryParse((string)value, NumberStyles.Integer, CultureInfo.InvariantCulture, out number) ? (object)number : null;
                }

                return value;
            }

            if (type.Contains("DATE") || type.Contains("TIME"))
            {
                if (value is string)
                {
                    DateTime date;
                    return DateTime.TryParse((string)value, CultureInfo.InvariantCulture, DateTimeStyles.None, out date) ? (object)date : null;
                }

                return value;
            }

            return value is string ? value : Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
