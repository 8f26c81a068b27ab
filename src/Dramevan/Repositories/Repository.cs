/*
 * Gives list-style access to one of the store's shared lists, taking the store's lock around each
 * operation so that readers, writers and Save do not overlap. Results are the stored objects
 * themselves, so changing a returned entity changes the store.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dramevan.Repositories.Interfaces;

namespace Dramevan.Repositories
{
    /// <summary>
    /// One list of the JSON store; changes reach the file when the unit of work saves.
    /// </summary>
    public class Repository<T> : IRepository<T> where T : class
    {
        private readonly List<T> _entities;
        private readonly object _sync;

        public Repository(List<T> entities, object sync)
        {
            _entities = entities;
            _sync = sync;
        }

        public IEnumerable<T> Get(Func<T, bool> filter = null, Func<IEnumerable<T>, IOrderedEnumerable<T>> orderBy = null, string includeProperties = "")
        {
            lock (_sync)
            {
                IEnumerable<T> query = _entities.Where(filter ?? (entity => true));
                // ToList inside the lock hands back a copy of the selection, so enumerating it
                // later does not race with Insert or Delete.
                return (orderBy != null ? orderBy(query) : query).ToList();
            }
        }

        public T SingleOrDefault(Func<T, bool> predicate)
        {
            lock (_sync)
            {
                // Throws if more than one entity matches.
                return _entities.SingleOrDefault(predicate);
            }
        }

        public void Insert(T entity)
        {
            lock (_sync)
            {
                _entities.Add(entity);
            }
        }

        public void Delete(T entity)
        {
            lock (_sync)
            {
                // List.Remove compares with Equals, which the shown entity classes don't override,
                // so only the stored instance itself is removed.
                _entities.Remove(entity);
            }
        }
    }
}
