namespace Dramevan.Web.Service.Messages
{
    /// <summary>
    /// Named only in the signatures of the duplex contracts, which nothing hosts or calls.
    /// </summary>
    public class DuplexMessage
    {
    }
}
