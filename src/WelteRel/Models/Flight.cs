/*
 * One recorded flight in the Flights table. It links user, plane, airline and route by id, and
 * holds duration, load, score and income.
 */
using WelteRel.Helpers;
using Microsoft.WindowsAzure.MobileServices;
using Newtonsoft.Json;
using System;

namespace WelteRel.Models
{
    [DataTable("Flights")]
    public class Flight : EntityData
    {
        public string UserId { get; set; }
        public string PlaneId { get; set; }
        public DateTime FlightDate { get; set; }
        public int Duration { get; set; }
        public int Passengers { get; set; }
        public int Cargo { get; set; }
        [JsonProperty(PropertyName = "income")]
        public long Income { get; set; }
        public int Score { get; set; }
        public string AirlineId { get; set; }        
        public string TrackingSession { get; set; }
        /// <summary>
        /// GetRemainingFlightsForRoute counts flights by exact match on this value.
        /// </summary>
        public string RouteId { get; set; }
    }
}
