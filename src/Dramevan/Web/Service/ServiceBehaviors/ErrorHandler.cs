/*
 * Turns any exception thrown by a service operation into a JSON reply with an HTTP status, and
 * logs it. WCF calls ProvideFault to build the reply and calls HandleError afterwards.
 */
using System;
using System.Net;
using System.Runtime.Serialization.Json;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Web;
using Dramevan.Web.JsonModel;
using CSharp.Library.Log;

namespace Dramevan.Web.Service.ServiceBehaviors
{
    /// <summary>
    /// Replies to a WebFaultException with its status code and its WebFaultExceptionMessage as
    /// JSON, and to any other exception with 500 and its message; each is logged.
    /// </summary>
    public class ErrorHandler : IErrorHandler
    {
        public bool HandleError(Exception error)
        {
            LoggerManager.LogException(error);
            // Returning true tells WCF the error has been handled, so it does not abort the
            // session or instance context.
            return true;
        }

        public void ProvideFault(Exception error, MessageVersion version, ref Message fault)
        {
            // Only a detail of type WebFaultExceptionMessage is recognized; a
            // WebFaultException<string>, for example, matches neither type here and becomes a 500
            // carrying its Message.
            var messageFault = error as WebFaultException<WebFaultExceptionMessage>;
            var plainFault = error as WebFaultException;
            HttpStatusCode statusCode = messageFault != null ? messageFault.StatusCode
                : plainFault != null ? plainFault.StatusCode
                : HttpStatusCode.InternalServerError;
            WebFaultExceptionMessage detail = messageFault != null ? messageFault.Detail
                : new WebFaultExceptionMessage { Id = WebFaultExceptions.ExceptionMessage, Message = error.Message };

            fault = Message.CreateMessage(version, null, detail, new DataContractJsonSerializer(typeof(WebFaultExceptionMessage)));
            // Marks the body as JSON so that the web encoder writes it as JSON rather than XML.
            fault.Properties.Add(WebBodyFormatMessageProperty.Name, new WebBodyFormatMessageProperty(WebContentFormat.Json));
            var response = new HttpResponseMessageProperty { StatusCode = statusCode };
            response.Headers[HttpResponseHeader.ContentType] = "application/json";
            fault.Properties.Add(HttpResponseMessageProperty.Name, response);
        }
    }
}
