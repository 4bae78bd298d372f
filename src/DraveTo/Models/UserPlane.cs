/*
 * Row of the UserPlanes table: one plane held by a user in an airline, with purchase value and
 * age, current age and crash flag; CurrentVal and Sold are nullable, so a row may leave them
 * unset.
 */
using Microsoft.WindowsAzure.MobileServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DraveTo.Models
{
    [DataTable("UserPlanes")]
    public class UserPlane : EntityData
    {
        public UserPlane()
        {
        }

        public string UserId { get; set; }
        public string PlaneId { get; set; }
        public int PurchaseVal { get; set; }
        public int PurchasedAge { get; set; }
        public int Age { get; set; }
        public bool IsCrashed { get; set; }
        public int? CurrentVal { get; set; }
        public bool? Sold { get; set; }
        public string AirlineId { get; set; }
    }
}
