/*
 * Carries a graph's error text to handlers of SimulationManager's ErrorMessageEvent.
 */
using System;

namespace Dramevan.Web.Helpers.CustomEventArgs
{
    public class ErrorMessageEventArgs : EventArgs
    {
        public ErrorMessageEventArgs(string message)
        {
            Message = message;
        }

        public string Message { get; private set; }
    }
}
