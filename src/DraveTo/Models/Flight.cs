/*
 * Row of the Flights table: a flight links a user, plane and airline by string ids and records its
 * date, duration, passengers, income and score.
 */
using Microsoft.WindowsAzure.MobileServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace DraveTo.Models
{
    [DataTable("Flights")]
    public class Flight : EntityData
    {
        public Flight()
        {
        }

        public string UserId { get; set; }
        public string PlaneId { get; set; }
        public DateTime FlightDate { get; set; }
        public int Duration { get; set; }
        public int Passengers { get; set; }
        public int Income { get; set; }
        public int Score { get; set; }
        public string AirlineId { get; set; }
    }
}
