/*
 * Parameterless callback signature for the start of a sequence.
 */
namespace Dramevan.Web.Helpers.VideoWriter
{
    public delegate void StartSequenceHandler();
}
