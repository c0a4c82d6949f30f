/*
 * Keeps a process-wide dictionary of groups keyed by id, loaded from the database by Reload under
 * one lock. Items hands out a shallow copy, which Search filters by group name.
 */
using System;
using System.Collections.Generic;

namespace ValtaVex
{
    public class GroupCache : Dictionary<long, Group>, ICloneable
    {
        public static void Reload()
        {
            lock (lockItems)
            {
                // The cache is cleared and refilled inside the lock; if db.Open fails, the cache
                // stays empty.
                staticItems.Clear();
                using (IDb db = IDb.CreateInstance())
                {
                    if (db.Open())
                    {
                        List<Group> list = db.queryGroups();
                        // A repeated id makes Add throw ArgumentException, leaving only the groups
                        // added before it.
                        list.ForEach(record => staticItems.Add(record.id, record));
                    }
                }
            }
        }

        public static GroupCache Items
        {
            get
            {
                lock (lockItems)
                {
                    // The snapshot is cloned under the lock, so it is stable while Reload runs,
                    // though the Group objects are shared.
                    return (GroupCache)(staticItems.Clone());
                }
            }
        }

        public static GroupCache Search(string keyword)
        {
            GroupCache items = new GroupCache();
            Items.Each((key, item) =>
            {
                // An empty keyword matches every group, and a null one throws
                // ArgumentNullException.
                if (item.group_name.IndexOf(keyword) != -1)
                {
                    items.Add(key, item);
                }
            });
            return items;
        }

        /// <summary>
        /// The empty array is used only as the monitor object for the lock.
        /// </summary>
        static byte[] lockItems = new byte[0];
        static readonly GroupCache staticItems = new GroupCache();

        public void Each(Action<Group> action)
        {
            foreach (long key in this.Keys)
            {
                action.Invoke(this[key]);
            }
        }

        public void Each(Action<long, Group> action)
        {
            foreach (long key in this.Keys)
            {
                action.Invoke(key, this[key]);
            }
        }

        public object Clone()
        {
            // The copy is shallow: the ids are copied, but the Group references are shared.
            GroupCache cache = new GroupCache();
            foreach (long key in this.Keys)
            {
                cache.Add(key, this[key]);
            }
            return cache;
        }
    }
}
