/*
 * Lets something be given a view of type T through a setter.
 */
namespace JalteRio.Utils
{
    public interface IViewAble<T>
    {
        T View { set; }
    }
}
