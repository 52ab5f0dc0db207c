// Stand-in for the Jet OLE DB provider (System.Data.OleDb), written for this project, over SQLite
// (Mono.Data.Sqlite). The rows are read into memory when the command runs and the SQLite statement is
// finished at once: Jet lets a reader stay open (or never be closed) while the same or another connection
// writes, which a live SQLite statement would refuse ("database is locked").
// Values come back as Jet gives them: whole numbers as Int32 (Jet has no 64-bit integer), DATETIME columns
// as DateTime (text that is not a date stays a string, empty text is DBNull), NULL as DBNull, YESNO as
// Boolean; names are looked up without regard to case.
#pragma warning disable CS0436
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using Mono.Data.Sqlite;

namespace System.Data.OleDb
{
    public sealed class OleDbDataReader : DbDataReader
    {
        private readonly OleDbConnection _connection;
        private readonly CommandBehavior _behavior;
        private readonly string[] _names, _typeNames;
        private readonly Type[] _types;
        private readonly List<object[]> _rows = new List<object[]>();
        private readonly int _recordsAffected;
        private int _current = -1;
        private bool _closed;

        internal OleDbDataReader(OleDbConnection connection, SqliteDataReader inner, CommandBehavior behavior)
        {
            _connection = connection; _behavior = behavior;
            int n = inner.FieldCount;
            _names = new string[n]; _typeNames = new string[n]; _types = new Type[n];
            for (int i = 0; i < n; i++)
            {
                _names[i] = inner.GetName(i);
                _typeNames[i] = inner.GetDataTypeName(i);
                Type t = inner.GetFieldType(i);
                _types[i] = t == typeof(long) ? typeof(int) : t;
            }
            while (inner.Read())
            {
                var row = new object[n];
                for (int i = 0; i < n; i++) row[i] = JetValue(inner, i);
                _rows.Add(row);
            }
            inner.Close();
            _recordsAffected = inner.RecordsAffected;
        }

        private static object JetValue(SqliteDataReader r, int i)
        {
            if (r.IsDBNull(i)) return DBNull.Value;
            object v;
            try { v = r.GetValue(i); }
            catch (FormatException)
            {   // a DATETIME column holding text that SQLite's reader does not parse
                string s = r.GetString(i);
                DateTime d;
                if (string.IsNullOrWhiteSpace(s)) return DBNull.Value;
                if (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out d)
                    || DateTime.TryParse(s, CultureInfo.CurrentCulture, DateTimeStyles.None, out d)) return d;
                return s;
            }
            // A whole number outside the Int32 range, such as 3000000000, stays an Int64 here,
            // even though GetFieldType reports Int32 for that column. With OleDb, the value's type
            // matches GetFieldType.
            if (v is long && (long)v >= int.MinValue && (long)v <= int.MaxValue) return (int)(long)v;
            return v;
        }

        private object[] Row
        {
            get
            {
                if (_closed) throw new InvalidOperationException("Invalid attempt to read when the reader is closed.");
                if (_current < 0 || _current >= _rows.Count) throw new InvalidOperationException("No data exists for the row/column.");
                return _rows[_current];
            }
        }

        public override bool Read()
        {
            if (_closed) throw new InvalidOperationException("Invalid attempt to call Read when the reader is closed.");
            if (_current < _rows.Count) _current++;
            return _current < _rows.Count;
        }
        public override bool NextResult() { return false; }
        public override int FieldCount { get { return _names.Length; } }
        public override bool HasRows { get { return _rows.Count > 0; } }
        public override int RecordsAffected { get { return _recordsAffected; } }
        public override int Depth { get { return 0; } }
        public override bool IsClosed { get { return _closed; } }

        public override void Close()
        {
            if (_closed) return;
            _closed = true;
            if ((_behavior & CommandBehavior.CloseConnection) != 0) _connection.Close();
        }
        protected override void Dispose(bool disposing) { if (disposing) Close(); base.Dispose(disposing); }

        public override string GetName(int ordinal) { return _names[ordinal]; }
        public override string GetDataTypeName(int ordinal) { return _typeNames[ordinal]; }
        public override Type GetFieldType(int ordinal) { return _types[ordinal]; }
        public override int GetOrdinal(string name)
        {
            for (int i = 0; i < _names.Length; i++)
                if (string.Equals(_names[i], name, StringComparison.OrdinalIgnoreCase)) return i;
            throw new IndexOutOfRangeException(name);
        }

        public override object GetValue(int ordinal) { return Row[ordinal]; }
        public override int GetValues(object[] values)
        {
            int n = Math.Min(values.Length, FieldCount);
            Array.Copy(Row, values, n);
            return n;
        }
        public override object this[int ordinal] { get { return GetValue(ordinal); } }
        public override object this[string name] { get { return GetValue(GetOrdinal(name)); } }
        public override bool IsDBNull(int ordinal) { return GetValue(ordinal) == DBNull.Value; }

        /// <summary>
        /// The typed getters convert whatever value is stored using Convert. For example, GetInt32
        /// on a Double column holding 2.7 returns 3, and GetString on a number gives its
        /// current-culture text. OleDb throws InvalidCastException unless the column already has
        /// the requested type.
        /// </summary>
        public override bool GetBoolean(int ordinal) { return Convert.ToBoolean(GetValue(ordinal)); }
        public override byte GetByte(int ordinal) { return Convert.ToByte(GetValue(ordinal)); }
        public override char GetChar(int ordinal) { return Convert.ToChar(GetValue(ordinal)); }
        public override DateTime GetDateTime(int ordinal) { return Convert.ToDateTime(GetValue(ordinal), CultureInfo.InvariantCulture); }
        public override decimal GetDecimal(int ordinal) { return Convert.ToDecimal(GetValue(ordinal)); }
        public override double GetDouble(int ordinal) { return Convert.ToDouble(GetValue(ordinal)); }
        public override float GetFloat(int ordinal) { return Convert.ToSingle(GetValue(ordinal)); }
        public override Guid GetGuid(int ordinal) { object v = GetValue(ordinal); return v is Guid ? (Guid)v : new Guid(v.ToString()); }
        public override short GetInt16(int ordinal) { return Convert.ToInt16(GetValue(ordinal)); }
        public override int GetInt32(int ordinal) { return Convert.ToInt32(GetValue(ordinal)); }
        public override long GetInt64(int ordinal) { return Convert.ToInt64(GetValue(ordinal)); }
        public override string GetString(int ordinal)
        {
            object v = GetValue(ordinal);
            if (v == DBNull.Value) throw new InvalidCastException("The value is DBNull.");
            return v as string ?? Convert.ToString(v, CultureInfo.CurrentCulture);
        }
        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length)
        {
            var b = (byte[])GetValue(ordinal);
            if (buffer == null) return b.Length;
            int n = (int)Math.Max(0, Math.Min(length, b.Length - dataOffset));
            Array.Copy(b, dataOffset, buffer, bufferOffset, n);
            return n;
        }
        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length)
        {
            string s = GetString(ordinal);
            if (buffer == null) return s.Length;
            int n = (int)Math.Max(0, Math.Min(length, s.Length - dataOffset));
            s.CopyTo((int)dataOffset, buffer, bufferOffset, n);
            return n;
        }

        /// <summary>
        /// This schema table has only four columns, and AllowDBNull is always true. OleDb's schema
        /// table also carries ColumnSize, NumericPrecision, IsKey and more, all filled from the
        /// provider.
        /// </summary>
        public override DataTable GetSchemaTable()
        {
            var t = new DataTable("SchemaTable");
            t.Columns.Add("ColumnName", typeof(string)); t.Columns.Add("ColumnOrdinal", typeof(int));
            t.Columns.Add("DataType", typeof(Type)); t.Columns.Add("AllowDBNull", typeof(bool));
            for (int i = 0; i < _names.Length; i++) t.Rows.Add(_names[i], i, _types[i], true);
            return t;
        }
        public override IEnumerator GetEnumerator() { return new DbEnumerator(this); }
    }
}
