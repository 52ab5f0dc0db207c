using System;
using System.Collections.Generic;

namespace Evvinor.Common.DeviceServiceLib.DeviceDataService
{
    /// <summary>
    /// One record of an in-memory phone table (MemDBTable): its LUID (the record id, equal to the mirror
    /// table's ID and kept in the field "ID" once the record is in a table) and its fields by column name.
    /// Values keep their types: string, int (INTEGER columns, SUID), DateTime (DATETIME columns).
    /// </summary>
    public class MemDBRecord
    {
        private readonly Dictionary<string, object> _fields = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public MemDBRecord()
        {
        }

        public MemDBRecord(ulong luid)
        {
            LUID = luid;
        }

        /// <summary>The record id in its table; 0 until the table gives it one.</summary>
        public ulong LUID { get; set; }

        /// <summary>The fields in the order they were first set (column names compare without regard to case).</summary>
        public Dictionary<string, object> Fields
        {
            get { return _fields; }
        }

        /// <summary>The field's value, or null when the record has no such field.</summary>
        public object GetField(string name)
        {
            object value;
            if (name != null && _fields.TryGetValue(name, out value))
            {
                return value;
            }

            return null;
        }

        /// <summary>Sets (or adds) a field. DBNull is kept as null.</summary>
        public void SetField(string name, object value)
        {
            if (name == null)
            {
                throw new ArgumentNullException("name");
            }

            _fields[name] = value is DBNull ? null : value;
        }

        public override string ToString()
        {
            return string.Format("MemDBRecord(LUID={0}, SUID={1})", LUID, GetField("SUID"));
        }
    }
}
