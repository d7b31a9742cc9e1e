/*
 * Lets a list control bind to many items while loading only the ones it reads. The provider
 * supplies the total count and pages of items, and the collection caches each page by its number
 * without fetching or dropping it again. The count is fetched on first use and kept, so a changed
 * source needs a new collection. Every write method throws.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace DataViewer
{
    public interface IItemsProvider<T>
    {
        int FetchCount();
        IList<T> FetchRange(int startIndex, int count);
    }

    /// <summary>
    /// A read-only list that counts its items once and fetches them a page at a time, when an
    /// item of the page is first indexed.
    /// </summary>
    public class VirtualizingCollection<T> : IList
    {
        private readonly IItemsProvider<T> itemsProvider;
        private readonly int pageSize;
        private readonly Dictionary<int, IList<T>> pages = new Dictionary<int, IList<T>>();
        /// <summary>
        /// -1 means the count has not been fetched yet; a count of 0 from the provider is kept as
        /// 0.
        /// </summary>
        private int count = -1;

        public VirtualizingCollection(IItemsProvider<T> itemsProvider, int pageSize = 100)
        {
            this.itemsProvider = itemsProvider;
            this.pageSize = pageSize;
        }

        public int Count
        {
            get { return count < 0 ? (count = itemsProvider.FetchCount()) : count; }
        }

        public object this[int index]
        {
            get
            {
                IList<T> page;

                // The page number is index / pageSize: with the default of 100, index 250 is page
                // 2, which is fetched from start 200, and the item returned is item 50 of that
                // page.
                if (!pages.TryGetValue(index / pageSize, out page))
                    pages[index / pageSize] = page = itemsProvider.FetchRange(index / pageSize * pageSize, pageSize);

                // The index must lie below Count, and the last page may hold fewer than pageSize
                // items.
                return page[index % pageSize];
            }
            set { throw new NotSupportedException(); }
        }

        public IEnumerator GetEnumerator()
        {
            // Enumerating reads every index, so it fetches every page.
            for (int i = 0; i < Count; i++)
                yield return this[i];
        }

        /// <summary>Only the pages fetched so far are searched.</summary>
        public int IndexOf(object value)
        {
            foreach (var page in pages)
            {
                // The value is cast to T, so a value of another type throws.
                int index = page.Value.IndexOf((T)value);

                if (index >= 0)
                    return page.Key * pageSize + index;
            }

            return -1;
        }

        public bool Contains(object value) { return IndexOf(value) >= 0; }
        public bool IsReadOnly { get { return true; } }
        public bool IsFixedSize { get { return true; } }
        public bool IsSynchronized { get { return false; } }
        public object SyncRoot { get { return this; } }

        public void CopyTo(Array array, int index)
        {
            foreach (object item in this)
                array.SetValue(item, index++);
        }

        public int Add(object value) { throw new NotSupportedException(); }
        public void Clear() { throw new NotSupportedException(); }
        public void Insert(int index, object value) { throw new NotSupportedException(); }
        public void Remove(object value) { throw new NotSupportedException(); }
        public void RemoveAt(int index) { throw new NotSupportedException(); }
    }
}
