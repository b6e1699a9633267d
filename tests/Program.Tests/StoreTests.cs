/*
 * Tests three families of date-keyed stores, each fed hand-built items from fixed days of one
 * month. The global stores keep spans with optional start and end dates. The DORLAFEN stores keep
 * single-date items, one per date. The Profile stores file each item under its id, its date and
 * its declared property indexes. The DataItem multi-store sorts items by start and answers
 * questions about state items. Each test builds its items, adds them, then checks which items each
 * query returns and in what order, and what remains after removal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using Xunit;

namespace Program.Tests
{
    class Span : IDateItem
    {
        public string Name;
        public DTime StartDate { get; set; }
        public DTime EndDate { get; set; }
        /// <summary>
        /// A missing bound becomes a null DTime, which the stores treat as open: b, with no end, is
        /// still active on every later day.
        /// </summary>
        public Span(string name, DateTime? from, DateTime? to) { Name = name; StartDate = from.HasValue ? new DTime(from.Value) : null; EndDate = to.HasValue ? new DTime(to.Value) : null; }
    }
    /// <summary>
    /// A subclass kept only so the typed stores can show they group items by their exact runtime
    /// type.
    /// </summary>
    class OtherSpan : Span { public OtherSpan(string n, DateTime? f, DateTime? t) : base(n, f, t) { } }

    class Dated : DORLAFEN.IDateItem { public DateTime Date { get; set; } }

    /// <summary>
    /// Implements every Profile interface, so one item lands in the id, date, unique-date and
    /// property indexes at once.
    /// </summary>
    class ProfileItem : Profile.IDateItem, Profile.IDateToItem, IIdItem, Profile.IPropertyIndex, Profile.IPropertyUniqueIndex
    {
        public DateTime Date { get; set; }
        public DTime DateTo { get; set; }
        public uint Id { get; set; }
        public string Kind { get; set; }
        public string Code { get; set; }
        /// <summary>
        /// The Profile store reads these names to index items by the value of the named property,
        /// here Kind.
        /// </summary>
        public string[] IndexedProperties { get { return new[] { "Kind" }; } }
        /// <summary>
        /// Code values must be distinct within one store; a second item with Code "A" is refused
        /// below.
        /// </summary>
        public string[] UniqueProperties { get { return new[] { "Code" }; } }
    }

    /// <summary>
    /// A state item as a program declares one.
    /// </summary>
    class Status : StateDataItem
    {
        public Status(int day, uint state) { Date = new DTime(Day(day)); State = state; }
        public static DateTime Day(int d) { return new DateTime(2024, 3, d); }
    }

    public class StoreTests
    {
        /// <summary>
        /// Every test date is a day of the same month, so days compare as plain numbers.
        /// </summary>
        static DateTime D(int day) { return new DateTime(2024, 3, day); }

        [Fact]
        public void GlobalStoresFindItemsByDate()
        {
            var a = new Span("a", D(5), D(10));
            var b = new Span("b", D(1), null);
            var c = new Span("c", D(12), D(12));
            var d = new Span("d", D(12), D(20));
            var store = new DateItemStorage();
            foreach (var s in new[] { a, b, c, d }) store.Add(s);

            // Clearing the list read from Items leaves the store at four items, so Items hands out
            // a separate list each time.
            var copy = store.Items;
            copy.Clear();
            Assert.Equal(4, store.Items.Count);
            // Day 10 is a's last day and lies in b's open end; c and d only start on day 12.
            Assert.Equal(new IDateItem[] { a, b }, store.AllItemsOnDate(D(10)));
            Assert.Equal(new IDateItem[] { a, b, c, d }, store.AllItemsOnDate(D(9), D(12)));
            // Unlike the two queries above, this expects b before a: b starts on day 1 and a on
            // day 5.
            Assert.Equal(new IDateItem[] { b, a }, store.ActiveOnDate(D(7)));
            // Only items starting strictly after day 5 count, so a, which starts on day 5, is left
            // out; the next line shows the same for day 12.
            Assert.Equal(new IDateItem[] { c, d }, store.ActiveAfterDate(D(5)));
            Assert.Empty(store.ActiveAfterDate(D(12)));
            store.Remove(c);
            Assert.Equal(new IDateItem[] { b, d }, store.ActiveOnDate(D(12)));
            store.Remove(a);
            Assert.Equal(new IDateItem[] { d }, store.ActiveAfterDate(D(3)));

            var typed = new DateItemTypedStorage();
            var o = new OtherSpan("o", D(3), D(4));
            foreach (var s in new[] { a, b, o }) typed.AddItem(s);
            // OtherSpan derives from Span, yet asking for Span returns only a and b.
            Assert.Equal(new IDateItem[] { a, b }, typed.GetItems(typeof(Span)));
            Assert.Equal(new IDateItem[] { a, b, o }, typed.GetItems(new[] { typeof(Span), typeof(OtherSpan) }));
            Assert.Empty(typed.GetItems(typeof(string)));
            Assert.Equal(new IDateItem[] { o }, typed.ActiveOnDate(D(3), typeof(OtherSpan)));
            // b started on day 1, so only a starts after day 3.
            Assert.Equal(new IDateItem[] { a }, typed.ActiveAfterDate(D(3), typeof(Span)));
            typed.RemoveItem(o);
            Assert.Empty(typed.GetItems(typeof(OtherSpan)));
        }

        [Fact]
        public void DorlafenStoresKeepOneItemPerDate()
        {
            var first = new Dated { Date = D(1) };
            var fifth = new Dated { Date = D(5) };
            var twentieth = new Dated { Date = D(20) };
            var store = new DORLAFEN.DateItemStorage();
            // Items go in out of date order; the results below come back sorted by date.
            foreach (var s in new[] { twentieth, first, fifth }) store.Add(s);
            // The interval 10 to 15 holds no date, but fifth is still in force from day 5, so it
            // is returned; twentieth lies beyond the end.
            Assert.Equal(new DORLAFEN.IDateItem[] { fifth }, store.ActiveOnInterval(D(10), D(15)));
            Assert.Equal(new DORLAFEN.IDateItem[] { first, fifth }, store.ActiveOnInterval(D(1), D(15)));
            // Day 19 falls between days 5 and 20, so the latest item on or before it is fifth.
            Assert.Same(fifth, store.ActiveOnDate(D(19)));
            Assert.Null(store.ActiveOnDate(D(1).AddDays(-1)));
            Assert.Same(twentieth, store.Last());
            // A second item on day 5 is refused with ArgumentException.
            Assert.Throws<ArgumentException>(() => store.Add(new Dated { Date = D(5) }));

            var typed = new DORLAFEN.DateItemTypedStorage();
            typed.Add(first);
            typed.Add(fifth);
            Assert.Equal(new DORLAFEN.IDateItem[] { first, fifth }, typed.Items(typeof(Dated)));
            Assert.Same(fifth, typed.Last(typeof(Dated)));
            Assert.Same(first, typed.ActiveOnDate(D(3), typeof(Dated)));
            // An unknown type gives null here, while Items on the next line gives an empty list.
            Assert.Null(typed.ActiveOnInterval(D(1), D(2), typeof(string)));
            Assert.Empty(typed.Items(typeof(string)));
            typed.Remove(fifth);
            Assert.Equal(new DORLAFEN.IDateItem[] { first }, typed.ActiveOnInterval(D(1), D(30), typeof(Dated)));
        }

        [Fact]
        public void ProfileStoresFileItemsInEveryIndex()
        {
            var typed = new Profile.ItemTypedStorage();
            var one = new ProfileItem { Date = D(1), Id = 1, Kind = "k", Code = "A" };
            var two = new ProfileItem { Date = D(10), Id = 2, Kind = "k", Code = "B", DateTo = new DTime(D(25)) };
            typed.AddItem(one);
            typed.AddItem(two);
            var store = typed.Get(typeof(ProfileItem));
            Assert.Equal(new object[] { one, two }, store.Items);
            // The date index keeps a collection per date, and the unique index keeps one item per
            // date.
            Assert.Same(one, store.DateItems.Items[D(1)].Single());
            Assert.Same(two, store.UniqueDateItems.Items[D(10)]);

            var other = new Profile.ItemTypedStorage();
            other.AddItem(one);
            // Id 1 is already taken by one.
            Assert.Throws<ArgumentException>(() => other.AddItem(new ProfileItem { Date = D(11), Id = 1, Code = "C" }));
            // Code "A" is already taken, although Id 3 is new.
            Assert.Throws<ArgumentException>(() => other.AddItem(new ProfileItem { Date = D(12), Id = 3, Code = "A" }));

            var unique = store.UniqueDateItems;
            unique.AdjustDateTo(Profile.DateUniqueItemStorage.DateToBehavior.AllUnchangable);
            Assert.Null(one.DateTo);
            unique.AdjustDateTo(Profile.DateUniqueItemStorage.DateToBehavior.LastUnchangable);
            // With LastUnchangable, one gets the day before the next item's date, 10 minus 1 = day
            // 9, and the last item keeps its own day 25.
            Assert.Equal(D(9), one.DateTo.Value);
            Assert.Equal(D(25), two.DateTo.Value);
            Assert.Equal(new[] { D(1), D(10) }, unique.Get(D(5), D(12)).Keys);
            // Only two, running from day 10 to day 25, overlaps 20 to 30; one ended on day 9.
            Assert.Equal(new[] { D(10) }, unique.Get(D(20), D(30)).Keys);
            unique.AdjustDateTo(Profile.DateUniqueItemStorage.DateToBehavior.LastNull);
            // LastNull clears the last item's end, so it now reaches past day 28 as the next check
            // shows.
            Assert.Null(two.DateTo);
            Assert.Equal(new[] { D(10) }, unique.Get(D(28), D(31)).Keys);

            // The plain date index returns only day 10, although one's end, day 9, lies inside 2
            // to 10.
            Assert.Equal(new[] { D(10) }, store.DateItems.Get(D(2), D(10)).Keys);

            typed.RemoveItem(one);
            Assert.Equal(new object[] { two }, store.Items);
            // After removal, day 1 stays a key of the date index with an empty collection, while
            // the unique index drops the key.
            Assert.Empty(store.DateItems.Items[D(1)]);
            Assert.False(unique.Items.ContainsKey(D(1)));
            // Adding one back succeeds, so removal released its id and its Code.
            typed.AddItem(one);
        }

        [Fact]
        public void DataItemsByTypeAndState()
        {
            var undated = new DataItem();
            var early = new DataItem(new DTime(D(1)), new DTime(D(5)));
            var late = new DataItem(new DTime(D(3)), null);
            var store = new DataItemMultiStorage();
            store.AddItems(new List<DataItem> { late, early, undated });
            // Sorted by start date, with the undated item last.
            Assert.Equal(new[] { early, late, undated }, store.GetItems(typeof(DataItem)));
            // Here the undated item comes first; it is active on every day.
            Assert.Equal(new[] { undated, early, late }, store.ActiveOnDate(D(4), typeof(DataItem)));
            Assert.Equal(new[] { undated, late }, store.ActiveOnDate(D(6), typeof(DataItem)));
            // For a type with no items, the answer is null rather than empty.
            Assert.Null(store.ActiveOnDate(D(6), typeof(Status)));
            Assert.Same(undated, store.FirstActiveOnDate(D(6), typeof(DataItem)));
            // The reversed list leaves out the undated item.
            Assert.Equal(new[] { late, early }, store.ReversedItems(typeof(DataItem)));
            // Both ends of early's range count as active.
            Assert.True(early.ActiveOnDate(D(1)) && early.ActiveOnDate(D(5)) && !early.ActiveOnDate(D(6)));

            var s1 = new Status(1, 1);
            var s3 = new Status(3, 2);
            var s5 = new Status(5, 2);
            var s8 = new Status(8, 1);
            var again = new Status(8, 3);
            Assert.Equal(new DataItem[] { s5, s8 }, DataItemMultiStorage.Sort(new List<DataItem> { s8, s5 }));
            // With true, the newer of the two day-8 items, again, replaces s8, and the result runs
            // from newest to oldest.
            Assert.Equal(new DataItem[] { again, s5 }, DataItemMultiStorage.Sort(new List<DataItem> { s5, s8, again }, true));

            store.AddItems(new List<DataItem> { s1, s3, s5, s8 });
            // s3 is in force at day 4 and s5 falls inside; s8 on day 8 is not returned.
            Assert.Equal(new StateDataItem[] { s3, s5 }, StateDataItem.ItemsInInterval(D(4), D(8), store, typeof(Status)));
            Assert.Same(s5, StateDataItem.ItemOnDate(D(6), store, typeof(Status)));
            Assert.Null(StateDataItem.ItemOnDate(D(1).AddDays(-1), store, typeof(Status)));
            // Passing true turns a date before every item into the first item.
            Assert.Same(s1, StateDataItem.ItemOnDate(D(1).AddDays(-1), store, typeof(Status), true));
            // With a state given, the search finds the latest item with that state on or before
            // the date: s5, state 2, on day 5.
            Assert.Same(s5, StateDataItem.ItemOnDate(2, D(7), store, typeof(Status), false));
            Assert.Same(s1, StateDataItem.ItemOnDate(1, D(7), store, typeof(Status), false));
            // No state-2 item starts by day 2; passing true instead returns the next one, s3.
            Assert.Null(StateDataItem.ItemOnDate(2, D(2), store, typeof(Status), false));
            Assert.Same(s3, StateDataItem.ItemOnDate(2, D(2), store, typeof(Status), true));
            // Day 6 is in state 2. That run began with s3, since s5 only repeats state 2, so s3 is
            // returned.
            Assert.Same(s3, StateDataItem.DistinctItemOnDate(D(6), store, typeof(Status), false));
            Assert.Null(StateDataItem.DistinctItemOnDate(D(1).AddDays(-1), store, typeof(Status), false));
            Assert.Same(s1, StateDataItem.DistinctItemOnDate(D(1).AddDays(-1), store, typeof(Status), true));

            store.ClearItems(typeof(Status));
            Assert.Empty(store.GetItems(typeof(Status)));
            // Clearing Status items leaves the three plain DataItems.
            Assert.Equal(3, store.GetItems(new[] { typeof(DataItem), typeof(Status) }).Count);
        }
    }
}
