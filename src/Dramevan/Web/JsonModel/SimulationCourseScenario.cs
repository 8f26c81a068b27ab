/*
 * One scenario's id, title and url, with no logic.
 */
namespace Dramevan.Web.JsonModel
{
    public class SimulationCourseScenario
    {
        public string id { get; set; }
        public string title { get; set; }
        public string url { get; set; }
    }
}
