/*
 * Aircraft type stored in the Planes table, with cabin seat counts, MaxCargo, MTOW, price and
 * equipment flags.
 */
using WelteRel.Helpers;
using Microsoft.WindowsAzure.MobileServices;
using Newtonsoft.Json;

namespace WelteRel.Models
{
    [DataTable("Planes")]
    public class Plane : EntityData
    {
        public string Name { get; set; }
        /// <summary>
        /// CalcIncomeFromPassengers scales and prices each of these three seat counts.
        /// </summary>
        public int SeatsFirst { get; set; }
        public int SeatsBus { get; set; }
        public int SeatsEcon { get; set; }
        public bool HasReverseThrust { get; set; }
        public bool HasSpoiler { get; set; }
        public int  NewPrice { get; set; }
        [JsonProperty(PropertyName = "isCargo")]
        public bool IsCargo { get; set; }
        public int MaxCargo { get; set; }
        public int MTOW { get; set; }
        public int Divider { get; set; }
        public int Addition { get; set; }
       
    }
}
