/*
 * Plain settable properties with no logic: the service URLs, the chosen users and scenario, the
 * scenario paths, and whether an EcoHub session is running.
 */
using System;
using System.Collections.Generic;

namespace Dramevan.Web.JsonModel
{
    /// <summary>
    /// The EcoHub settings of a session, as Manager/ecohub.xml holds them.
    /// </summary>
    public class SimulationCourseConfiguration
    {
        public DateTime Started { get; set; }
        public string UsersURL { get; set; }
        public string ScenariosURL { get; set; }
        public string CatalogURL { get; set; }
        public string UploadURL { get; set; }
        /// <summary>
        /// No constructor creates the lists, so SelectedUsers and ScenarioPaths stay null until
        /// assigned.
        /// </summary>
        public List<SimulationCourseUser> SelectedUsers { get; set; }
        public SimulationCourseScenario Scenario { get; set; }
        public List<string> ScenarioPaths { get; set; }
        public bool IsRunningEcohubSession { get; set; }
    }
}
