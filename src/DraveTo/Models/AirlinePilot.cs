/*
 * A row of the AirlinePilots table pairing a user id with an airline id.
 */
using Microsoft.WindowsAzure.MobileServices;

namespace DraveTo.Models
{
    [DataTable("AirlinePilots")]
    public class AirlinePilot : EntityData
    {
        public string UserId { get; set; }
        public string AirlineId { get; set; }
    }
}
