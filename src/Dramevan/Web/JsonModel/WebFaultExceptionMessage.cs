using System.Net;
using System.ServiceModel.Web;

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

        public static WebFaultException<WebFaultExceptionMessage> Fault(HttpStatusCode statusCode, WebFaultExceptions id, string message)
        {
            return new WebFaultException<WebFaultExceptionMessage>(new WebFaultExceptionMessage { Id = id, Message = message }, statusCode);
        }
    }
}
