/*
 * Status filters; AvsWebservice.GetStatus keeps only devices with an error under ErrorsOnly.
 */
namespace Dramevan.Web.Helpers
{
    public enum FilterType
    {
        None,
        ErrorsOnly
    }
}
