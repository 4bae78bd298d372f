/*
 * Base class for backend models. Id and CreatedAt map to lowercase JSON names, and the UpdatedAt
 * and Version attributes mark system columns that the mobile SDK fills in.
 */
using System;
using Newtonsoft.Json;
using Microsoft.WindowsAzure.MobileServices;


namespace WelteRel.Helpers
{

    public class EntityData
    {

        [JsonProperty(PropertyName = "id")]
        public string Id { get; set; }

        [JsonProperty(PropertyName = "createdAt")]
        public DateTimeOffset CreatedAt { get; set; }

        [UpdatedAt]
        public DateTimeOffset UpdatedAt { get; set; }

        [Version]
        public string AzureVersion { get; set; }

    }
}
