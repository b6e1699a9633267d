/*
 * Indexes date items two ways: every item goes into a flat list, and items with a StartDate are
 * also grouped under StartDate.Date in a sorted dictionary. Range queries scan the flat list,
 * while ActiveOnDate and ActiveAfterDate walk the groups, so items without a StartDate appear only
 * in Items and AllItemsOnDate. DateItemTypedStorage keeps one such store per runtime item type.
 */
using System.Collections.Generic;
using System.Linq;

public class DateItemStorage
{
    public void Add(IDateItem t)
    {
        if (t.StartDate != null)
        {
            if (!changableItems_.ContainsKey(t.StartDate.Date)) changableItems_[t.StartDate.Date] = new List<IDateItem>();
            changableItems_[t.StartDate.Date].Add(t);
        }
        // Duplicates are not checked: adding an item twice stores it twice, and each Remove takes
        // out one copy.
        allItems_.Add(t);
    }

    public void Remove(IDateItem t)
    {
        if (t.StartDate != null)
        {
            // An emptied day is dropped as a key, so ActiveAfterDate goes on to the next day that
            // holds items.
            if (changableItems_.ContainsKey(t.StartDate.Date))
            {
                changableItems_[t.StartDate.Date].Remove(t);
                if (changableItems_[t.StartDate.Date].Count == 0) changableItems_.Remove(t.StartDate.Date);
            }
        }
        allItems_.Remove(t);
    }

    public List<IDateItem> Items
    {
        get
        {
            // Returns a copy, so callers can change the list without touching the store.
            List<IDateItem> items = new List<IDateItem>();
            items.AddRange(allItems_);
            return items;
        }
    }

    /// <summary>
    /// Each item's StartDate and EndDate are tested against the from and to range with
    /// DTime.HasIntersection; every item that intersects is returned, in insertion order.
    /// </summary>
    public List<IDateItem> AllItemsOnDate(DTime from, DTime to)
    {
        List<IDateItem> items = new List<IDateItem>();
        foreach (IDateItem item in allItems_)
        {
            if (DTime.HasIntersection(from, to, item.StartDate, item.EndDate)) items.Add(item);
        }
        return items;
    }

    public List<IDateItem> AllItemsOnDate(DTime date)
    {
        return AllItemsOnDate(date, date);
    }

    public List<IDateItem> AllItemsOnDate(System.DateTime date)
    {
        return AllItemsOnDate(new DTime(date));
    }

    public List<IDateItem> AllItemsOnDate(System.DateTime from, System.DateTime to)
    {
        return AllItemsOnDate(new DTime(from), new DTime(to));
    }

    /// <summary>
    /// Results come in order of the grouping key, and within one key in insertion order.
    /// </summary>
    public List<IDateItem> ActiveOnDate(System.DateTime date)
    {
        List<IDateItem> active = new List<IDateItem>();
        List<System.DateTime> dates = changableItems_.Keys.ToList();
        dates.Sort();
        foreach (System.DateTime dt in dates)
        {
            foreach (IDateItem item in changableItems_[dt])
            {
                if (DTime.HasIntersection(date, date, item.StartDate, item.EndDate)) active.Add(item);
            }
        }
        return active;
    }

    /// <summary>
    /// Looks only at the first grouping key strictly after date and returns that key's items that
    /// intersect it, then stops. With keys for days 3 and 7 and date on day 3, day 3 is skipped as
    /// not later and day 7's items are returned. If day 7 has no intersecting item, the result is
    /// empty without looking further.
    /// </summary>
    public List<IDateItem> ActiveAfterDate(System.DateTime date)
    {
        List<IDateItem> active = new List<IDateItem>();
        List<System.DateTime> dates = changableItems_.Keys.ToList();
        dates.Sort();
        foreach (System.DateTime dt in dates)
        {
            if (dt <= date)
            {
                continue;
            }
            foreach (IDateItem item in changableItems_[dt])
            {
                if (DTime.HasIntersection(dt, dt, item.StartDate, item.EndDate)) active.Add(item);
            }
            break;
        }
        return active;
    }
    /// <summary>
    /// Sorted by key, and never left holding an empty list, because Remove drops a key once its
    /// list empties.
    /// </summary>
    SortedDictionary<System.DateTime, List<IDateItem>> changableItems_ = new SortedDictionary<System.DateTime, List<IDateItem>>();
    List<IDateItem> allItems_ = new List<IDateItem>();
}

/// <summary>
/// Keys are the runtime types from GetType, so an item is stored under its own class only, and a
/// query with a base type or an interface does not find it.
/// </summary>
public class DateItemTypedStorage : Dictionary<System.Type, DateItemStorage>
{
    public List<IDateItem> ActiveOnDate(System.DateTime date, System.Type itemType)
    {
        // A missing or null type gives an empty list.
        if (itemType != null && ContainsKey(itemType))
        {
            return this[itemType].ActiveOnDate(date);
        }
        else return new List<IDateItem>();
    }

    public List<IDateItem> ActiveAfterDate(System.DateTime date, System.Type itemType)
    {
        if (itemType != null && ContainsKey(itemType))
        {
            return this[itemType].ActiveAfterDate(date);
        }
        else return new List<IDateItem>();
    }

    public List<IDateItem> GetItems(System.Type itemType)
    {
        // An unknown or null type reads from a fresh empty store, giving an empty list.
        DateItemStorage storage = new DateItemStorage();
        if (itemType != null && ContainsKey(itemType))
        {
            storage = this[itemType];
        }
        return storage.Items;
    }

    public List<IDateItem> GetItems(System.Type[] itemTypes)
    {
        List<IDateItem> retItems = new List<IDateItem>();
        foreach(System.Type t in itemTypes)
        {
            retItems.AddRange(GetItems(t));
        }
        return retItems;
    }

    public void AddItem(IDateItem item)
    {
        if (item != null)
        {
            System.Type itemType = item.GetType();
            if (!ContainsKey(itemType))
            {
                this[itemType] = new DateItemStorage();
            }
            this[itemType].Add(item);
        }
    }

    public void RemoveItem(IDateItem item)
    {
        if (item != null)
        {
            System.Type itemType = item.GetType();
            if (ContainsKey(itemType))
            {
                this[itemType].Remove(item);
            }
        }
    }
}
