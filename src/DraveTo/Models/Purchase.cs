/*
 * Row of the Purchases table recording that a user bought a product, with purchase and expiry
 * dates, plus the inherited EntityData columns.
 */
using Microsoft.WindowsAzure.MobileServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace DraveTo.Models
{
    [DataTable("Purchases")]
    public class Purchase : EntityData
    {
        public Purchase()
        {
        }

        public string UserId { get; set; }
        public string ProductId { get; set; }
        public DateTime PurchaseDate { get; set; }
        public DateTime ExpiryDate { get; set; }
    }
}
