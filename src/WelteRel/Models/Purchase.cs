/*
 * Maps a user's product purchase to the Purchases table with purchase and expiry times.
 */
using System;
using WelteRel.Helpers;

namespace WelteRel.Models
{
    [Microsoft.WindowsAzure.MobileServices.DataTable("Purchases")]
    public class Purchase : EntityData
    {
        public string UserId { get; set; }
        public string ProductId { get; set; }
        public DateTime PurchaseDate { get; set; }
        /// <summary>
        /// Non-nullable, so an unset expiry is DateTime.MinValue rather than null.
        /// </summary>
        public DateTime ExpiryDate { get; set; }
    }
}
