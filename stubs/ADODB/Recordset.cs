// Stand-in for ADODB (Microsoft ActiveX Data Objects), written for this project: an in-memory,
// forward-reading Recordset that RedemptionControl fills with AddNew. It keeps no data anywhere else.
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

        public bool EOF
        {
            get { return _position >= _rows.Count; }
        }

        public int RecordCount
        {
            get { return _rows.Count; }
        }

        /// <summary>The fields of the current record.</summary>
        public Fields Fields
        {
            get { return new Fields(_columns.Select(c => new Field(c, EOF ? null : _rows[_position].ContainsKey(c) ? _rows[_position][c] : DBNull.Value)).ToList()); }
        }

        /// <summary>Appends a record (field names and values as arrays) and makes it the current one.</summary>
        public void AddNew(object FieldList, object Values)
        {
            object[] names = ((IEnumerable)FieldList).Cast<object>().ToArray();
            object[] values = ((IEnumerable)Values).Cast<object>().ToArray();
            var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < names.Length; i++)
            {
                string name = names[i].ToString();
                if (!_columns.Contains(name, StringComparer.OrdinalIgnoreCase))
                {
                    _columns.Add(name);
                }
                row[name] = values[i] ?? DBNull.Value;
            }
            _rows.Add(row);
            _position = _rows.Count - 1;
        }

        public void MoveFirst()
        {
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
        private readonly List<Field> _list;

        internal Fields(List<Field> list)
        {
            _list = list;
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
}
