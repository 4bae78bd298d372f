/*
 * Row of the Planes table describing one plane type: seats per class, reverse thrust and spoiler
 * flags, NewPrice, MTOW, and the integer fields Divider and Addition, on top of the EntityData
 * columns.
 */
using Microsoft.WindowsAzure.MobileServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DraveTo.Models
{
    [DataTable("Planes")]
    public class Plane : EntityData
    {
        public Plane()
        {
        }

        public string Name { get; set; }
        public int SeatsFirst { get; set; }
        public int SeatsBus { get; set; }
        public int SeatsEcon { get; set; }
        public bool HasReverseThrust { get; set; }
        public bool HasSpoiler { get; set; }
        public int NewPrice { get; set; }
        public int MTOW { get; set; }
        public int Divider { get; set; }
        public int Addition { get; set; }
    }
}
