/*
 * Builds a one-element list that throws NotSupportedException on any attempt to change it.
 */
using System.Collections.ObjectModel;
using System.Collections.Generic;

namespace WelneDex {
    public static class CollectionUtils {
        public static IList<T> SingletonList<T>(T item) {
            return new ReadOnlyCollection<T>(new[] { item });
        }
    }
}
