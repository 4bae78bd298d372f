/*
 * Maps the AspNetUsers table and exposes only each user's UserName.
 */
using WelteRel.Helpers;
using Microsoft.WindowsAzure.MobileServices;

namespace WelteRel.Models
{
    [DataTable("AspNetUsers")]
    public class AspNetUser : EntityData
    {
        public string UserName { get; set; }
    
    }
}
