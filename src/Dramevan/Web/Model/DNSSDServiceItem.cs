namespace Dramevan.Web.Model
{
    /// <summary>
    /// Named only in the signature of IDNSSDService, which nothing calls.
    /// </summary>
    public class DNSSDServiceItem
    {
    }
}
