/*
 * Keeps date-stamped items in per-type timelines and answers which item is in force on a date or
 * over a range. DateItemStorage holds one item per date in a SortedList, and its queries walk the
 * dates in ascending order, stopping at the first date past the requested bound.
 * DateItemTypedStorage maps each item's runtime type to its own DateItemStorage, created on first
 * Add, so items of a subclass and of its base type never share a timeline.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DORLAFEN
{
    public class DateItemStorage
    {
        /// <summary>
        /// Keyed by IDateItem.Date, so each storage holds at most one item per date; Add throws on
        /// a second item with an equal date.
        /// </summary>
        private SortedList<DateTime, IDateItem> items_ = new SortedList<DateTime, IDateItem>();

        public SortedList<DateTime, IDateItem> All
        {
            get
            {
                return items_;
            }
        }

        /// <summary>
        /// Returns a new array in date order, so callers can keep it while the storage changes.
        /// </summary>
        public IDateItem[] Items
        {
            get
            {
                return items_.Values.ToArray();
            }
        }

        public void Add(IDateItem t)
        {
            items_.Add(t.Date, t);
        }

        /// <summary>
        /// Matches by date only: whatever item is stored under t.Date is removed, whether or not it
        /// is t.
        /// </summary>
        public void Remove(IDateItem t)
        {
            if (items_.ContainsKey(t.Date)) items_.Remove(t.Date);
        }

        /// <summary>
        /// Returns the item in force at from plus every item starting after from and by to, because
        /// items dated on or before from keep replacing the single list entry. Example with dates
        /// 1, 5, 10, 20, from 7, to 15: 1 is added, 5 replaces it, 10 is added, 20 stops the scan,
        /// giving [5, 10].
        /// </summary>
        public IDateItem[] ActiveOnInterval(DateTime from, DateTime to)
        {
            var list = new List<IDateItem>();
            foreach (var date in items_.Keys)
            {
                if (date > to)
                {
                    break;
                }
                if (date <= from && list.Count == 1) list[0] = items_[date];
                else list.Add(items_[date]);
            }
            return list.ToArray();
        }

        /// <summary>
        /// Returns the item with the latest date not after dt, or null if the storage is empty or
        /// every date is later.
        /// </summary>
        public IDateItem ActiveOnDate(DateTime dt)
        {
            IDateItem item = null;
            foreach (var date in items_.Keys)
            {
                if (date > dt)
                {
                    break;
                }
                item = items_[date];
            }
            return item;
        }

        public IDateItem Last()
        {
            IDateItem item = null;
            if (items_.Count > 0)
            {
                item = items_.Last().Value;
            }
            return item;
        }
    }

    public class DateItemTypedStorage : Dictionary<Type,DateItemStorage>
    {
        /// <summary>
        /// Unknown or null types give an empty array, whereas the query methods below return null.
        /// </summary>
        public IDateItem[] Items(Type itemType)
        {
            if(itemType!=null && ContainsKey(itemType))
            {
                return this[itemType].Items;
            }
            return new IDateItem[0];
        }

        public IDateItem Last(Type itemType)
        {
            if (itemType != null && ContainsKey(itemType))
            {
                return this[itemType].Last();
            }
            return null;
        }

        public IDateItem[] ActiveOnInterval(DateTime from, DateTime to, Type itemType)
        {
            if (itemType != null && ContainsKey(itemType))
            {
                return this[itemType].ActiveOnInterval(from, to);
            }
            return null;
        }

        public IDateItem ActiveOnDate(DateTime date, Type itemType)
        {
            if (itemType != null && ContainsKey(itemType))
            {
                return this[itemType].ActiveOnDate(date);
            }
            return null;
        }

        /// <summary>
        /// Files the item under item.GetType(), the exact runtime type, so lookups must pass that
        /// same type.
        /// </summary>
        public void Add(IDateItem item)
        {
            if (item != null)
            {
                var t = item.GetType();
                if (!ContainsKey(t))
                {
                    this[t] = new DateItemStorage();
                }
                this[t].Add(item);
            }
        }

        public void Remove(IDateItem item)
        {
            if (item != null)
            {
                var t = item.GetType();
                if (ContainsKey(t))
                {
                    this[t].Remove(item);
                }
            }
        }
    }
}
