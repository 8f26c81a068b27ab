/*
 * Viewer kinds, with Unknown as the zero default, followed by Default and Mobile.
 */
namespace Dramevan.Web.Model
{
    public enum SimViewerType
    {
        Unknown,
        Default,
        Mobile
    }
}
