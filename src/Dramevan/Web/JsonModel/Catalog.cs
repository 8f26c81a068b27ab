using System;
using System.Collections.Generic;

namespace Dramevan.Web.JsonModel
{
    /// <summary>
    /// A session's change date and the path and name of each of its files.
    /// </summary>
    public class Catalog
    {
        public Catalog()
        {
            PathAndFileNames = new List<string>();
        }

        public DateTime ChangeDate { get; set; }
        public List<string> PathAndFileNames { get; set; }
    }
}
