/*
 * Maps the AspNetUsers table to a synced entity holding only a user name.
 */
using Microsoft.WindowsAzure.MobileServices;

namespace DraveTo.Models
{
    [DataTable("AspNetUsers")]
    public class AspNetUser : EntityData
    {
        public AspNetUser()
        {
        }

        public string UserName { get; set; }
    }
}
