// Stand-in for IBM's Informix data provider (IBM.Data.Informix), which no registry here serves:
// a reader over the rows that the stand-in Connection server sent for one query.
using System;
using System.Collections.Generic;

namespace IBM.Data.Informix
{
    public class IfxDataReader : IDisposable
    {
        private readonly string[] _columns;
        private readonly List<object[]> _rows;
        private int _current = -1;

        internal IfxDataReader(string[] pColumns, List<object[]> pRows)
        {
            _columns = pColumns;
            _rows = pRows;
        }

        public bool HasRows => _rows.Count > 0;

        public bool Read()
        {
            return ++_current < _rows.Count;
        }

        public object this[int pIndex] => _rows[_current][pIndex];

        public object this[string pName]
        {
            get
            {
                int index = Array.FindIndex(_columns, c => c.Equals(pName, StringComparison.OrdinalIgnoreCase));
                if (index < 0) throw new IndexOutOfRangeException("No column named " + pName);
                return this[index];
            }
        }

        public void Dispose()
        {
        }
    }
}
