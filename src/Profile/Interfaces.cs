/*
 * Declares item contracts: a Date, a Date with a settable DTime DateTo that can be null, and
 * arrays of indexed or unique property names.
 */
using System;

namespace Profile
{
    public interface IDateItem
    {
        DateTime Date { get; }
    }

    public interface IDateUniqueItem
    {
        DateTime Date { get; }
    }

    public interface IDateToItem : IDateUniqueItem
    {
        DTime DateTo { get; set; }
    }

    public interface IPropertyIndex
    {
        string[] IndexedProperties { get; }
    }

    public interface IPropertyUniqueIndex
    {
        string[] UniqueProperties { get; }
    }
}
