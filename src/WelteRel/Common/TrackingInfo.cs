/*
 * Records and reads flight tracking points in Azure Table Storage, and registers flights with the
 * backend service. SaveTrackingInfo writes one TrackingEntity per aircraft state into the tracking
 * table, keyed by session. GetTrackingInfo reads a session's points back through the paging
 * extension ExecuteQueryAsync. AddTrackingSession stores a TrackingSessionEntity and then posts
 * the flight to /api/flightsinprogress, and GetActiveSessions reads that list back. Each call
 * builds its own storage account and client from Keys.AzureStorageConnection, so the calls share
 * no state.
 */
using System;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Table;
using Fds.IFAPI;
using System.Threading.Tasks;
using WelteRel.Helpers;
using System.Linq;
using System.Collections.Generic;
using RestSharp;
using Newtonsoft.Json;
using WelteRel.Models;
using System.Threading;

namespace WelteRel.Common
{
    public static class TrackingInfo
    {
        /// <summary>
        /// Being async void, it cannot be awaited by callers. Any exception, including one from a
        /// null Location, is caught and only printed.
        /// </summary>
        public static async void SaveTrackingInfo(string trackingSession, APIAircraftState response)
        {
            try
            {
                Console.WriteLine("Session Id: " + trackingSession + " \tLatitude: " + response.Location.Latitude + " \tLongitude: " + response.Location.Longitude + " \tAltitude: " + response.AltitudeAGL + " \tHeading: " + response.HeadingMagnetic + " \tSpeed: " + response.IndicatedAirspeedKts);

                //Parse the connection string and return a reference to the storage account.
                CloudStorageAccount storageAccount = CloudStorageAccount.Parse(Keys.AzureStorageConnection);

                // Create the table client.
                CloudTableClient tableClient = storageAccount.CreateCloudTableClient();

                // Get a reference to the table.
                CloudTable table = tableClient.GetTableReference("tracking");

                // The constructor stamps the RowKey from the current UtcNow ticks. Two points for
                // one session created in the same tick get the same keys, so the second Insert
                // throws and lands in the catch.
                TrackingEntity s = new TrackingEntity(trackingSession)
                {
                    Latitude = response.Location.Latitude,
                    Longitude = response.Location.Longitude,
                    Altitude = response.AltitudeAGL,
                    Heading = response.HeadingMagnetic,
                    IndicatedSpeed = response.IndicatedAirspeedKts,
                    TrueSpeed = response.TrueAirspeed
                };
                TableOperation insertOperation = TableOperation.Insert(s);

                // Execute the insert operation.
                await table.ExecuteAsync(insertOperation);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// The storage insert and the POST share one try block, so if the insert throws, the flight
        /// is never posted. It returns void, so callers cannot wait for registration to finish.
        /// </summary>
        public static async void AddTrackingSession(string trackingSession, string userId, string airlineId, Plane plane, bool cargoMode, Route route)
        {
            try
            {
                //Parse the connection string and return a reference to the storage account.
                CloudStorageAccount storageAccount = CloudStorageAccount.Parse(Keys.AzureStorageConnection);

                // Create the table client.
                CloudTableClient tableClient = storageAccount.CreateCloudTableClient();

                // Get a reference to the table.
                CloudTable table = tableClient.GetTableReference("trackingsessions");

                TrackingSessionEntity s = new TrackingSessionEntity(trackingSession)
                {
                    UserId = userId,
                    AirlineId = airlineId,
                };
                TableOperation insertOperation = TableOperation.Insert(s);

                // Execute the insert operation.
                await table.ExecuteAsync(insertOperation);

                // A null plane or route is sent as an empty id string rather than being left out.
                String planeId = "";
                if (plane != null)
                    planeId = plane.Id;
                String routeId = "";
                if (route != null)
                    routeId = route.Id;

                // The cargo flag is sent as the quoted string "1" or "0", not as a JSON boolean.
                int cargo = 0;
                if (cargoMode)
                    cargo = 1;

                //Add the session to the server
                var client = new RestClient(Keys.AzureServiceUrl + "/api/flightsinprogress");

                var request = new RestRequest(Method.POST);

                //Adds header
                request.AddHeader("content-type", "application/json");

                // Specify what you post to the API.  In our case json
                request.AddParameter("application/json", "{\"userid\":\"" + userId + "\",\"planeid\":\"" + planeId + "\",\"cargo\":\"" + cargo + "\",\n\"trackingsession\":\"" + trackingSession + "\",\n\"routeid\" : \"" + routeId + "\",\"airlineid\":\"" + airlineId + "\"}",ParameterType.RequestBody);

                // Synchronous call inside an async method; a rejected or failed post is logged.
                var res = client.Execute(request);
                if (!res.IsSuccessful)
                    Console.WriteLine("Flight in progress not registered: " + (int)res.StatusCode + " " + res.ErrorMessage);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// There is no try block here, so storage errors reach the awaiting caller. A null or empty
        /// session returns an empty list without touching storage.
        /// </summary>
        public static async Task<List<TrackingEntity>> GetTrackingInfo(string trackingSession)
        {
            var list = new List<TrackingEntity>();

            if (string.IsNullOrEmpty(trackingSession))
                return list;

            //Parse the connection string and return a reference to the storage account.
            CloudStorageAccount storageAccount = CloudStorageAccount.Parse(Keys.AzureStorageConnection);

            // Create the table client.
            CloudTableClient tableClient = storageAccount.CreateCloudTableClient();

            // Get a reference to the table.
            CloudTable table = tableClient.GetTableReference("tracking");

            // Define the query, and only select a few of the columns
            TableQuery<TrackingEntity> query = new TableQuery<TrackingEntity>()
                    .Where(TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, trackingSession));
            // Of these columns, only Latitude, Longitude and Heading match TrackingEntity
            // properties. Altitude and both speeds therefore come back as 0.
            query.SelectColumns = new List<string> { "Latitude", "Longitude", "UserId", "AirlineId", "Heading" };

            //Page through the table results one page at a time and add to list

            var rows = await table.ExecuteQueryAsync(query);


            foreach (TrackingEntity row in rows)
            {
                // Rows with Latitude 0 are dropped, including rows where the value was never
                // stored.
                if (row.Latitude != 0)
                list.Add(row);
            }

            return list;
        }

        /// <summary>
        /// Any failure, from the request to a body that is not a JSON list, is swallowed and yields
        /// an empty list. Callers cannot tell an outage apart from having no active flights.
        /// </summary>
        public static async Task<List<TrackingSessionEntity>> GetActiveSessions()
        {
            var list = new List<TrackingSessionEntity>();

            try
            {
                var client = new RestClient(Keys.AzureServiceUrl + "/api/flightsinprogress");

                var request = new RestRequest(Method.GET);

                var response = await client.ExecuteGetTaskAsync(request);

                var flights = JsonConvert.DeserializeObject<List<Models.Flight>>(response.Content);

            // A body holding the JSON literal null deserializes to null and also gives an empty
            // list.
            if (flights != null)
            {
                foreach (var f in flights)
                {
                    // The RowKey comes from the current time, not from the server record, so
                    // repeated calls give the same flight different keys.
                    list.Add(new TrackingSessionEntity(f.TrackingSession)
                    {
                        UserId = f.UserId,
                        AirlineId = f.AirlineId
                    });
                }
            }
        }
            catch
            { }
            return list;
        }

        /// <summary>
        /// Collects every segment of a query into one list, following continuation tokens until the
        /// service returns none. Cancellation is checked only after each segment; it ends the loop
        /// and returns the rows fetched so far instead of throwing. onProgress receives the same
        /// growing list after each segment. For example, a 1400-row result read in 1000-row
        /// segments is reported at sizes 1000 and then 1400.
        /// </summary>
        public static async Task<IList<T>> ExecuteQueryAsync<T>(this CloudTable table, TableQuery<T> query, CancellationToken ct = default(CancellationToken), Action<IList<T>> onProgress = null) where T : ITableEntity, new()
        {
            var items = new List<T>();
            TableContinuationToken token = null;

            do
            {
                var seg = await table.ExecuteQuerySegmentedAsync(query, token);
                token = seg.ContinuationToken;
                items.AddRange(seg);
                onProgress?.Invoke(items);
            } while (token != null && !ct.IsCancellationRequested);

            return items;
        }

    }

    public class TrackingEntity : TableEntity
    {
        public TrackingEntity(string sessionId)
        {
            this.PartitionKey = sessionId;
            // Padding the ticks to 19 digits keeps string order equal to time order. For example,
            // 638000000000000000 becomes 0638000000000000000, which sorts before any larger
            // 19-digit value.
            this.RowKey = DateTime.UtcNow.Ticks.ToString("d19");
        }

        public TrackingEntity()
        {
        }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public double Altitude { get; set; }
        public double Heading { get; set; }

        public double IndicatedSpeed { get; set; }

        public double TrueSpeed { get; set; }

    }

    public class TrackingSessionEntity : TableEntity
    {
        /// <summary>
        /// Uses the same tick-based RowKey scheme as TrackingEntity, with the session id as
        /// partition.
        /// </summary>
        public TrackingSessionEntity(string sessionId)
        {
            this.PartitionKey = sessionId;
            this.RowKey = DateTime.UtcNow.Ticks.ToString("d19");
        }

        public TrackingSessionEntity()
        {
        }
        public string UserId { get; set; }
        public string AirlineId { get; set; }

    }
}
