using Microsoft.WindowsAzure.MobileServices;

namespace DraveTo.Models
{
    /// <summary>
    /// Bound to the Recruitments table. Invitations sent by an airline carry fromAirline as true.
    /// </summary>
    [DataTable("Recruitments")]
    public class Recruitment : EntityData
    {
        public string UserId { get; set; }
        public string AirlineId { get; set; }
        public bool FromAirline { get; set; }
        public bool Accepted { get; set; }
        public bool Rejected { get; set; }       
    }
}
