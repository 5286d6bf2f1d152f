using System.Collections.Generic;

namespace WelneDex {
    /// <summary>
    /// Base class of the generated list wrapper types, holding the wrapped items.
    /// </summary>
    public abstract class JavaXmlListWrapper<T> {
        /// <summary>
        /// Public field, so it may be null until assigned.
        /// </summary>
        public List<T> Items;

        protected JavaXmlListWrapper() {
        }
    }
}
