/*
 * Row of the Airlines table; besides the columns inherited from EntityData it stores an owning
 * UserId, name, founder, formation date and a difficulty string.
 */
using Microsoft.WindowsAzure.MobileServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace DraveTo.Models
{
    [DataTable("Airlines")]
    public class Airline : EntityData
    {
        public Airline()
        { }

        public string UserId { get; set; }
        public string AirlineName { get; set; }
        public string Founder { get; set; }
        public DateTime FormationDate { get; set; }
        public string Difficulty { get; set; }
    }
}
