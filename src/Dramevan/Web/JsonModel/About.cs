/*
 * A name and version pair, with no logic.
 */
namespace Dramevan.Web.JsonModel
{
    public class About
    {
        public string Name { get; set; }
        public string Version { get; set; }
    }
}
