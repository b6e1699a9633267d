using System;

namespace DORLAFEN
{
    public interface IDateItem
    {
        DateTime Date { get; }
    }

    /// <summary>
    /// The history contract of the global record layer, so one history writer serves both layers.
    /// </summary>
    public interface IHistoryObject : Sql.HistoryObject
    {
    }
}
