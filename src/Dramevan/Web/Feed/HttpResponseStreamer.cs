namespace Dramevan.Web.Feed
{
    /// <summary>
    /// Named only in the signatures of IStreamSource and IPlaybackSource, which nothing calls.
    /// </summary>
    public class HttpResponseStreamer
    {
    }
}
