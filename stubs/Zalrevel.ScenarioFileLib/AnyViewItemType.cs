// Stand-in for a type of the maker's scenario file library, which can't be had here. Only
// IEventLibrary, which nothing implements or calls, names it, so it declares nothing.
namespace Zalrevel.ScenarioFileLib
{
    public class AnyViewItemType
    {
    }
}
