namespace JalteRio.Utils
{
    /// <summary>Something that shows a piece of data; setting View shows it.</summary>
    public interface IViewAble<T>
    {
        T View { set; }
    }
}
