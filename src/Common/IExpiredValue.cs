/*
 * Declares a lookup of one value by member name.
 */
namespace Common
{
    public interface IExpiredValue
    {
        object getValue(string member);
    }
}
