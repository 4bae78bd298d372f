/*
 * Base class for the table models: the JSON names id and createdAt map the first two properties,
 * and the client attributes mark UpdatedAt and AzureVersion as the timestamp and version system
 * columns.
 */
using Newtonsoft.Json;
using System;
using Newtonsoft.Json.Linq;
using Microsoft.WindowsAzure.MobileServices;

namespace DraveTo
{
    public class EntityData
    {
        public EntityData()
        {

        }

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
