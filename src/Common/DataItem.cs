/*
 * Holds dated records that are read and written through named fields of an Sql.IdObject base, and
 * groups them for date queries. DataItem exposes Date, DateTo, owner, user and record time through
 * overridable field names, and tests its Date..DateTo span against a range. DataItemStorage files
 * one type's items by the day of Date and keeps undated ones apart. DataItemMultiStorage keeps one
 * storage per runtime type, from which StateDataItem's static lookups pick the item in force on a
 * date.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Common
{
    public class DataItemDescription
    {
        private Type type_ = null;
        private string name_ = "";
        private string description_ = "";
        private bool changable_ = true;
        private bool single_ = true;

        public DataItemDescription(Type type, string name, string description, bool changable, bool single)
        {
            type_ = type;
            name_ = name;
            description_ = description;
            changable_ = changable;
            single_ = single;
        }

        public Type Type { get { return type_; } }
        public string Name { get { return name_; } }
        public string Description { get { return description_; } }
        public bool Changable { get { return changable_; } }
        public bool Single { get { return single_; } }

    }

    public class DataItem : Sql.IdObject<DataItem>
    {
        public DataItem()
        {

        }

        public DataItem(DTime from, DTime to)
        {
            Date = from; DateTo = to;
        }

        /// <summary>
        /// These are the column names used by the property accessors below; a subclass overrides
        /// them to map the same properties onto other fields of the base record.
        /// </summary>
        protected virtual string f_time { get { return "daterecord"; } }
        protected virtual string f_user { get { return "userrecord"; } }
        protected virtual string f_owner { get { return "owner"; } }
        protected virtual string f_date { get { return "date"; } }
        protected virtual string f_dateto { get { return "dateto"; } }

        /// <summary>
        /// Date may be null: DataItemStorage treats such items as undated and keeps them apart from
        /// the dated ones.
        /// </summary>
        public DTime Date { get { return getDate(f_date); } set { set(f_date, value); } }
        public DTime DateTo { get { return getDate(f_dateto); } set { set(f_dateto, value); } }
        public uint Owner { get { return getUInt(f_owner); } set { set(f_owner, value); } }
        public uint UserRecord { get { return getUInt(f_user); } set { set(f_user, value); } }
        public DTime Time { get { return getDate(f_time); } set { set(f_time, value); } }

        /// <summary>
        /// Today's date is passed as both ends of the range, so a one-day range is checked against
        /// Date..DateTo.
        /// </summary>
        public bool Active { get { return ActiveOnDate(DateTime.Now.Date); } }
        public bool ActiveOnDate(DateTime dt)
        {
            return ActiveOnDate(dt, dt);
        }

        public bool ActiveOnDate(DateTime from, DateTime to)
        {
            return DTime.HasIntersection(from, to, Date, DateTo);
        }

        public bool ActiveOnDate(DTime from, DTime to)
        {
            return DTime.HasIntersection(from, to, Date, DateTo);
        }

        public string Interval
        {
            get
            {
                return DTime.IntervalText(Date, DateTo);
            }
        }
    }

    /// <summary>
    /// Items with a Date go into per-day lists keyed by Date.Date, so items on the same day share a
    /// list in insertion order; items without a Date go into a separate list.
    /// </summary>
    public class DataItemStorage
    {
        private SortedList<DateTime, List<DataItem>> changableItems_ = new SortedList<DateTime, List<DataItem>>();
        private List<DataItem> unchangableItems_ = new List<DataItem>();

        public void Add(DataItem t) {
            if (t.Date != null)
            {
                if (!changableItems_.ContainsKey(t.Date.Date)) changableItems_[t.Date.Date] = new List<DataItem>();
                changableItems_[t.Date.Date].Add(t);
            }
            else
            {
                unchangableItems_.Add(t);
            }
        }

        /// <summary>
        /// The bucket is found from the item's current Date, so Date must not change between Add
        /// and Remove; a day list that becomes empty stays in the keyed list.
        /// </summary>
        public void Remove(DataItem t) {
            if (t.Date != null)
            {
                if (changableItems_.ContainsKey(t.Date.Date)) changableItems_[t.Date.Date].Remove(t);
            }
            else
            {
                unchangableItems_.Remove(t);
            }
        }

        public List<DataItem> Items
        {
            get
            {
                // Result order is dated items by ascending day, with insertion order within a day,
                // then every undated item; items added for Mar 2, Mar 1, then an undated one come
                // back as Mar 1, Mar 2, undated.
                var list = new List<DataItem>();
                var keys = changableItems_.Keys.ToList();
                keys.Sort();
                foreach (var key in keys)
                {
                    foreach (var item in changableItems_[key])
                    {
                        list.Add(item);
                    }
                }
                foreach (var item in unchangableItems_)
                {
                    list.Add(item);
                }
                return list;
            }
        }


        public DataItem[] ReversedItems
        {
            get
            {
                var list = new List<DataItem>();
                // Inserting each ascending day's list at the front puts later days first, while
                // items within a day keep insertion order; undated items are left out. With days
                // Mar 1 [a, b] and Mar 2 [c] the result is c, a, b.
                foreach (var key in changableItems_.Keys)
                {
                    list.InsertRange(0, changableItems_[key]);
                }
                return list.ToArray();
            }
        }

        public DataItem FirstActiveOnDate(DateTime date)
        {
            // Any undated item wins outright: the first one is returned without checking the date,
            // before any dated item is looked at.
            if (unchangableItems_.Count > 0) return unchangableItems_[0];
            var sd = changableItems_.Keys.ToList();
            sd.Sort();
            foreach (var key in sd)
            {
                foreach (var item in changableItems_[key])
                {
                    if (item.ActiveOnDate(date)) return item;
                }
            }
            return null;
        }

        public List<DataItem> ActiveOnDate(DateTime date)
        {
            var list = new List<DataItem>();
            list.AddRange(unchangableItems_);
            var sd = changableItems_.Keys.ToList();
            sd.Sort();
            foreach (var key in sd)
            {
                foreach (var item in changableItems_[key])
                {
                    if (item.ActiveOnDate(date))
                        list.Add(item);
                }
            }
            return list;
        }
    }

    /// <summary>
    /// Maps each item's runtime type to its own DataItemStorage, so items of a subclass are filed
    /// under the subclass rather than a base type.
    /// </summary>
    public class DataItemMultiStorage : Dictionary<Type, DataItemStorage>
    {
        private Dictionary<Type, DataItemDescription> types_ = new Dictionary<Type, DataItemDescription>();

        public void AddType(DataItemDescription d)
        {
            types_[d.Type] = d;
        }

        public DataItemDescription Type(Type t)
        {
            if (types_.ContainsKey(t)) return types_[t];
            return null;
        }
        public DataItem FirstActiveOnDate(DateTime date, Type itemType)
        {
            if ((itemType != null) && ContainsKey(itemType))
            {
                return this[itemType].FirstActiveOnDate(date);
            }
            return null;
        }

        /// <summary>
        /// Unlike GetItems, this returns null rather than an empty list for a null or unknown type.
        /// </summary>
        public List<DataItem> ActiveOnDate(DateTime date, Type itemType)
        {
            if ((itemType != null) && ContainsKey(itemType))
            {
                return this[itemType].ActiveOnDate(date);
            }
            return null;
        }

        /// <summary>
        /// Keys by the day of Date, so when several items share a day only the last one in the list
        /// survives; Mar 1 a, Mar 1 b, Feb 1 c gives [c, b], or [b, c] with reverse. Every item
        /// needs a non-null Date.
        /// </summary>
        public static DataItem[] Sort(List<DataItem> list, bool reverse = false)
        {
            SortedList<DateTime, DataItem> s = new SortedList<DateTime, DataItem>();
            foreach (var item in list)
            {
                s[item.Date.Date] = item;
            }
            var values = s.Values.ToArray();
            if (reverse)
            {
                Array.Reverse(values);
            }
            return values;
        }

        public DataItem[] ReversedItems(Type itemType)
        {
            var list = new List<DataItem>();
            if ((itemType != null) && ContainsKey(itemType))
            {
                list.AddRange(this[itemType].ReversedItems);
            }
            return list.ToArray();
        }

        public List<DataItem> GetItems(Type itemType)
        {
            if ((itemType != null) && ContainsKey(itemType))
            {
                return this[itemType].Items;
            }
            return new List<DataItem>();
        }

        public List<DataItem> GetItems(Type[] itemTypes)
        {
            var list = new List<DataItem>();
            foreach (var t in itemTypes)
            {
                list.AddRange(GetItems(t));
            }
            return list;
        }

        public void ClearItems(Type t)
        {
            Remove(t);
        }

        public void AddItems(List<DataItem> items)
        {
            foreach (var item in items) AddItem(item);
        }

        public void AddItem(DataItem item)
        {
            if (item != null)
            {
                Type t = item.GetType();
                if (!ContainsKey(t))
                {
                    this[t] = new DataItemStorage();
                }
                this[t].Add(item);
            }
        }
        public void RemoveItem(DataItem item)
        {
            if (item != null)
            {
                Type t = item.GetType();
                if (ContainsKey(t))
                {
                    this[t].Remove(item);
                }
            }
        }
    }

    public abstract class StateDataItem : DataItem
    {
        protected virtual string f_state { get { return "state"; } }
        public uint State { get { return getUInt(f_state); } set { set(f_state, value); } }

        /// <summary>
        /// returns distinct item, if date is beyond all of items
        /// and not extended - null will be returned, if
        /// extended - than very first item will be returned
        /// </summary>
        public static StateDataItem DistinctItemOnDate(DateTime date, DataItemMultiStorage storage, Type type, bool extended)
        {
            // Walks items in GetItems order, which is ascending by day, and replaces the pick only
            // when a same-or-later-day item has a different State, so it keeps the first item of
            // the latest run of equal states. Jan 1 A, Feb 1 A, Mar 1 B with date Apr 15 gives Mar
            // 1 B. Every item must be a StateDataItem with a Date.
            StateDataItem item = null;
            var list = storage.GetItems(type);
            foreach (var i in list)
            {
                var ii = i as StateDataItem;
                if (ii.Date.Date > date) continue;/* its far away. skip */

                if ((item == null) || ((item.Date.Date <= ii.Date.Date) && (item.State != ii.State)))
                {
                    item = ii;
                }
            }
            // Storage order puts the earliest day first, so once nothing at or before date was
            // found, the fallback returns the earliest item.
            if (extended && (item == null) && (list.Count > 0) && (list[0].Date.Date > date))
            {
                item = list[0] as StateDataItem;
            }
            return item;
        }

        public static StateDataItem ItemOnDate(DateTime date, DataItemMultiStorage storage, Type type)
        {
            return ItemOnDate(date, storage, type, false);
        }

        public static StateDataItem[] ItemsInInterval(DateTime from, DateTime to, DataItemMultiStorage storage, Type type)
        {
            // Keeps items that start before to (exclusive), then drops those that start before the
            // latest start at or before from, so the item in force at from and all later ones
            // remain. Jan 1, Feb 1, Mar 1, Apr 1 with from Feb 15 and to Apr 1 gives Feb 1, Mar 1.
            var lst = storage.GetItems(type).Where(i => i.Date.Date < to).ToList();
            var s2 = lst.Where(s => s.Date.Date <= from).ToList();
            var lastDate = s2.Any() ? s2.Select(s => s.Date.Date).Max() as DateTime? : null;
            if (lastDate.HasValue) lst.RemoveAll(s => s.Date.Date < lastDate.Value);
            return lst.Cast<StateDataItem>().ToArray();
        }

        /// <summary>
        /// returns actual item on required date, 
        /// if date is beyond all of items
        /// and not extended - null will be returned, if
        /// extended - than very first item will be returned
        /// </summary>
        public static StateDataItem ItemOnDate(DateTime date, DataItemMultiStorage storage, Type type, bool extended)
        {
            // Sorts by the full Date value, not just the day, and takes the last item whose day is
            // at or before date; OrderBy is stable, so items with equal values keep storage order
            // and the last of them wins.
            var list = storage.GetItems(type).OrderBy(i => i.Date.Value).ToList();
            StateDataItem item = list.LastOrDefault(i => i.Date.Date <= date) as StateDataItem;
            if (extended && (item == null) && (list.Count > 0) && (list[0].Date.Date > date))
            {
                item = list[0] as StateDataItem;
            }
            return item;
        }

        public static StateDataItem ItemOnDate(uint value, DateTime date, DataItemMultiStorage storage, Type type, bool extended)
        {
            // Picks the latest item with the given State at or before date; on equal days the
            // later one in storage order wins because the test is <=.
            StateDataItem item = null;
            var list = storage.GetItems(type);
            foreach (var i in list)
            {
                var ii = i as StateDataItem;
                if (ii.Date.Date > date) continue;/* its far away. skip */
                if (ii.State != value) continue; /* unappropriate state. skip */

                if ((item == null) || (item.Date.Date <= ii.Date.Date))
                {
                    item = ii;
                }
            }
            // The extended pass looks ahead instead and picks the earliest item after date with
            // that State; on a tie the first in storage order wins because the test is strict.
            if (extended && (item == null))
            {
                foreach (var i in list)
                {
                    var ii = i as StateDataItem;
                    if (ii.Date.Date <= date) continue;/* its far away. skip */
                    if (ii.State != value) continue; /* unappropriate state. skip */

                    if ((item == null) || (item.Date.Date > ii.Date.Date))
                    {
                        item = ii;
                    }
                }
            }
            return item;
        }
    }
}
