/*
 * Pairs a check of whether a file name can be parsed with the parse itself.
 */
namespace Dramevan.Web.Helpers.AvsFileParser
{
    public interface IAvsFileParser
    {
        bool CanParse(string filename);
        void Parse(string filename);
    }
}
