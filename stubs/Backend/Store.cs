// Stands in for the backend's database: the table rows, the accounts and the flights in
// progress, kept in one JSON file in the data folder and saved on each change.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Backend
{
    public class Store
    {
        public static readonly string[] TableNames =
        {
            "Airlines", "Planes", "UserPlanes", "Flights", "AspNetUsers",
            "AirlinePilots", "Recruitments", "Routes", "Adverts", "Funds"
        };

        public readonly object Lock = new object();

        readonly string path;
        readonly JObject data;

        public Store(string folder, string seedPath)
        {
            Directory.CreateDirectory(folder);
            path = Path.Combine(folder, "backend.json");
            data = File.Exists(path) ? Parse(File.ReadAllText(path)) : new JObject();

            foreach (var key in new[] { "tables", "users", "flightsInProgress", "endedSessions" })
            {
                if (data[key] == null)
                    data[key] = key == "tables" ? (JToken)new JObject() : new JArray();
            }
            foreach (var name in TableNames)
            {
                if (Tables[name] == null)
                    Tables[name] = new JArray();
            }

            // Seed rows fill any table the data file holds no rows for (the plane catalogue).
            if (File.Exists(seedPath))
            {
                var seed = Parse(File.ReadAllText(seedPath));
                foreach (var table in seed.Properties())
                {
                    var name = TableName(table.Name);
                    if (name == null || Rows(name).Count > 0)
                        continue;
                    foreach (JObject row in table.Value)
                        Insert(name, row);
                }
            }
            Save();
        }

        JObject Tables
        {
            get { return (JObject)data["tables"]; }
        }

        /// <summary>Accounts: id (= AspNetUsers row id), userName, email, password as sent.</summary>
        public JArray Users
        {
            get { return (JArray)data["users"]; }
        }

        public JArray InProgress
        {
            get { return (JArray)data["flightsInProgress"]; }
        }

        public JArray EndedSessions
        {
            get { return (JArray)data["endedSessions"]; }
        }

        public static JObject Parse(string json)
        {
            var reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None };
            return JObject.Load(reader);
        }

        public static string Now()
        {
            return DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
        }

        public string TableName(string name)
        {
            return TableNames.FirstOrDefault(x => string.Equals(x, name, StringComparison.OrdinalIgnoreCase));
        }

        public JArray Rows(string table)
        {
            return (JArray)Tables[table];
        }

        public JObject Find(string table, string id)
        {
            return Rows(table).OfType<JObject>().FirstOrDefault(x => (string)x["id"] == id);
        }

        /// <summary>Adds the row with an id (kept if given), createdAt, updatedAt and version.</summary>
        public JObject Insert(string table, JObject row)
        {
            if (row.Parent != null)
                row = (JObject)row.DeepClone();
            if (string.IsNullOrEmpty((string)row["id"]))
                row["id"] = Guid.NewGuid().ToString();
            var now = Now();
            row["createdAt"] = now;
            row["updatedAt"] = now;
            row["version"] = NewVersion();
            Rows(table).Add(row);
            return row;
        }

        /// <summary>Merges the given fields into the row and bumps updatedAt and version.</summary>
        public JObject Update(JObject row, JObject changes)
        {
            foreach (var p in changes.Properties())
            {
                if (p.Name == "id" || p.Name == "createdAt")
                    continue;
                row[p.Name] = p.Value.DeepClone();
            }
            row["updatedAt"] = Now();
            row["version"] = NewVersion();
            return row;
        }

        static string NewVersion()
        {
            return Convert.ToBase64String(Guid.NewGuid().ToByteArray()).Substring(0, 12);
        }

        public void Save()
        {
            var temp = path + ".tmp";
            File.WriteAllText(temp, data.ToString(Formatting.Indented));
            File.Move(temp, path, true);
        }
    }
}
