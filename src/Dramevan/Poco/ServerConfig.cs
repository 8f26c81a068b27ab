namespace Dramevan.Poco
{
    /// <summary>
    /// WorkingDirectory holds the sessions' folders; when empty, the pathToSaveFiles setting does.
    /// </summary>
    public class ServerConfig
    {
        public string WorkingDirectory { get; set; }
    }
}
