/*
 * Implements an XmlNameTable that forwards every lookup and insertion to a private
 * System.Xml.NameTable, so equal keys come back as the same atomized string instance. The
 * constructor calls Bootstrap2.Initializer.Execute before creating that table, and GetOrAdd
 * combines a Get with an Add.
 */
using System;
using System.Xml;

namespace App.Xml
{
    class PooledNameTable : XmlNameTable
    {
        /// <summary>
        /// The only state. It is created once in the constructor and shared by every override
        /// below.
        /// </summary>
        NameTable innerTable;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal PooledNameTable()
        {
            Bootstrap2.Initializer.Execute();
            this.innerTable = new NameTable();
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal string GetOrAdd(String key)
        {
            // Get returns null for an unknown key, which routes the call to Add. Otherwise the
            // stored instance is returned.
            var existing = this.Get(key);
            if (existing == null)
            {
                return this.Add(key);
            }
            else
            {
                return existing;
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override string Add(string key)
        {
            return innerTable.Add(key);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override string Get(string key)
        {
            return innerTable.Get(key);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override string Get(char[] array, int offset, int length)
        {
            // These char-array overloads act on the slice of length characters starting at offset,
            // so the caller does not have to build a string first.
            return innerTable.Get(array, offset, length);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override string Add(char[] array, int offset, int length)
        {
            return innerTable.Add(array, offset, length);
        }
    }
}
