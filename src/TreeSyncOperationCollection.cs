/*
 * Read-only view over a list of sync operations that forwards count, indexing and enumeration to
 * the wrapped list and rejects a null list.
 */
using System.Collections;
using System.Collections.Generic;
using System;

namespace Sitecore.ZalneVio.Serialization.Client
{
    public class TreeSyncOperationCollection : IReadOnlyList<TreeSyncOperation>
    {
        private readonly IReadOnlyList<TreeSyncOperation> _innerList;

        public TreeSyncOperationCollection(IReadOnlyList<TreeSyncOperation> innerList)
        {
            _innerList = innerList ?? throw new ArgumentNullException("innerList");
        }

        public IEnumerator<TreeSyncOperation> GetEnumerator()
        {
            return _innerList.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public int Count => _innerList.Count;

        /// <summary>
        /// Index range checks are left to the wrapped list.
        /// </summary>
        public TreeSyncOperation this[int index] => _innerList[index];
    }
}
