/*
 * A query filter that reports whether its criteria are valid and narrows an IQueryable of T.
 */
using System.Linq;

namespace Dramevan.Web.Helpers.SearchQuery
{
    public interface ISearchQuery<T>
    {
        bool Valid();
        IQueryable<T> Search(IQueryable<T> search);
    }
}
