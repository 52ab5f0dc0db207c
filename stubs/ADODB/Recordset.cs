// Stand-in for ADODB (Microsoft ActiveX Data Objects), written for this project: an in-memory,
// forward-reading Recordset that RedemptionControl fills with AddNew. It keeps no data anywhere else.
// As in ADO, a new Recordset is closed and has no fields: its fields are appended first, then it is
// opened; a closed one refuses records and counts, and a record may only set fields that were appended.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace ADODB
{
    public class Recordset
    {
        private readonly List<string> _columns = new List<string>();
        private readonly List<Dictionary<string, object>> _rows = new List<Dictionary<string, object>>();
        private int _position;
        private bool _open;
        private bool _updatable;

        public bool EOF
        {
            get { CheckOpen(); return _position >= _rows.Count; }
        }

        public int RecordCount
        {
            get { CheckOpen(); return _rows.Count; }
        }

        /// <summary>The appended fields; once open, with the values of the current record.</summary>
        public Fields Fields
        {
            // Values are copied when Fields is read, so a Fields or Field kept across MoveNext or
            // AddNew still shows the earlier record, unlike ADO, where the fields follow the
            // current record.
            get { return new Fields(this, _columns.Select(c => new Field(c, !_open || EOF ? null : _rows[_position].ContainsKey(c) ? _rows[_position][c] : DBNull.Value)).ToList()); }
        }

        /// <summary>Opens the recordset made of the appended fields (no source, no connection).</summary>
        public void Open(object Source, object ActiveConnection, CursorTypeEnum CursorType = CursorTypeEnum.adOpenUnspecified,
            LockTypeEnum LockType = LockTypeEnum.adLockUnspecified, int Options = -1)
        {
            _open = true;
            _updatable = LockType != LockTypeEnum.adLockUnspecified && LockType != LockTypeEnum.adLockReadOnly;
            _position = 0;
        }

        internal void Append(string name)
        {
            if (_open)
            {
                throw new InvalidOperationException("Operation is not allowed in this context.");
            }
            _columns.Add(name);
        }

        private void CheckOpen()
        {
            if (!_open)
            {
                throw new InvalidOperationException("Operation is not allowed when the object is closed.");
            }
        }

        /// <summary>Appends a record (field names and values as arrays) and makes it the current one.</summary>
        public void AddNew(object FieldList, object Values)
        {
            CheckOpen();
            if (!_updatable)
            {
                throw new InvalidOperationException("Current Recordset does not support updating. This may be a limitation of the provider, or of the selected locktype.");
            }
            object[] names = ((IEnumerable)FieldList).Cast<object>().ToArray();
            object[] values = ((IEnumerable)Values).Cast<object>().ToArray();
            var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < names.Length; i++)
            {
                string name = names[i].ToString();
                if (!_columns.Contains(name, StringComparer.OrdinalIgnoreCase))
                {
                    throw new ArgumentException("Item cannot be found in the collection corresponding to the requested name or ordinal: " + name);
                }
                row[name] = values[i] ?? DBNull.Value;
            }
            _rows.Add(row);
            _position = _rows.Count - 1;
        }

        public void MoveFirst()
        {
            CheckOpen();
            _position = 0;
        }

        public void MoveNext()
        {
            if (EOF)
            {
                throw new InvalidOperationException("Either BOF or EOF is True.");
            }
            _position++;
        }
    }

    public class Fields : IEnumerable
    {
        private readonly Recordset _recordset;
        private readonly List<Field> _list;

        internal Fields(Recordset recordset, List<Field> list)
        {
            _recordset = recordset;
            _list = list;
        }

        /// <summary>Adds a field to a recordset that is not open yet (the type, size and attributes are not checked).</summary>
        public void Append(string Name, DataTypeEnum Type, int DefinedSize = 0, FieldAttributeEnum Attrib = FieldAttributeEnum.adFldUnspecified,
            object FieldValue = null)
        {
            _recordset.Append(Name);
        }

        public int Count
        {
            get { return _list.Count; }
        }

        /// <summary>By name or 0-based position.</summary>
        public Field this[object Index]
        {
            get
            {
                // Only an int is taken as a position here; ADO also takes other numeric indexes as
                // ordinals.
                Field f = Index is int ? _list[(int)Index] : _list.FirstOrDefault(x => string.Equals(x.Name, Convert.ToString(Index), StringComparison.OrdinalIgnoreCase));
                if (f == null)
                {
                    throw new ArgumentException("Item cannot be found in the collection: " + Index);
                }
                return f;
            }
        }

        public IEnumerator GetEnumerator()
        {
            return _list.GetEnumerator();
        }
    }

    public class Field
    {
        private readonly object _value;

        internal Field(string name, object value)
        {
            Name = name;
            _value = value;
        }

        public string Name { get; private set; }

        /// <summary>DBNull.Value for an empty column; reading it past the last record throws.</summary>
        public object Value
        {
            // Value can only be read in this stub; in ADO, Field.Value can also be set.
            get
            {
                if (_value == null)
                {
                    throw new InvalidOperationException("Either BOF or EOF is True.");
                }
                return _value;
            }
        }
    }

    public enum DataTypeEnum
    {
        adDate = 7,
        adBoolean = 11,
        adVarWChar = 202,
    }

    public enum FieldAttributeEnum
    {
        adFldUnspecified = -1,
        adFldIsNullable = 0x20,
    }

    public enum CursorTypeEnum
    {
        adOpenUnspecified = -1,
        adOpenStatic = 3,
    }

    public enum LockTypeEnum
    {
        adLockUnspecified = -1,
        adLockReadOnly = 1,
        adLockOptimistic = 3,
    }
}
