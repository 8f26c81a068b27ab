/*
 * Byte-sized playback-feed command codes, numbered from zero with Unknown first.
 */
namespace AvsPlayer.Feed.Playback
{
    public enum PlaybackCommands : byte
    {
        Unknown,
        ReportIndexPage,
        ReportDataPage,
        ReportEndOfStream,
        ReportNoMoreData
    }
}
