/*
 * Pilot summary row that GetRecruitList deserializes from the recruitlist endpoint.
 */
using Microsoft.WindowsAzure.MobileServices;

namespace WelteRel.Models
{
    public class RecruitListItem
    {

        public string Username { get; set; }
        public string Airlines { get; set; }
        public int Flights { get; set; }
        public int AvgRating { get; set; }

    }

}
