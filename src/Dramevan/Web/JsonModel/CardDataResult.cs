using System.Collections.Generic;

namespace Dramevan.Web.JsonModel
{
    /// <summary>
    /// The CPR card files imported into the active session, or why none were.
    /// </summary>
    public class CardDataResult
    {
        public CardDataResult()
        {
            ImportedFiles = new List<string>();
        }

        public List<string> ImportedFiles { get; set; }
        public string Message { get; set; }
    }
}
