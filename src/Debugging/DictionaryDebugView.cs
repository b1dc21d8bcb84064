/*
 * Debugger view that shows a dictionary as a flat array of key-value pairs, and RootHidden lists
 * them directly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace AlbeRix.Debugging
{
    internal class DictionaryDebugView<TKey, TValue>
    {
        private readonly IDictionary<TKey, TValue> _dictionary;

        [DebuggerBrowsable(DebuggerBrowsableState.RootHidden)]
        public KeyValuePair<TKey, TValue>[] Items
        {
            get
            {
                // The array is sized from Count so CopyTo fills every slot from index 0, and each
                // read gives a fresh snapshot.
                var items = new KeyValuePair<TKey, TValue>[_dictionary.Count];
                _dictionary.CopyTo(items, 0);
                return items;
            }
        }

        public DictionaryDebugView(IDictionary<TKey, TValue> dictionary)
        {
            if (dictionary == null)
            {
                throw new ArgumentNullException("dictionary");
            }

            _dictionary = dictionary;
        }
    }
}
