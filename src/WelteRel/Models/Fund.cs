/*
 * Maps a fund record to the Funds table: an airline id and an integer amount.
 */
using WelteRel.Helpers;

namespace WelteRel.Models
{
    [Microsoft.WindowsAzure.MobileServices.DataTable("Funds")]
    public class Fund : EntityData
    {
        public string AirlineId { get; set; }
        public int Amount { get; set; }
    }
}
