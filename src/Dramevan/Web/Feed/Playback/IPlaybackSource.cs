/*
 * Contract for asynchronously requesting numbered pages of a file, written out through an HTTP
 * response streamer.
 */
using System;
using Dramevan.Web.Feed;

namespace Dramevan.Web.Feed.Playback
{
    public interface IPlaybackSource
    {
        IAsyncResult RequestPages(HttpResponseStreamer streamer, string file, int[] pageNumbers, int size, int session, string ssxPath);
    }
}
