/*
 * CourseUsers starts as an empty list and is never null unless something assigns null.
 */
using System.Collections.Generic;

namespace Dramevan.Web.JsonModel
{
    public class EcoHubUsers
    {
        public EcoHubUsers()
        {
            CourseUsers = new List<EcoHubUser>();
        }

        public List<EcoHubUser> CourseUsers { get; set; }
    }
}
