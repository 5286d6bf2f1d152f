/*
 * Adapts .NET enumerators to a hasNext/next calling style and adds small collection helpers.
 * HasNext advances the wrapped enumerator at most once and caches the answer until Next consumes
 * it, so repeated HasNext calls never skip elements.
 */
using System;
using System.Collections.Generic;

namespace WelneDex {
    /// <summary>
    /// Wraps an <see cref="IEnumerator{T}"/> in an API similar to Java's one, for use in the transpiled code.
    /// </summary>
    public class JavaStyleIterator<T> : IDisposable {
        /// <summary>
        /// checkedNext is true once MoveNext has run for the pending element, and hasNext holds
        /// that call's result.
        /// </summary>
        private bool checkedNext;
        private bool hasNext;
        private readonly IEnumerator<T> parent;

        public JavaStyleIterator(IEnumerable<T> iterable)
            : this(ArgCheck.NonNull(iterable, nameof(iterable)).GetEnumerator()) { }

        public JavaStyleIterator(IEnumerator<T> parent) {
            this.parent = parent;
        }

        public bool HasNext() {
            if (checkedNext) {
                return hasNext;
            }
            hasNext = parent.MoveNext();
            checkedNext = true;
            return hasNext;
        }

        public T Next() {
            if (!HasNext()) {
                throw new InvalidOperationException("No more elements in the iterator");
            }
            T result = parent.Current;
            // Clearing the flag makes the following HasNext call advance again; Next also works
            // without a prior HasNext because it calls HasNext itself.
            checkedNext = false;
            return result;
        }

        public void Dispose() {
            parent.Dispose();
        }
    }

    public static class JavaExtensions {

        public static bool IsEmpty<T>(this ICollection<T> collection) {
            return collection.Count < 1;
        }

        public static bool IsEmpty<T>(this IEnumerable<T> enumerable) {
            // Asks for at most one element, and the using block disposes the enumerator
            // afterwards.
            using (IEnumerator<T> enumerator = enumerable.GetEnumerator()) {
                return !enumerator.MoveNext();
            }
        }

        [Obsolete("You are looking for Count", error: true)]
        public static int size<T>(this ICollection<T> collection) {
            return collection.Count;
        }

        public static JavaStyleIterator<T> GetJavaIter<T>(this IEnumerable<T> source) {
            return new JavaStyleIterator<T>(source);
        }

        public static JavaStyleIterator<T> AsJavaIter<T>(this IEnumerator<T> parent) {
            return new JavaStyleIterator<T>(parent);
        }
    }
}
