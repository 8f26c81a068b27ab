namespace Dramevan.Shared
{
    /// <summary>
    /// The texts of the error replies that clients show.
    /// </summary>
    public static class AppResources
    {
        public static string DebriefViewerService_OnSimulationActivityErrorMessage
        {
            get { return "No simulation activity id was given and no SSX file is open."; }
        }

        public static string EcoHubUploadInternalErrorMessage
        {
            get { return "The session holds no valid EcoHub settings (Manager/ecohub.xml), so it cannot be uploaded to EcoHub."; }
        }
    }
}
