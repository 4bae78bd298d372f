/*
 * Maps an airline route for one plane between two ICAO airport codes to the Routes table, with a
 * frequency and an inactive switch.
 */
using WelteRel.Helpers;
using Newtonsoft.Json;

namespace WelteRel.Models
{
    [Microsoft.WindowsAzure.MobileServices.DataTable("Routes")]
    public class Route : EntityData
    {
        public string AirlineId { get; set; }
        public string PlaneId { get; set; }
        public string StartICAO { get; set; }
        public string EndICAO { get; set; }
        public int Frequency { get; set; }
        /// <summary>
        /// Sent in JSON under the name "inactive".
        /// </summary>
        [JsonProperty(PropertyName = "inactive")]
        public bool Inactive { get; set; }
    }
}
