using System;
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
            var url = Environment.GetEnvironmentVariable("BACKEND_URL") + path;
            var response = http.PostAsync(url, new StringContent(json, Encoding.UTF8, "application/json")).Result;
            return response.EnsureSuccessStatusCode().Content.ReadAsStringAsync().Result;
        }

        public static JsonElement[] Rows(string table)
        {
            var json = http.GetStringAsync(Environment.GetEnvironmentVariable("BACKEND_URL") + "/tables/" + table).Result;
            return JsonDocument.Parse(json).RootElement.EnumerateArray().ToArray();
        }

        /// <summary>A new user with a unique name, registered as the current app registers.</summary>
        public static string NewUser(string password = "secret1")
        {
            var name = "u" + Guid.NewGuid().ToString("N").Substring(0, 10);
            Post("/.auth/login/register", "{\"email\":\"" + name + "@example.com\",\"username\":\"" + name + "\",\"password\":\"" + password + "\"}");
            return name;
        }

        /// <summary>Inserts a row and returns its id.</summary>
        public static string Insert(string table, string json)
        {
            var row = Post("/tables/" + table, json);
            var start = row.IndexOf("\"id\":\"") + 6;
            return row.Substring(start, row.IndexOf('"', start) - start);
        }
    }
}
