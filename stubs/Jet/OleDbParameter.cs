// Stand-in for the Jet OLE DB provider (System.Data.OleDb), written for this project, over SQLite
// (Mono.Data.Sqlite): parameters, their collection and OleDbType. Jet parameters are positional
// ('?' in the SQL, in the order they were added); their names are kept but not used for binding.
#pragma warning disable CS0436
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;

namespace System.Data.OleDb
{
    public enum OleDbType
    {
        Empty = 0, SmallInt = 2, Integer = 3, Single = 4, Double = 5, Currency = 6, Date = 7, BSTR = 8,
        IDispatch = 9, Error = 10, Boolean = 11, Variant = 12, IUnknown = 13, Decimal = 14, TinyInt = 16,
        UnsignedTinyInt = 17, UnsignedSmallInt = 18, UnsignedInt = 19, BigInt = 20, UnsignedBigInt = 21,
        Filetime = 64, Guid = 72, Binary = 128, Char = 129, WChar = 130, Numeric = 131, DBDate = 133,
        DBTime = 134, DBTimeStamp = 135, PropVariant = 138, VarNumeric = 139, VarChar = 200,
        LongVarChar = 201, VarWChar = 202, LongVarWChar = 203, VarBinary = 204, LongVarBinary = 205,
    }

    public sealed class OleDbParameter : DbParameter
    {
        private OleDbType? _type;

        public OleDbParameter() { }
        public OleDbParameter(string name, object value) { ParameterName = name; Value = value; }
        public OleDbParameter(string name, OleDbType dataType) { ParameterName = name; _type = dataType; }
        public OleDbParameter(string name, OleDbType dataType, int size) : this(name, dataType) { Size = size; }

        /// <summary>
        /// With no type set, this returns VarWChar whatever Value holds, and ValueForSqlite then
        /// converts Value only by its runtime type. The OleDb class infers the type from Value
        /// instead, giving Integer for an Int32, for example.
        /// </summary>
        public OleDbType OleDbType { get { return _type ?? OleDbType.VarWChar; } set { _type = value; } }

        public override DbType DbType
        {
            get
            {
                switch (OleDbType)
                {
                    case OleDbType.SmallInt: return DbType.Int16;
                    case OleDbType.Integer: return DbType.Int32;
                    case OleDbType.BigInt: return DbType.Int64;
                    case OleDbType.Single: return DbType.Single;
                    case OleDbType.Double: return DbType.Double;
                    case OleDbType.Boolean: return DbType.Boolean;
                    case OleDbType.Date: case OleDbType.DBDate: case OleDbType.DBTimeStamp: return DbType.DateTime;
                    default: return DbType.String;
                }
            }
            set
            {
                switch (value)
                {
                    case DbType.Int16: _type = OleDbType.SmallInt; break;
                    case DbType.Int32: _type = OleDbType.Integer; break;
                    case DbType.Int64: _type = OleDbType.BigInt; break;
                    case DbType.Single: _type = OleDbType.Single; break;
                    case DbType.Double: _type = OleDbType.Double; break;
                    case DbType.Boolean: _type = OleDbType.Boolean; break;
                    case DbType.Date: case DbType.DateTime: _type = OleDbType.Date; break;
                    // Every other DbType, such as Decimal, Currency, Guid or Binary, becomes
                    // VarWChar and reads back as String. OleDb maps each of these to its own
                    // OleDbType.
                    default: _type = OleDbType.VarWChar; break;
                }
            }
        }
        public override void ResetDbType() { _type = null; }

        public override ParameterDirection Direction { get; set; } = ParameterDirection.Input;
        public override bool IsNullable { get; set; }
        public override string ParameterName { get; set; }
        public override int Size { get; set; }
        public override string SourceColumn { get; set; }
        public override bool SourceColumnNullMapping { get; set; }
        public override DataRowVersion SourceVersion { get; set; } = DataRowVersion.Current;
        public override object Value { get; set; }

        internal static string FormatDate(DateTime d) { return d.ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture); }

        /// <summary>The value converted as OleDb converts it for the parameter's OleDbType (when one was set).</summary>
        internal object ValueForSqlite()
        {
            object v = Value;
            if (v == null || v == DBNull.Value) return DBNull.Value;
            if (_type.HasValue)
            {
                switch (_type.Value)
                {
                    case OleDbType.TinyInt: case OleDbType.UnsignedTinyInt: case OleDbType.SmallInt:
                    case OleDbType.UnsignedSmallInt: case OleDbType.Integer:
                        v = Convert.ToInt32(v, CultureInfo.CurrentCulture); break;
                    case OleDbType.BigInt: case OleDbType.UnsignedInt: case OleDbType.UnsignedBigInt:
                        v = Convert.ToInt64(v, CultureInfo.CurrentCulture); break;
                    case OleDbType.Single: case OleDbType.Double: case OleDbType.Currency:
                    case OleDbType.Decimal: case OleDbType.Numeric: case OleDbType.VarNumeric:
                        v = Convert.ToDouble(v, CultureInfo.CurrentCulture); break;
                    case OleDbType.Boolean: v = Convert.ToBoolean(v, CultureInfo.CurrentCulture); break;
                    case OleDbType.Date: case OleDbType.DBDate: case OleDbType.DBTimeStamp: case OleDbType.Filetime:
                        v = Convert.ToDateTime(v, CultureInfo.CurrentCulture); break;
                    case OleDbType.Char: case OleDbType.WChar: case OleDbType.VarChar: case OleDbType.VarWChar:
                    case OleDbType.LongVarChar: case OleDbType.LongVarWChar: case OleDbType.BSTR:
                        v = Convert.ToString(v, CultureInfo.CurrentCulture); break;
                }
            }
            if (v is DateTime) return FormatDate((DateTime)v); // stored as SQLite's ISO-8601 text
            if (v is bool) return (bool)v ? 1 : 0;
            if (v is decimal) return (double)(decimal)v;
            if (v is Enum) return Convert.ToInt32(v, CultureInfo.InvariantCulture);
            return v;
        }
    }

    public sealed class OleDbParameterCollection : DbParameterCollection
    {
        private readonly List<OleDbParameter> _items = new List<OleDbParameter>();

        /// <summary>
        /// This accepts null, and a parameter already held by another collection, without any
        /// check. OleDb throws ArgumentNullException for null and ArgumentException for a parameter
        /// owned by another collection.
        /// </summary>
        public OleDbParameter Add(OleDbParameter p) { _items.Add(p); return p; }
        public OleDbParameter Add(string name, OleDbType type) { return Add(new OleDbParameter(name, type)); }
        public OleDbParameter Add(string name, OleDbType type, int size) { return Add(new OleDbParameter(name, type, size)); }
        public OleDbParameter AddWithValue(string name, object value) { return Add(new OleDbParameter(name, value)); }
        public new OleDbParameter this[int index] { get { return _items[index]; } set { _items[index] = value; } }
        /// <summary>
        /// A name that is not in the collection makes IndexOf return -1, so the list throws
        /// ArgumentOutOfRangeException. This also happens in RemoveAt(string), GetParameter(string)
        /// and SetParameter(string). OleDb throws IndexOutOfRangeException naming the missing
        /// parameter.
        /// </summary>
        public new OleDbParameter this[string name] { get { return _items[IndexOf(name)]; } set { _items[IndexOf(name)] = value; } }

        public override int Count { get { return _items.Count; } }
        public override object SyncRoot { get { return ((ICollection)_items).SyncRoot; } }
        public override bool IsFixedSize { get { return false; } }
        public override bool IsReadOnly { get { return false; } }
        public override bool IsSynchronized { get { return false; } }
        public override int Add(object value) { _items.Add((OleDbParameter)value); return _items.Count - 1; }
        public override void AddRange(Array values) { foreach (object v in values) Add(v); }
        public override void Clear() { _items.Clear(); }
        public override bool Contains(object value) { return _items.Contains(value as OleDbParameter); }
        public override bool Contains(string value) { return IndexOf(value) >= 0; }
        public override void CopyTo(Array array, int index) { ((ICollection)_items).CopyTo(array, index); }
        public override IEnumerator GetEnumerator() { return _items.GetEnumerator(); }
        public override int IndexOf(object value) { return _items.IndexOf(value as OleDbParameter); }
        public override int IndexOf(string parameterName)
        {
            return _items.FindIndex(p => string.Equals(p.ParameterName, parameterName, StringComparison.OrdinalIgnoreCase));
        }
        public override void Insert(int index, object value) { _items.Insert(index, (OleDbParameter)value); }
        public override void Remove(object value) { _items.Remove(value as OleDbParameter); }
        public override void RemoveAt(int index) { _items.RemoveAt(index); }
        public override void RemoveAt(string parameterName) { _items.RemoveAt(IndexOf(parameterName)); }
        protected override DbParameter GetParameter(int index) { return _items[index]; }
        protected override DbParameter GetParameter(string parameterName) { return _items[IndexOf(parameterName)]; }
        protected override void SetParameter(int index, DbParameter value) { _items[index] = (OleDbParameter)value; }
        protected override void SetParameter(string parameterName, DbParameter value) { _items[IndexOf(parameterName)] = (OleDbParameter)value; }
    }
}
