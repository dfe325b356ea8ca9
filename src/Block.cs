using System;
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.UltraCam.Dfa.Managed
{
    class Block
    {
        public class BlockHeader : IEnumerable
        {
            private Dictionary<string, UInt32> m_Entries;

            public UInt32 Size { get; set; }

            public BlockHeader() 
            { 
                m_Entries = new Dictionary<string, UInt32>();
            }

            /// <summary>
            /// Assigning through the indexer instead of Dictionary.Add means a repeated key
            /// replaces its earlier value rather than throwing, so the entry count stays the same.
            /// </summary>
            public void Add(String key, UInt32 value)
            {
                m_Entries[key] = value;
            }

            /// <summary>
            /// Counts distinct keys only, because duplicates added earlier were overwritten.
            /// </summary>
            public UInt32 getNumberOfEntries()
            {
                return (UInt32)m_Entries.Count;
            }

            public UInt32 this[string key]
            {
                get
                {
                    // Reading an absent key throws KeyNotFoundException rather than returning
                    // zero.
                    return m_Entries[key];
                }
                set
                {
                    m_Entries[key] = value;
                }
            }

            /// <summary>
            /// Implemented explicitly, so callers must cast to IEnumerable; items arrive as
            /// KeyValuePair&lt;string, UInt32&gt; in no guaranteed order.
            /// </summary>
            IEnumerator IEnumerable.GetEnumerator()
            {
                return m_Entries.GetEnumerator();
            }
        }

        public UInt64 Size { get; set; }
        public UInt64 StartAddress { get; set; }
        public BlockHeader Header { get; set; }
    }
}
