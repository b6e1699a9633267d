/// <summary>
/// An item valid from StartDate to EndDate; a null EndDate is open.
/// </summary>
public interface IDateItem
{
    DTime StartDate { get; }
    DTime EndDate { get; }
}

public interface IIdItem
{
    uint Id { get; }
}
