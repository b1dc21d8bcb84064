/*
 * Debugger view that shows a collection's elements directly as an array instead of its internal
 * fields.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace AlbeRix.Debugging
{
    internal class CollectionDebugView<T>
    {
        private readonly ICollection<T> _collection;

        [DebuggerBrowsable(DebuggerBrowsableState.RootHidden)]
        public T[] Items
        {
            get
            {
                // Copies the collection each time the debugger reads it, so the view is a
                // snapshot.
                return _collection.ToArray();
            }
        }

        public CollectionDebugView(ICollection<T> collection)
        {
            if (collection == null)
            {
                throw new ArgumentNullException("collection");
            }

            _collection = collection;
        }
    }
}
