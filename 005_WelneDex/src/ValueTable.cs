using System;
using System.Collections.Generic;

namespace WelneDex
{
    public class ValueTable<T> : List<T[]>
    {
        private readonly int columns;

        public ValueTable(int columns)
        {
            this.columns = columns;
        }

        /// <summary>
        /// Hides List.Add, so rows added through a List&lt;T[]&gt; reference or AddRange skip the
        /// length check.
        /// </summary>
        public new void Add(T[] row)
        {
            if (row == null || row.Length != columns)
                throw new ArgumentException("Row must have " + columns + " values", nameof(row));

            base.Add(row);
        }
    }
}
