using System;
using System.Collections.Generic;
using System.Linq;

namespace Dramevan.Repositories.Interfaces
{
    public interface IRepository<T> where T : class
    {
        /// <summary>
        /// The entities that filter accepts (all without one), in orderBy's order. The store keeps
        /// related entities inside their owner, so includeProperties loads nothing more.
        /// </summary>
        IEnumerable<T> Get(Func<T, bool> filter = null, Func<IEnumerable<T>, IOrderedEnumerable<T>> orderBy = null, string includeProperties = "");
        T SingleOrDefault(Func<T, bool> predicate);
        void Insert(T entity);
        void Delete(T entity);
    }
}
