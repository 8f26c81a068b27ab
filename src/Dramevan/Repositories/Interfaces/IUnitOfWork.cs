/*
 * Gives one repository per stored entity list; Save writes the changes made through them to
 * storage together.
 */
using Dramevan.Poco;

namespace Dramevan.Repositories.Interfaces
{
    public interface IUnitOfWork
    {
        IRepository<Simulation> Simulation { get; }
        IRepository<ParticipantRole> ParticipantRole { get; }
        IRepository<ServerConfig> ServerConfig { get; }
        IRepository<SelectedLayout> SelectedLayout { get; }
        void Save();
    }
}
