namespace Utils
{
    public interface IRecord
    {
        object get(string member);
    }
}
