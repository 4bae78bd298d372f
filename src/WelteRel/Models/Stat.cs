/*
 * Unmapped summary of one airline's results: name, founder, difficulty, total income, flight count
 * and average rating.
 */
using WelteRel.Helpers;
using Microsoft.WindowsAzure.MobileServices;

namespace WelteRel.Models
{
    public class Stat 
    {

        public string AirlineName { get; set; }
        public string AirlineFounder { get; set; }       
        public string Difficulty { get; set; }
        public long Income { get; set; }
        public int Flights { get; set; }
        public int AvgRating { get; set; }

    }

}
