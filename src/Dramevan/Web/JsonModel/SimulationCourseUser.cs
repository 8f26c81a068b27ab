/*
 * One course user's id, short name and full name, with no logic.
 */
namespace Dramevan.Web.JsonModel
{
    public class SimulationCourseUser
    {
        public string id { get; set; }
        public string name { get; set; }
        public string fullName { get; set; }
    }
}
