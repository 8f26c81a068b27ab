/*
 * Binds each repository to its list in the shared JsonStore and uses the store itself as the lock,
 * so every unit of work sees and saves the same data.
 */
using Dramevan.Poco;
using Dramevan.Repositories.Interfaces;

namespace Dramevan.Repositories
{
    public class UnitOfWork : IUnitOfWork
    {
        private readonly JsonStore _store = JsonStore.Current;

        public IRepository<Simulation> Simulation
        {
            // Each access returns a new, stateless wrapper; the unit of work tracks nothing
            // itself.
            get { return new Repository<Simulation>(_store.Simulations, _store); }
        }

        public IRepository<ParticipantRole> ParticipantRole
        {
            get { return new Repository<ParticipantRole>(_store.ParticipantRoles, _store); }
        }

        public IRepository<ServerConfig> ServerConfig
        {
            get { return new Repository<ServerConfig>(_store.ServerConfigs, _store); }
        }

        public IRepository<SelectedLayout> SelectedLayout
        {
            get { return new Repository<SelectedLayout>(_store.SelectedLayouts, _store); }
        }

        public void Save()
        {
            // Writes the whole store, including changes made through other units of work.
            _store.Save();
        }
    }
}
