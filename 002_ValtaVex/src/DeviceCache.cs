/*
 * Keeps a process-wide dictionary of devices keyed by serial, filled from the database by Reload
 * and guarded by one lock. Readers get a copied dictionary from Items, but the Device objects
 * inside it are shared, so an UpdateState call changes what earlier copies see.
 */
using System;
using System.Collections.Generic;

namespace ValtaVex
{
    public class DeviceCache : Dictionary<string, Device>, ICloneable
    {
        public static void Reload()
        {
            // The cache is cleared and refilled under the lock, so Items never returns a
            // half-loaded cache; if db.Open fails, the cache stays empty.
            lock (lockItems)
            {
                staticItems.Clear();
                using (IDb db = IDb.CreateInstance())
                {
                    if (db.Open())
                    {
                        List<Device> list = db.queryDevices();
                        // Two records with the same serial make Add throw ArgumentException,
                        // leaving only the records added before it.
                        list.ForEach(record => staticItems.Add(record.serial, record));
                    }
                }
            }
        }

        public static DeviceCache Items
        {
            get
            {
                lock (lockItems)
                {
                    // The copy is taken under the lock, so callers can enumerate it while Reload
                    // runs.
                    return (DeviceCache)(staticItems.Clone());
                }
            }
        }

        public static DeviceCache Search(string keyword)
        {
            DeviceCache items = new DeviceCache();
            Items.Each((key, item) =>
            {
                // IndexOf uses a culture-sensitive, case-sensitive match; an empty keyword matches
                // every device, and a null one throws ArgumentNullException.
                if (item.device_name.IndexOf(keyword) != -1 || item.mac.IndexOf(keyword) != -1 || item.serial==keyword)
                {
                    items.Add(key, item);
                }
            });
            return items;
        }

        public static void UpdateState(string serial, bool online)
        {
            lock (lockItems)
            {
                // An unknown serial is ignored rather than added.
                if (staticItems.ContainsKey(serial))
                {
                    staticItems[serial].online = online;
                }
            }
        }

        /// <summary>
        /// This empty array serves only as the monitor object for lock.
        /// </summary>
        static byte[] lockItems = new byte[0];
        static readonly DeviceCache staticItems = new DeviceCache();

        public void Each(Action<Device> action)
        {
            foreach (string key in this.Keys)
            {
                // If the action adds or removes entries, the enumeration throws
                // InvalidOperationException.
                action.Invoke(this[key]);
            }
        }

        public void Each(Action<string, Device> action)
        {
            foreach (string key in this.Keys)
            {
                action.Invoke(key, this[key]);
            }
        }

        public object Clone()
        {
            // The copy is shallow: the keys are copied, but each Device reference is shared with
            // the source.
            DeviceCache cache = new DeviceCache();
            foreach (string key in this.Keys)
            {
                cache.Add(key, this[key]);
            }
            return cache;
        }
    }
}
