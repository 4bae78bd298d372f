/*
 * Maps a plane owned by a user and airline to the UserPlanes table, tracking purchase price, ages,
 * a crash flag and an optional current value and sale state.
 */
using Newtonsoft.Json;
using WelteRel.Helpers;

namespace WelteRel.Models
{
    [Microsoft.WindowsAzure.MobileServices.DataTable("UserPlanes")]
    public class UserPlane : EntityData
    {
        public string UserId { get; set; }
        public string PlaneId { get; set; }
        public int PurchaseVal { get; set; }
        public int PurchasedAge { get; set; }
        public int Age { get; set; }

        /// <summary>
        /// JSON name is "isCrashed".
        /// </summary>
        [JsonProperty(PropertyName = "isCrashed")]
        public bool IsCrashed { get; set; }
        /// <summary>
        /// Nullable, so a missing value stays distinct from 0 or false.
        /// </summary>
        public int? CurrentVal { get; set; }
        public bool? Sold { get; set; }
        public string AirlineId { get; set; }
    }
}
