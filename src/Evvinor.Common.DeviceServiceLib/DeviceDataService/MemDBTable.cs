using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace Evvinor.Common.DeviceServiceLib.DeviceDataService
{
    /// <summary>
    /// The suite's in-memory copy of one phone table (used instead of the Jet mirror table when the phone
    /// model says "UseMemDB" / "UseMemDBEx"). Records are kept in insertion order and keyed by LUID; a
    /// cursor (LoadFirstRecord / LoadNextRecord) walks them. The table is kept on disk as an XML file
    /// (SaveToXmlFile, LoadFromXmlFile).
    ///
    /// The table knows its columns (a createTable list "NAME TYPE, NAME TYPE, ..." as the phone model
    /// gives it; ID and SUID are implied). A record put into the table gets the fields it lacks: "" for
    /// text columns (VARCHAR, VCHAR, MEMO), 0 for INTEGER columns, nothing for DATETIME columns and SUID
    /// (SUID stays absent until the phone gives the record one). Its "ID" field is its LUID.
    /// </summary>
    public class MemDBTable
    {
        private const string XmlRoot = "MemDBTable";
        private const string XmlRecord = "Record";
        private const string XmlField = "Field";

        private readonly object _sync = new object();
        private readonly List<MemDBRecord> _records = new List<MemDBRecord>();
        private readonly List<KeyValuePair<string, string>> _columns = new List<KeyValuePair<string, string>>();
        private int _cursor = -1;
        private ulong _lastLuid;

        /// <param name="tableName">The phone table's name, e.g. "PHONEBOOK".</param>
        /// <param name="xmlFilePath">Where SaveToXmlFile writes the table (may be null for a table never saved).</param>
        /// <param name="createTable">The table's columns as "NAME TYPE, NAME TYPE, ..." (without ID and SUID); may be null.</param>
        public MemDBTable(string tableName, string xmlFilePath, string createTable)
        {
            TableName = tableName;
            XmlFilePath = xmlFilePath;
            _columns.Add(new KeyValuePair<string, string>("ID", "INTEGER"));
            _columns.Add(new KeyValuePair<string, string>("SUID", "INTEGER"));

            foreach (KeyValuePair<string, string> column in ParseColumns(createTable))
            {
                if (!HasColumn(column.Key))
                {
                    _columns.Add(column);
                }
            }
        }

        public string TableName { get; private set; }

        public string XmlFilePath { get; set; }

        /// <summary>The columns (name, upper-case type), ID and SUID first.</summary>
        public IList<KeyValuePair<string, string>> Columns
        {
            get { return _columns.AsReadOnly(); }
        }

        public int Count
        {
            get { lock (_sync) { return _records.Count; } }
        }

        /// <summary>The records in table order (a copy).</summary>
        public List<MemDBRecord> Records
        {
            get { lock (_sync) { return new List<MemDBRecord>(_records); } }
        }

        /// <summary>Splits a createTable list ("NAME TYPE, NAME TYPE ...") into (name, upper-case type) pairs.</summary>
        public static List<KeyValuePair<string, string>> ParseColumns(string createTable)
        {
            List<KeyValuePair<string, string>> result = new List<KeyValuePair<string, string>>();
            if (string.IsNullOrEmpty(createTable))
            {
                return result;
            }

            string[] tokens = Regex.Replace(createTable, "[\\r\\n\\t,]", " ").Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i + 1 < tokens.Length; i += 2)
            {
                result.Add(new KeyValuePair<string, string>(tokens[i], tokens[i + 1].ToUpperInvariant()));
            }

            return result;
        }

        /// <summary>Loads a table from its XML file; an absent file gives an empty table.</summary>
        public static MemDBTable LoadFromXmlFile(string tableName, string xmlFilePath, string createTable)
        {
            MemDBTable table = new MemDBTable(tableName, xmlFilePath, createTable);
            table.LoadFromXmlFile();
            return table;
        }

        #region Cursor

        /// <summary>Moves the cursor to the first record and returns it (null when the table is empty).</summary>
        public MemDBRecord LoadFirstRecord()
        {
            lock (_sync)
            {
                _cursor = 0;
                return _records.Count > 0 ? _records[0] : null;
            }
        }

        /// <summary>Moves the cursor to the next record and returns it (null past the last record).</summary>
        public MemDBRecord LoadNextRecord()
        {
            lock (_sync)
            {
                if (_cursor < _records.Count)
                {
                    _cursor++;
                }

                return _cursor < _records.Count ? _records[_cursor] : null;
            }
        }

        #endregion

        #region Look-up (the cursor does not move)

        public MemDBRecord GetRecord(ulong luid)
        {
            lock (_sync)
            {
                int index = IndexOf(luid);
                return index < 0 ? null : _records[index];
            }
        }

        /// <summary>The record whose SUID field equals suid (null when none).</summary>
        public MemDBRecord GetRecordBySuid(uint suid)
        {
            lock (_sync)
            {
                foreach (MemDBRecord record in _records)
                {
                    ulong value;
                    if (TryGetUInt64(record.GetField("SUID"), out value) && value == suid)
                    {
                        return record;
                    }
                }

                return null;
            }
        }

        #endregion

        #region Changes

        /// <summary>
        /// A new record (not yet in the table) with the given fields; values pair with fields by position.
        /// luid 0 lets InsertRecord choose one; UpdateRecord needs the LUID of the record to change.
        /// </summary>
        public MemDBRecord NewRecord(ulong luid, IList<string> fields, IList<object> values)
        {
            MemDBRecord record = new MemDBRecord(luid);
            if (fields != null)
            {
                int count = values == null ? 0 : Math.Min(fields.Count, values.Count);
                for (int i = 0; i < count; i++)
                {
                    record.SetField(fields[i], values[i]);
                }
            }

            return record;
        }

        /// <summary>
        /// Adds the record at the end of the table. A record without LUID (or with one already taken) gets
        /// the next free LUID. Missing fields get their column's default; "ID" is set to the LUID.
        /// Returns the record's LUID.
        /// </summary>
        public ulong InsertRecord(MemDBRecord record)
        {
            if (record == null)
            {
                throw new ArgumentNullException("record");
            }

            lock (_sync)
            {
                if (_records.Contains(record))
                {
                    return record.LUID;
                }

                if (record.LUID == 0 || IndexOf(record.LUID) >= 0)
                {
                    record.LUID = NextLuid();
                }
                else if (record.LUID > _lastLuid)
                {
                    _lastLuid = record.LUID;
                }

                FillDefaults(record);
                _records.Add(record);
                return record.LUID;
            }
        }

        /// <summary>
        /// Writes the record's fields into the table's record with the same LUID (fields it does not carry are
        /// kept). False when the table has no such record.
        /// </summary>
        public bool UpdateRecord(MemDBRecord record)
        {
            if (record == null)
            {
                throw new ArgumentNullException("record");
            }

            lock (_sync)
            {
                int index = IndexOf(record.LUID);
                if (index < 0)
                {
                    return false;
                }

                MemDBRecord existing = _records[index];
                if (!ReferenceEquals(existing, record))
                {
                    foreach (KeyValuePair<string, object> field in record.Fields)
                    {
                        if (!string.Equals(field.Key, "ID", StringComparison.OrdinalIgnoreCase))
                        {
                            existing.SetField(field.Key, field.Value);
                        }
                    }
                }

                return true;
            }
        }

        /// <summary>Removes the record with this LUID; false when there is none. A cursor walk goes on at the next record.</summary>
        public bool DeleteRecord(ulong luid)
        {
            lock (_sync)
            {
                int index = IndexOf(luid);
                if (index < 0)
                {
                    return false;
                }

                _records.RemoveAt(index);
                if (index <= _cursor)
                {
                    _cursor--;
                }

                return true;
            }
        }

        /// <summary>Removes every record (LUIDs are not given out again).</summary>
        public void DeleteTable()
        {
            lock (_sync)
            {
                _records.Clear();
                _cursor = -1;
            }
        }

        #endregion

        #region XML file

        /// <summary>Writes the table to XmlFilePath (the folder is created when missing).</summary>
        public void SaveToXmlFile()
        {
            if (string.IsNullOrEmpty(XmlFilePath))
            {
                throw new InvalidOperationException("The MemDB table " + TableName + " has no XML file.");
            }

            string folder = Path.GetDirectoryName(Path.GetFullPath(XmlFilePath));
            if (!string.IsNullOrEmpty(folder))
            {
                Directory.CreateDirectory(folder);
            }

            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = true;
            settings.Encoding = new UTF8Encoding(false);
            settings.NewLineHandling = NewLineHandling.Entitize;

            string temp = XmlFilePath + ".tmp";
            lock (_sync)
            {
                using (XmlWriter writer = XmlWriter.Create(temp, settings))
                {
                    writer.WriteStartDocument();
                    writer.WriteStartElement(XmlRoot);
                    writer.WriteAttributeString("name", TableName ?? string.Empty);
                    writer.WriteAttributeString("lastLuid", _lastLuid.ToString(CultureInfo.InvariantCulture));

                    foreach (MemDBRecord record in _records)
                    {
                        writer.WriteStartElement(XmlRecord);
                        writer.WriteAttributeString("LUID", record.LUID.ToString(CultureInfo.InvariantCulture));
                        foreach (KeyValuePair<string, object> field in record.Fields)
                        {
                            WriteField(writer, field.Key, field.Value);
                        }

                        writer.WriteEndElement();
                    }

                    writer.WriteEndElement();
                    writer.WriteEndDocument();
                }
            }

            if (File.Exists(XmlFilePath))
            {
                File.Delete(XmlFilePath);
            }

            File.Move(temp, XmlFilePath);
        }

        /// <summary>
        /// Replaces the records with those of XmlFilePath (an absent file leaves the table empty). A field
        /// without a type attribute takes its column's type (INTEGER: int, DATETIME: DateTime, others: string).
        /// </summary>
        public void LoadFromXmlFile()
        {
            lock (_sync)
            {
                _records.Clear();
                _cursor = -1;
                _lastLuid = 0;

                if (string.IsNullOrEmpty(XmlFilePath) || !File.Exists(XmlFilePath))
                {
                    return;
                }

                XmlDocument document = new XmlDocument();
                document.PreserveWhitespace = true;
                document.Load(XmlFilePath);

                XmlElement root = document.DocumentElement;
                if (root == null)
                {
                    return;
                }

                ulong lastLuid;
                if (ulong.TryParse(root.GetAttribute("lastLuid"), NumberStyles.Integer, CultureInfo.InvariantCulture, out lastLuid))
                {
                    _lastLuid = lastLuid;
                }

                foreach (XmlNode node in root.ChildNodes)
                {
                    XmlElement recordElement = node as XmlElement;
                    if (recordElement == null || recordElement.Name != XmlRecord)
                    {
                        continue;
                    }

                    ulong luid;
                    ulong.TryParse(recordElement.GetAttribute("LUID"), NumberStyles.Integer, CultureInfo.InvariantCulture, out luid);
                    MemDBRecord record = new MemDBRecord(luid);

                    foreach (XmlNode fieldNode in recordElement.ChildNodes)
                    {
                        XmlElement fieldElement = fieldNode as XmlElement;
                        if (fieldElement == null || fieldElement.Name != XmlField)
                        {
                            continue;
                        }

                        string name = fieldElement.GetAttribute("name");
                        if (name.Length == 0)
                        {
                            continue;
                        }

                        record.SetField(name, ReadFieldValue(name, fieldElement));
                    }

                    if (record.LUID == 0 || IndexOf(record.LUID) >= 0)
                    {
                        record.LUID = NextLuid();
                    }
                    else if (record.LUID > _lastLuid)
                    {
                        _lastLuid = record.LUID;
                    }

                    FillDefaults(record);
                    _records.Add(record);
                }
            }
        }

        private static void WriteField(XmlWriter writer, string name, object value)
        {
            writer.WriteStartElement(XmlField);
            writer.WriteAttributeString("name", name);

            if (value == null)
            {
                writer.WriteAttributeString("type", "Null");
            }
            else if (value is DateTime)
            {
                writer.WriteAttributeString("type", "DateTime");
                writer.WriteString(XmlConvert.ToString((DateTime)value, XmlDateTimeSerializationMode.RoundtripKind));
            }
            else if (value is string)
            {
                string text = (string)value;
                writer.WriteAttributeString("type", "String");
                if (IsXmlText(text))
                {
                    writer.WriteString(text);
                }
                else
                {
                    writer.WriteAttributeString("encoding", "base64");
                    writer.WriteString(Convert.ToBase64String(Encoding.UTF8.GetBytes(text)));
                }
            }
            else if (value is bool)
            {
                writer.WriteAttributeString("type", "Boolean");
                writer.WriteString(XmlConvert.ToString((bool)value));
            }
            else if (value is int || value is long || value is uint || value is ulong || value is short || value is ushort
                || value is byte || value is sbyte || value is double || value is float || value is decimal)
            {
                writer.WriteAttributeString("type", value.GetType().Name);
                writer.WriteString(Convert.ToString(value, CultureInfo.InvariantCulture));
            }
            else
            {
                writer.WriteAttributeString("type", "String");
                writer.WriteString(Convert.ToString(value, CultureInfo.InvariantCulture));
            }

            writer.WriteEndElement();
        }

        private object ReadFieldValue(string name, XmlElement element)
        {
            string type = element.GetAttribute("type");
            string text = element.InnerText;

            if (type == "Null")
            {
                return null;
            }

            if (element.GetAttribute("encoding") == "base64")
            {
                text = Encoding.UTF8.GetString(Convert.FromBase64String(text));
            }

            if (type.Length == 0)
            {
                type = TypeOfColumn(name);
            }

            try
            {
                switch (type)
                {
                    case "String": return text;
                    case "DateTime": return ParseDate(text);
                    case "Boolean": return XmlConvert.ToBoolean(text.Trim());
                    case "Int32": return int.Parse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture);
                    case "Int64": return long.Parse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture);
                    case "UInt32": return uint.Parse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture);
                    case "UInt64": return ulong.Parse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture);
                    case "Int16": return short.Parse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture);
                    case "UInt16": return ushort.Parse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture);
                    case "Byte": return byte.Parse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture);
                    case "SByte": return sbyte.Parse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture);
                    case "Double": return double.Parse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);
                    case "Single": return float.Parse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);
                    case "Decimal": return decimal.Parse(text.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture);
                    default: return text;
                }
            }
            catch (FormatException)
            {
                return text; // a hand-written value that is not of its column's type stays text
            }
            catch (OverflowException)
            {
                return text;
            }
        }

        private static DateTime ParseDate(string text)
        {
            DateTime value;
            string trimmed = text.Trim();
            if (DateTime.TryParse(trimmed, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out value))
            {
                return value;
            }

            return DateTime.Parse(trimmed, CultureInfo.CurrentCulture);
        }

        private static bool IsXmlText(string text)
        {
            try
            {
                XmlConvert.VerifyXmlChars(text);
                return true;
            }
            catch (XmlException)
            {
                return false;
            }
        }

        #endregion

        #region Helpers

        private bool HasColumn(string name)
        {
            foreach (KeyValuePair<string, string> column in _columns)
            {
                if (string.Equals(column.Key, name, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>"Int32", "DateTime" or "String": the value type that the column's type stands for.</summary>
        private string TypeOfColumn(string name)
        {
            foreach (KeyValuePair<string, string> column in _columns)
            {
                if (string.Equals(column.Key, name, StringComparison.OrdinalIgnoreCase))
                {
                    if (IsIntegerType(column.Value))
                    {
                        return "Int32";
                    }

                    if (column.Value.Contains("DATE") || column.Value.Contains("TIME"))
                    {
                        return "DateTime";
                    }

                    return "String";
                }
            }

            return "String";
        }

        private static bool IsIntegerType(string type)
        {
            return type.Contains("INT") || type == "LONG" || type == "COUNTER" || type == "SHORT" || type == "BYTE";
        }

        private static bool IsTextType(string type)
        {
            return type.Contains("CHAR") || type == "MEMO" || type.Contains("TEXT") || type == "STRING";
        }

        private void FillDefaults(MemDBRecord record)
        {
            record.SetField("ID", (int)record.LUID);

            foreach (KeyValuePair<string, string> column in _columns)
            {
                if (record.Fields.ContainsKey(column.Key)
                    || string.Equals(column.Key, "SUID", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (IsIntegerType(column.Value))
                {
                    record.SetField(column.Key, 0);
                }
                else if (IsTextType(column.Value))
                {
                    record.SetField(column.Key, string.Empty);
                }
            }
        }

        private int IndexOf(ulong luid)
        {
            for (int i = 0; i < _records.Count; i++)
            {
                if (_records[i].LUID == luid)
                {
                    return i;
                }
            }

            return -1;
        }

        private ulong NextLuid()
        {
            ulong max = _lastLuid;
            foreach (MemDBRecord record in _records)
            {
                if (record.LUID > max)
                {
                    max = record.LUID;
                }
            }

            _lastLuid = max + 1;
            return _lastLuid;
        }

        internal static bool TryGetUInt64(object value, out ulong result)
        {
            result = 0;
            if (value == null || value is DBNull)
            {
                return false;
            }

            if (value is string)
            {
                return ulong.TryParse(((string)value).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out result);
            }

            try
            {
                long signed = Convert.ToInt64(value, CultureInfo.InvariantCulture);
                if (signed < 0)
                {
                    return false;
                }

                result = (ulong)signed;
                return true;
            }
            catch (Exception)
            {
                return ulong.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out result);
            }
        }

        #endregion
    }
}
