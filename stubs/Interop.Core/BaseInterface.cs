// Stand-in for a COM interface of the maker's Interop.Core library, which can't be had here. Only
// IMediaSamples, which nothing calls, names it, so it declares nothing.
namespace Interop.Core
{
    public interface BaseInterface
    {
    }
}
