using System.Collections;

namespace Alvono.Obretix.Utility
{
    /// <summary>
    /// A hashtable that can be limited to a maximum number of elements.
    /// </summary>
    public class LimitedHashtable : Hashtable
    {
        /// <summary>
        /// Returns an item from the hashtable.
        /// </summary>
        public override object this[object key]
        {
            get { return base[key]; }
            // Routing the setter through Add applies the size limit to indexer writes as well.
            set { this.Add(key, value); }
        }

        public int MaxElements = 0;

        /// <summary>
        /// Creates a new LimitedHashTable without a limit.
        /// </summary>
        public LimitedHashtable() { }

        /// <summary>
        /// Creates a new LimitedHashTable, which holds at most the specified number of elements.
        /// </summary>
        public LimitedHashtable(int maxElements)
        {
            this.MaxElements = maxElements;
        }

        /// <summary>
        /// Adds an element to the hashtable.
        /// </summary>
        public override void Add(object key, object value)
        {
            // Replacing an existing key leaves Count unchanged, so no eviction is needed.
            if (ContainsKey(key))
            {
                base[key] = value;
            }
            else
            {
                // A MaxElements of zero or less means no limit.
                if (MaxElements > 0 && Count >= MaxElements)
                {
                    // Hashtable keys enumerate in hash order, not insertion order, so the evicted
                    // entry is whichever key comes first.
                    IEnumerator keys = this.Keys.GetEnumerator();
                    if (keys.MoveNext())
                    {
                        this.Remove(keys.Current);
                    }
                }

                base.Add(key, value);
            }
        }
    }       
}
