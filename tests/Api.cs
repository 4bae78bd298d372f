/*
 * Blocking test helpers over one shared HttpClient: Post sends JSON to BACKEND_URL plus a path and
 * returns the reply body, the user, airline and flight helpers build their JSON by hand and post
 * it, and Get, Rows and Text read a table back.
 */
using System;
using System.Globalization;
using System.Net.Http;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace Tests
{
    /// <summary>Sets up data on the backend stand-in for a test: users and table rows.</summary>
    static class Api
    {
        static readonly HttpClient http = new HttpClient();

        public static string Post(string path, string json)
        {
            // An unset BACKEND_URL leaves only the path, a relative address that HttpClient
            // refuses because it has no base address.
            var url = Environment.GetEnvironmentVariable("BACKEND_URL") + path;
            var response = http.PostAsync(url, new StringContent(json, Encoding.UTF8, "application/json")).Result;
            // A status outside 2xx throws HttpRequestException here, failing the calling test.
            return response.EnsureSuccessStatusCode().Content.ReadAsStringAsync().Result;
        }

        public static JsonElement[] Rows(string table)
        {
            return Get("/tables/" + table);
        }

        /// <summary>A new user with a unique name, registered as the current app registers.</summary>
        public static string NewUser(string password = "secret1")
        {
            // The name is u plus ten hex digits of a new GUID, for example u3fa91c0d2e, and it
            // doubles as the local part of the email.
            var name = "u" + Guid.NewGuid().ToString("N").Substring(0, 10);
            Post("/.auth/login/register", "{\"email\":\"" + name + "@example.com\",\"username\":\"" + name + "\",\"password\":\"" + password + "\"}");
            return name;
        }

        public static JsonElement[] Get(string path)
        {
            return JsonDocument.Parse(Text(path)).RootElement.EnumerateArray().ToArray();
        }

        public static string Text(string path)
        {
            return http.GetStringAsync(Environment.GetEnvironmentVariable("BACKEND_URL") + path).Result;
        }

        public static string NewAirline(string owner, string name, bool isCargo = false)
        {
            return Insert("Airlines", "{\"userId\":\"" + owner + "\",\"airlineName\":\"" + name + "\",\"founder\":\"F " + owner
                + "\",\"difficulty\":\"MEDIUM\",\"isCargo\":" + (isCargo ? "true" : "false") + "}");
        }

        /// <summary>A flown flight of the airline, dated hoursAgo before now.</summary>
        public static void Flight(string airlineId, string user, double hoursAgo, long income, int score)
        {
            // Dates are UTC in ISO form with a trailing Z.
            var date = DateTime.UtcNow.AddHours(-hoursAgo).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
            Insert("Flights", "{\"airlineId\":\"" + airlineId + "\",\"userId\":\"" + user + "\",\"flightDate\":\"" + date
                + "\",\"income\":" + income + ",\"score\":" + score + "}");
        }

        /// <summary>Inserts a row and returns its id.</summary>
        public static string Insert(string table, string json)
        {
            var row = Post("/tables/" + table, json);
            // Takes the first "id":" in the reply and reads up to the next quote: from
            // {"id":"a7","x":1} it returns a7.
            var start = row.IndexOf("\"id\":\"") + 6;
            return row.Substring(start, row.IndexOf('"', start) - start);
        }
    }
}
