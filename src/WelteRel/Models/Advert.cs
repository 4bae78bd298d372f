/*
 * Maps an advert record to the Adverts table, storing the owning airline id, an integer ad type
 * and a cost.
 */
using WelteRel.Helpers;

namespace WelteRel.Models
{
    [Microsoft.WindowsAzure.MobileServices.DataTable("Adverts")]
    public class Advert : EntityData
    {
        public string AirlineId { get; set; }
        public int AdType { get; set; }
        public int Cost { get; set; }
    }
}
