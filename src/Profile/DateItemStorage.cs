/*
 * Indexes stored objects by the interfaces they implement so they can be found by date, id or
 * named property values. ItemTypedStorage keeps one ItemStorage per runtime type, creating it on
 * first use, and ItemStorage keeps a plain list and hands every added or removed object to five
 * indexes. Each index checks the object's interfaces itself and ignores objects lacking the one it
 * needs, so an object lands only in the indexes that fit it. The property indexes read, by
 * reflection, which property names to index and then those properties' values.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Reflection;

namespace Profile
{
    public class DateUniqueItemStorage
    {
        /// <summary>
        /// AllUnchangable leaves every end date alone; the other two set end dates from the next
        /// start date and differ only for the latest item, which LastNull clears and
        /// LastUnchangable keeps.
        /// </summary>
        public enum DateToBehavior { AllUnchangable, LastUnchangable, LastNull };

        private Type type_ = null;
        private bool dateto = false;
        /// <summary>
        /// One item per start date; Add throws on a second item with an equal date.
        /// </summary>
        private Dict_t items_ = new Dict_t();

        public DateUniqueItemStorage(Type t)
        {
            type_ = t;
            dateto = t.GetInterfaces().Contains(typeof(IDateToItem));
        }

        /// <summary>
        /// Precondition: every stored value must implement IDateToItem, or the cast in the loop
        /// throws. Each item's DateTo becomes the day before the next item's start. Example: items
        /// starting on days 1, 10 and 20 of one month get end days 9 and 19, and the day-20 item
        /// gets null under LastNull or stays as it was under LastUnchangable.
        /// </summary>
        public void AdjustDateTo(DateToBehavior type)
        {
            if (type == DateToBehavior.AllUnchangable)
                return;
            //create temporary sorted list
            var dates = new Dictionary<DateTime, IDateToItem> ();
            foreach (IDateToItem item in items_.Values)
            {
                if(item!=null) dates.Add(item.Date, item);
            }
            var dtlist = dates.Keys.ToList();
            dtlist.Sort();
            //operate
            for (int i = 0; i < dtlist.Count; i++)
            {
                var dtit = dtlist[i];
                if (i < dtlist.Count - 1)
                {
                    dates[dtit].DateTo = new DTime(dtlist[i + 1].AddDays(-1));
                }
                else if (type == DateToBehavior.LastNull)
                {
                    dates[dtit].DateTo = null;
                }
                else if (type == DateToBehavior.LastUnchangable)
                {
                }
            }
        }

        /// <summary>
        /// Keeps each item whose span, from its start date to its DateTo, meets the range from..to;
        /// items without IDateToItem pass null as the end. The dictionary is new, but the items in
        /// it are the stored instances.
        /// </summary>
        public Dict_t Get(DateTime from, DateTime to)
        {
            var dict = new Dict_t();
            var keys = items_.Keys.ToList();
            keys.Sort();
            foreach (var key in keys)
            {
                var item = items_[key] as IDateToItem;
                if (DTime.HasIntersection(from, to, new DTime(key), item == null ? null : item.DateTo))
                {
                    dict[key] = items_[key];
                }
            }
            return dict;
        }

        public class Dict_t : Dictionary<DateTime, IDateUniqueItem> { };

        public Dict_t Items
        {
            get
            {
                return items_;
            }
        }

        /// <summary>
        /// Objects whose runtime type lacks IDateUniqueItem are ignored without error.
        /// </summary>
        public void Add(object t)
        {
            if (t != null)
            {
                if (t.GetType().GetInterfaces().Contains(typeof(IDateUniqueItem)))
                {
                    var item = t as IDateUniqueItem;
                    items_.Add(item.Date, item);
                }
            }
        }

        public void Remove(object t)
        {
            if (t != null)
            {
                if (t.GetType().GetInterfaces().Contains(typeof(IDateUniqueItem)))
                {
                    var item = t as IDateUniqueItem;
                    // Removes by date alone, so the entry under item.Date goes even if it holds
                    // another instance.
                    items_.Remove(item.Date);
                }
            }
        }
    }

    /// <summary>
    /// Unlike DateUniqueItemStorage, several items may share a date; each date maps to a list in
    /// insertion order.
    /// </summary>
    public class DateItemStorage
    {
        private Type type_ = null;
        private bool dateto = false;
        private Dict_t items_ = new Dict_t();

        public DateItemStorage(Type t)
        {
            type_ = t;
            dateto = t.GetInterfaces().Contains(typeof(IDateToItem));
        }

        public class Dict_t        : Dictionary<DateTime, List<IDateItem>> { };
        public class UDict_t       : Dictionary<DateTime, IDateUniqueItem> { };

        /// <summary>
        /// Copies each matching date's list into a fresh list, so callers can change the result
        /// without touching the index; which bounds count as inside is decided by DTime.IsBetween.
        /// </summary>
        public Dict_t Get(DateTime from, DateTime to)
        {
            var dict = new Dict_t();
            foreach (var dt in items_.Keys)
            {
                if (DTime.IsBetween(dt, from, to))
                {
                    if(!dict.ContainsKey(dt)) dict[dt]=new List<IDateItem>();
                    dict[dt].AddRange(items_[dt]);
                }
            }
            return dict;
        }

        public Dict_t Items
        {
            get
            {
                return items_;
            }
        }

        public void Add(object t)
        {
            if (t != null)
            {
                if (t.GetType().GetInterfaces().Contains(typeof(IDateItem)))
                {
                    var item = t as IDateItem;
                    if (!items_.ContainsKey(item.Date)) items_[item.Date] = new List<IDateItem>();
                    items_[item.Date].Add(item);
                }
            }
        }

        public void Remove(object t)
        {
            if (t != null)
            {
                if (t.GetType().GetInterfaces().Contains(typeof(IDateItem)))
                {
                    var item = t as IDateItem;
                    // The date key stays even when its list empties, so Get and Items can report a
                    // date with an empty list.
                    if (items_.ContainsKey(item.Date)) items_[item.Date].Remove(item);
                }
            }
        }
    }

    public class IdItemStorage
    {
        private Dictionary<uint, IIdItem> items_ = new Dictionary<uint, IIdItem>();

        /// <summary>
        /// Ids must be unique: Dictionary.Add throws on a second object with an equal Id.
        /// </summary>
        public void Add(object t)
        {
            if (t != null)
            {
                if (t.GetType().GetInterfaces().Contains(typeof(IIdItem)))
                {
                    var item = t as IIdItem;
                    items_.Add(item.Id, item);
                }
            }
        }

        public void Remove(object t)
        {
            if (t != null)
            {
                if (t.GetType().GetInterfaces().Contains(typeof(IIdItem)))
                {
                    var item = t as IIdItem;
                    items_.Remove(item.Id);
                }
            }
        }
    }

    /// <summary>
    /// Non-unique index: property name maps to property value, which maps to every object holding
    /// that value. Values are compared by Equals and GetHashCode, so two boxed 5s share one list.
    /// </summary>
    public class PropertyIndexStorage
    {
        private Dict_t items_ = new Dict_t();

        public class Dict_t : Dictionary<string, Dictionary<object, List<IPropertyIndex>>> { };

        /// <summary>
        /// Precondition: the object's type must expose a public IndexedProperties property
        /// returning string[]; otherwise proIdx or idxs is null and the code throws. Names with no
        /// matching public property, and properties whose value is null, are skipped.
        /// </summary>
        public void Add(object t)
        {
            if (t != null)
            {
                if (t.GetType().GetInterfaces().Contains(typeof(IPropertyIndex)))
                {
                    var proIdx = t.GetType().GetProperty("IndexedProperties");
                    var idxs = proIdx.GetValue(t, null) as string[];
                    foreach (var name in idxs)
                    {
                        proIdx = t.GetType().GetProperty(name);
                        object value = null;
                        if(proIdx!=null) value = proIdx.GetValue(t, null);
                        if (value != null)
                        {
                            if (!items_.ContainsKey(name)) items_[name] = new Dictionary<object, List<IPropertyIndex>>();
                            if (!items_[name].ContainsKey(value)) items_[name][value] = new List<IPropertyIndex>();
                            items_[name][value].Add(t as IPropertyIndex);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Values are read again from the object's current properties, so entries are only found if
        /// those values have not changed since Add.
        /// </summary>
        public void Remove(object t)
        {
            if (t != null)
            {
                if (t.GetType().GetInterfaces().Contains(typeof(IPropertyIndex)))
                {
                    var proIdx = t.GetType().GetProperty("IndexedProperties");
                    var idxs = proIdx.GetValue(t, null) as string[];
                    foreach (var name in idxs)
                    {
                        proIdx = t.GetType().GetProperty(name);
                        object value = null;
                        if (proIdx != null) value = proIdx.GetValue(t, null);
                        if (value != null)
                        {
                            // Emptied lists and name maps are left in place.
                            if (items_.ContainsKey(name) && items_[name].ContainsKey(value)) items_[name][value].Remove(t as IPropertyIndex);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Unique index: for each property name, a value maps to exactly one object.
    /// </summary>
    public class PropertyUniqueStorage
    {
        private Dict_t items_ = new Dict_t();

        public class Dict_t : Dictionary<string, Dictionary<object, IPropertyUniqueIndex>> { };

        /// <summary>
        /// Same reflection precondition as PropertyIndexStorage, using UniqueProperties. A value
        /// another object already holds makes Dictionary.Add throw, and entries added for earlier
        /// names in this call stay.
        /// </summary>
        public void Add(object t)
        {
            if (t != null)
            {
                if (t.GetType().GetInterfaces().Contains(typeof(IPropertyUniqueIndex)))
                {
                    var proIdx = t.GetType().GetProperty("UniqueProperties");
                    var idxs = proIdx.GetValue(t, null) as string[];
                    foreach (var name in idxs)
                    {
                        proIdx = t.GetType().GetProperty(name);
                        object value = null;
                        if (proIdx != null) value = proIdx.GetValue(t, null);
                        if (value != null)
                        {
                            if (!items_.ContainsKey(name)) items_[name] = new Dictionary<object, IPropertyUniqueIndex>();
                            items_[name].Add(value, t as IPropertyUniqueIndex);
                        }
                    }
                }
            }
        }

        public void Remove(object t)
        {
            if (t != null)
            {
                if (t.GetType().GetInterfaces().Contains(typeof(IPropertyUniqueIndex)))
                {
                    var proIdx = t.GetType().GetProperty("UniqueProperties");
                    var idxs = proIdx.GetValue(t, null) as string[];
                    foreach (var name in idxs)
                    {
                        proIdx = t.GetType().GetProperty(name);
                        object value = null;
                        if (proIdx != null) value = proIdx.GetValue(t, null);
                        // Only the item's own entry is removed, not one that another item holds.
                        if (value != null && items_.ContainsKey(name) && items_[name].ContainsKey(value) && items_[name][value] == t)
                        {
                            items_[name].Remove(value);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Add fills the plain list first and then each index in turn; if an index throws on a
    /// duplicate key, the steps before it keep the object and the later indexes never see it.
    /// </summary>
    public class ItemStorage
    {
        private Type type_ = null;
        private List<object> items_ = new List<object>();

        private DateItemStorage dateItems_ = null;
        private DateUniqueItemStorage udateItems_ = null;
        private IdItemStorage idItems_ = null;
        private PropertyIndexStorage idxItems_ = null;
        private PropertyUniqueStorage uniItems_ = null;

        public ItemStorage(Type t)
        {
            type_ = t;
            dateItems_ = new DateItemStorage(t);
            udateItems_ = new DateUniqueItemStorage(t);
            idItems_ = new IdItemStorage();
            idxItems_ = new PropertyIndexStorage();
            uniItems_ = new PropertyUniqueStorage();
        }

        public List<object> Items
        {
            get
            {
                return items_;
            }
        }

        public DateItemStorage DateItems
        {
            get
            {
                return dateItems_;
            }
        }

        public DateUniqueItemStorage UniqueDateItems
        {
            get
            {
                return udateItems_;
            }
        }

        public IdItemStorage IdItems
        {
            get
            {
                return idItems_;
            }
        }
        public PropertyIndexStorage IndexedItems
        {
            get
            {
                return idxItems_;
            }
        }
        public PropertyUniqueStorage UniqueItems
        {
            get
            {
                return uniItems_;
            }
        }

        /// <summary>
        /// Null is ignored; a non-null object is offered to every index whatever its type.
        /// </summary>
        public void Add(object t)
        {
            if (t != null)
            {
                items_.Add(t);
                dateItems_.Add(t);
                udateItems_.Add(t);
                idItems_.Add(t);
                idxItems_.Add(t);
                uniItems_.Add(t);
            }
        }

        public void Remove(object t)
        {
            if (t != null)
            {
                items_.Remove(t);
                dateItems_.Remove(t);
                udateItems_.Remove(t);
                idItems_.Remove(t);
                idxItems_.Remove(t);
                uniItems_.Remove(t);
            }
        }
    }

    /// <summary>
    /// Storages are created on demand by CheckType, so Get and RemoveItem also create an empty
    /// ItemStorage for a type not seen before.
    /// </summary>
    public class ItemTypedStorage : Dictionary<Type, ItemStorage>
    {
        private void CheckType(Type itemType)
        {
            if (itemType != null && !ContainsKey(itemType))
            {
                this[itemType] = new ItemStorage(itemType);
            }
        }

        /// <summary>
        /// A null type skips creation in CheckType and then fails in the Dictionary indexer, which
        /// throws ArgumentNullException for a null key.
        /// </summary>
        public ItemStorage Get(Type itemType)
        {
            CheckType(itemType);
            return this[itemType];
        }
        /// <summary>
        /// The result lists storages in the same order as itemTypes, creating any that are missing.
        /// </summary>
        public List<ItemStorage> Get(Type[] itemTypes)
        {
            var list = new List<ItemStorage>();
            foreach (var t in itemTypes)
            {
                list.Add(Get(t));
            }
            return list;
        }

        public void AddItem(object item)
        {
            if (item != null)
            {
                // Keyed by the exact runtime type, so a subclass instance gets an ItemStorage
                // apart from its base type's.
                Type itemType = item.GetType();
                CheckType(itemType);
                this[itemType].Add(item);
            }
        }

        public void RemoveItem(object item)
        {
            if (item != null)
            {
                Type itemType = item.GetType();
                CheckType(itemType);
                this[itemType].Remove(item);
            }
        }
    }
}
