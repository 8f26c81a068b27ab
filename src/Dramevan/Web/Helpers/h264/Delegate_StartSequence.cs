/*
 * A parameterless start-of-sequence callback, declared in the h264 namespace.
 */
namespace Dramevan.Web.Helpers.h264
{
    public delegate void StartSequenceHandler();
}
