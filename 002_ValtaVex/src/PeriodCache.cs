/*
 * Keeps a process-wide dictionary of periods keyed by id, loaded through db.getPeriods by Reload
 * under one lock. Items returns a shallow copy, which Search filters by period name.
 */
using System;
using System.Collections.Generic;

namespace ValtaVex
{
    public class PeriodCache : Dictionary<long, Period>, ICloneable
    {
        public static void Reload()
        {
            lock (lockItems)
            {
                // Clearing and refilling happen inside the lock, so readers never see a partial
                // list; a failed db.Open leaves the cache empty.
                staticItems.Clear();
                using (IDb db = IDb.CreateInstance())
                {
                    if (db.Open())
                    {
                        List<Period> list = db.getPeriods();
                        // A duplicate id throws ArgumentException, leaving only the periods added
                        // before it.
                        list.ForEach(record => staticItems.Add(record.id, record));
                    }
                }
            }
        }

        public static PeriodCache Items
        {
            get
            {
                lock (lockItems)
                {
                    // The clone is taken while holding the lock, so it cannot catch Reload
                    // halfway.
                    return (PeriodCache)(staticItems.Clone());
                }
            }
        }

        public static PeriodCache Search(string keyword)
        {
            PeriodCache items = new PeriodCache();
            Items.Each((key, item) =>
            {
                // The match is case-sensitive and culture-sensitive; an empty keyword returns
                // every period.
                if (item.name.IndexOf(keyword) != -1)
                {
                    items.Add(key, item);
                }
            });
            return items;
        }

        /// <summary>
        /// The empty array exists only to be locked on.
        /// </summary>
        static byte[] lockItems = new byte[0];
        static readonly PeriodCache staticItems = new PeriodCache();

        public void Each(Action<Period> action)
        {
            foreach (long key in this.Keys)
            {
                action.Invoke(this[key]);
            }
        }

        public void Each(Action<long, Period> action)
        {
            foreach (long key in this.Keys)
            {
                action.Invoke(key, this[key]);
            }
        }

        public object Clone()
        {
            // The copy is shallow: the ids are copied, but each Period reference is shared with
            // the source.
            PeriodCache cache = new PeriodCache();
            foreach (long key in this.Keys)
            {
                cache.Add(key, this[key]);
            }
            return cache;
        }
    }
}
