/*
 * One user's id and name, an element of EcoHubUsers.CourseUsers.
 */
namespace Dramevan.Web.JsonModel
{
    public class EcoHubUser
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }
}
