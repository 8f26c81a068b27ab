namespace Avs.Storage
{
    /// <summary>
    /// Named only in the signatures of the DeliverSample delegates, which nothing raises.
    /// </summary>
    public class Sample
    {
    }
}
