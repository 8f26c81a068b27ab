/*
 * Byte-sized live-feed command codes: Unknown is zero, the rest count up from one, and ReportNoop
 * is 0xff.
 */
namespace AvsPlayer.Feed.Live
{
    public enum LiveCommands : byte
    {
        Unknown = 0,
        ReportOpenMediaCompleted,
        ReportVideoSample,
        ReportAudioSample,
        ReportScriptSample,
        ReportErrorMessage,
        ReportResetVideoSource,
        ReportNoop = 0xff
    }
}
