/*
 * Airline record mapped to the Airlines table. GetMyAirlines deserializes lists of it, and IsCargo
 * is carried in JSON as isCargo.
 */
using WelteRel.Helpers;
using Microsoft.WindowsAzure.MobileServices;
using Newtonsoft.Json;
using System;

namespace WelteRel.Models
{
    [DataTable("Airlines")]
    public class Airline : EntityData
    {
        public string UserId { get; set; }        
        public string AirlineName { get; set; }
        public string Founder { get; set; }
        public DateTime FormationDate { get; set; }
        public string Difficulty { get; set; }
        [JsonProperty(PropertyName = "isCargo")]
        public bool IsCargo { get; set; }
    }
}
