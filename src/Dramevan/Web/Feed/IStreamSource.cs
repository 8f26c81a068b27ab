/*
 * A source that is connected by name to an HTTP response streamer and later closed.
 */
namespace Dramevan.Web.Feed
{
    public interface IStreamSource
    {
        void Connect(string source, HttpResponseStreamer streamer);
        void Close();
    }
}
