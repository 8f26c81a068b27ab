namespace Dramevan.Web.JsonModel
{
    /// <summary>
    /// The JSON body of an error reply.
    /// </summary>
    public class WebFaultExceptionMessage
    {
        public WebFaultExceptions Id { get; set; }
        public string Message { get; set; }
        public string TextKey { get; set; }
    }
}
