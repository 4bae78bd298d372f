// Stands in for the apps' backend server: the mobile-app tables, custom sign-in, register and
// forgot password, the older app's function-style calls and the custom APIs, on 127.0.0.1 only.
// Usage: Backend --data <folder> [--port N]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Backend
{
    public class Program
    {
        static Store store;

        public static async Task<int> Main(string[] args)
        {
            string dataFolder = null;
            int port = 0;
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--data") dataFolder = args[i + 1];
                if (args[i] == "--port") port = int.Parse(args[i + 1]);
            }
            if (string.IsNullOrEmpty(dataFolder))
            {
                Console.Error.WriteLine("usage: Backend --data <folder> [--port N]");
                return 2;
            }

            store = new Store(dataFolder, Path.Combine(AppContext.BaseDirectory, "seed.json"));

            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = new string[0], ContentRootPath = AppContext.BaseDirectory });
            builder.Logging.ClearProviders();
            builder.Logging.AddConsole(o => o.LogToStandardErrorThreshold = LogLevel.Trace);
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            builder.WebHost.UseKestrel(o => o.Listen(IPAddress.Loopback, port));
            var app = builder.Build();

            MapTables(app);
            MapAuth(app);
            MapApis(app);

            await app.StartAsync();
            var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
            var bound = new Uri(address).Port;
            Console.WriteLine("backend: listening on http://127.0.0.1:" + bound);
            Console.Out.Flush();
            await app.WaitForShutdownAsync();
            return 0;
        }

        // ---- tables (mobile-app table protocol, camelCase rows) -------------------------------

        static void MapTables(WebApplication app)
        {
            app.MapGet("/tables/{table}", (string table, HttpRequest req) =>
            {
                var name = store.TableName(table);
                if (name == null) return Error(404, "No such table");
                lock (store.Lock)
                {
                    return Json(new JArray(Query(store.Rows(name).OfType<JObject>(), req.Query)));
                }
            });

            app.MapGet("/tables/{table}/{id}", (string table, string id) =>
            {
                var name = store.TableName(table);
                if (name == null) return Error(404, "No such table");
                lock (store.Lock)
                {
                    var row = store.Find(name, id);
                    return row == null ? Error(404, "No such row") : Json(row);
                }
            });

            app.MapPost("/tables/{table}", async (string table, HttpRequest req) =>
            {
                var name = store.TableName(table);
                var body = await Body(req);
                if (name == null) return Error(404, "No such table");
                if (body == null) return Error(400, "Body must be a JSON object");
                lock (store.Lock)
                {
                    if (!string.IsNullOrEmpty((string)body["id"]) && store.Find(name, (string)body["id"]) != null)
                        return Error(409, "A row with this id already exists");
                    var row = store.Insert(name, body);
                    store.Save();
                    return Json(row, 201);
                }
            });

            // The body is applied without reading If-Match, so an outdated version never draws the
            // 412 Precondition Failed that the mobile-app table protocol returns for a version
            // mismatch.
            app.MapMethods("/tables/{table}/{id}", new[] { "PATCH" }, async (string table, string id, HttpRequest req) =>
            {
                var name = store.TableName(table);
                var body = await Body(req);
                if (name == null) return Error(404, "No such table");
                if (body == null) return Error(400, "Body must be a JSON object");
                lock (store.Lock)
                {
                    var row = store.Find(name, id);
                    if (row == null) return Error(404, "No such row");
                    store.Update(row, body);
                    store.Save();
                    return Json(row);
                }
            });

            app.MapDelete("/tables/{table}/{id}", (string table, string id) =>
            {
                var name = store.TableName(table);
                if (name == null) return Error(404, "No such table");
                lock (store.Lock)
                {
                    var row = store.Find(name, id);
                    if (row == null) return Error(404, "No such row");
                    row.Remove();
                    store.Save();
                    return Results.StatusCode(204);
                }
            });
        }

        /// <summary>
        /// Rows for a table GET. The client evaluates its own filters, so of $filter only an
        /// incremental-pull condition on updatedAt is honoured; $orderby, $skip and $top apply.
        /// </summary>
        static IEnumerable<JObject> Query(IEnumerable<JObject> rows, IQueryCollection query)
        {
            var filter = Regex.Match(query["$filter"].ToString(), @"updatedAt\s+(ge|gt)\s+(?:datetimeoffset|datetime)?'([^']+)'", RegexOptions.IgnoreCase);
            if (filter.Success)
            {
                var since = DateTimeOffset.Parse(filter.Groups[2].Value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal);
                var strict = filter.Groups[1].Value.ToLower() == "gt";
                rows = rows.Where(r =>
                {
                    var at = Date(r["updatedAt"]);
                    return at.HasValue && (strict ? at.Value > since.UtcDateTime : at.Value >= since.UtcDateTime);
                });
            }

            var orderBy = query["$orderby"].ToString();
            if (orderBy != "")
            {
                var sorted = rows.OrderBy(r => 0);
                var comparer = Comparer<JToken>.Create(CompareValues);
                foreach (var part in orderBy.Split(','))
                {
                    var words = part.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (words.Length == 0) continue;
                    var field = words[0];
                    if (words.Length > 1 && words[1].ToLower() == "desc")
                        sorted = sorted.ThenByDescending(r => r.GetValue(field, StringComparison.OrdinalIgnoreCase), comparer);
                    else
                        sorted = sorted.ThenBy(r => r.GetValue(field, StringComparison.OrdinalIgnoreCase), comparer);
                }
                rows = sorted;
            }

            // Paging happens only when it is asked for: with no $top, every matching row is
            // returned, whereas the mobile-app table service caps each response at one page.
            // $select and other query options are never read, though that service honours them.
            int n;
            if (int.TryParse(query["$skip"], out n)) rows = rows.Skip(n);
            if (int.TryParse(query["$top"], out n)) rows = rows.Take(n);
            return rows.ToList();
        }

        static int CompareValues(JToken a, JToken b)
        {
            bool aNull = a == null || a.Type == JTokenType.Null;
            bool bNull = b == null || b.Type == JTokenType.Null;
            if (aNull || bNull) return aNull == bNull ? 0 : (aNull ? -1 : 1);
            bool aNum = a.Type == JTokenType.Integer || a.Type == JTokenType.Float;
            bool bNum = b.Type == JTokenType.Integer || b.Type == JTokenType.Float;
            if (aNum && bNum) return ((double)a).CompareTo((double)b);
            return string.Compare(a.ToString(), b.ToString(), StringComparison.OrdinalIgnoreCase);
        }

        // ---- accounts ------------------------------------------------------------------------

        static void MapAuth(WebApplication app)
        {
            // Both apps sign in here through the mobile client: {"email": email or username, "password"}.
            app.MapPost("/.auth/login/custom", async (HttpRequest req) =>
            {
                var body = await Body(req);
                if (body == null) return Error(400, "Body must be a JSON object");
                var login = Str(body, "email") != "" ? Str(body, "email") : Str(body, "username");
                lock (store.Lock)
                {
                    var user = FindUser(login);
                    if (user == null || !PasswordMatches(user, Str(body, "password")))
                        return Error(401, "The email, username or password is incorrect.");
                    return Json(new JObject
                    {
                        ["authenticationToken"] = NewToken(),
                        ["user"] = new JObject { ["userId"] = user["id"] }
                    });
                }
            });

            // WelteRel: {"email","password","username"}; a refusal's body is shown to the user.
            app.MapPost("/.auth/login/register", async (HttpRequest req) =>
            {
                var body = await Body(req);
                if (body == null) return Text(400, "The registration details could not be read.");
                string email = Str(body, "email").Trim(), userName = Str(body, "username").Trim(), password = Str(body, "password");
                if (email == "" || userName == "" || password == "")
                    return Text(400, "Please enter an email, a username and a password.");
                lock (store.Lock)
                {
                    if (store.Users.Any(u => Same(Str((JObject)u, "email"), email)))
                        return Text(409, "An account with this email address already exists.");
                    if (store.Users.Any(u => Same(Str((JObject)u, "userName"), userName)))
                        return Text(409, "This username is already taken. Please choose another one.");
                    CreateUser(userName, email, password);
                    store.Save();
                    return Text(200, "Account created.");
                }
            });

            // WelteRel: {"username": email or username}.
            app.MapPost("/.auth/login/forgot", async (HttpRequest req) =>
            {
                var body = await Body(req);
                if (body == null) return Text(400, "The request could not be read.");
                lock (store.Lock)
                {
                    if (FindUser(Str(body, "username")) == null)
                        return Text(404, "No account was found for this email or username.");
                    return Text(200, "A reset link has been sent to the account's email address.");
                }
            });

            // DraveTo: {"Email","Username","Password": sha-256 hex,"Status"} -> "-1" email taken,
            // "-2" username taken, "1" created.
            app.MapPost("/api/register", async (HttpRequest req) =>
            {
                var body = await Body(req);
                if (body == null) return Text(400, "The registration details could not be read.");
                string email = Str(body, "Email").Trim(), userName = Str(body, "Username").Trim(), password = Str(body, "Password");
                if (email == "" || userName == "" || password == "")
                    return Text(400, "Missing registration details.");
                lock (store.Lock)
                {
                    if (store.Users.Any(u => Same(Str((JObject)u, "email"), email)))
                        return Text(200, "-1");
                    if (store.Users.Any(u => Same(Str((JObject)u, "userName"), userName)))
                        return Text(200, "-2");
                    CreateUser(userName, email, password);
                    store.Save();
                    return Text(200, "1");
                }
            });

            // DraveTo: {"Email","Password": sha-256 hex} -> the token as the raw body.
            app.MapPost("/api/login", async (HttpRequest req) =>
            {
                var body = await Body(req);
                if (body == null) return Text(400, "The sign-in details could not be read.");
                lock (store.Lock)
                {
                    var user = FindUser(Str(body, "Email"));
                    if (user == null || !PasswordMatches(user, Str(body, "Password")))
                        return Text(401, "The email or password is incorrect.");
                    return Text(200, NewToken());
                }
            });

            // DraveTo: {"Email": email or username} -> "-1" not found, "1" sent.
            app.MapPost("/api/forgotpassword", async (HttpRequest req) =>
            {
                var body = await Body(req);
                if (body == null) return Text(400, "The request could not be read.");
                lock (store.Lock)
                {
                    return Text(200, FindUser(Str(body, "Email")) == null ? "-1" : "1");
                }
            });
        }

        static JObject FindUser(string login)
        {
            if (string.IsNullOrEmpty(login)) return null;
            return store.Users.OfType<JObject>().FirstOrDefault(u => Same(Str(u, "email"), login) || Same(Str(u, "userName"), login));
        }

        static void CreateUser(string userName, string email, string password)
        {
            var row = store.Insert("AspNetUsers", new JObject { ["userName"] = userName });
            store.Users.Add(new JObject
            {
                ["id"] = row["id"],
                ["userName"] = userName,
                ["email"] = email,
                ["password"] = password
            });
        }

        /// <summary>
        /// Passwords are kept as they arrived: WelteRel sends them plain, DraveTo's register and
        /// api/login send a lowercase SHA-256 hex while its sign-in sends them plain.
        /// </summary>
        static bool PasswordMatches(JObject user, string sent)
        {
            var stored = Str(user, "password");
            if (sent == "" || stored == "") return false;
            return sent == stored
                || Same(Sha256Hex(sent), stored)
                || Same(Sha256Hex(stored), sent);
        }

        static string Sha256Hex(string s)
        {
            return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(s)));
        }

        /// <summary>
        /// The token is fresh random bytes that nothing stores or checks, so no route here refuses
        /// a request for a missing or expired token; the mobile-app sign-in response instead
        /// carries a signed JWT that the service can verify on later calls.
        /// </summary>
        static string NewToken()
        {
            return Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        }

        // ---- custom APIs ---------------------------------------------------------------------

        static void MapApis(WebApplication app)
        {
            app.MapGet("/api/getversion", () =>
            {
                int version;
                if (!int.TryParse(Environment.GetEnvironmentVariable("BACKEND_APP_VERSION"), out version))
                    version = 1;
                return Json(new JValue(version.ToString(CultureInfo.InvariantCulture)));
            });

            // The user's own airlines, then those the user flies for, of the asked kind.
            app.MapGet("/api/myairlines", (HttpRequest req) =>
            {
                var user = req.Query["userid"].ToString();
                var cargo = Flag(req.Query["iscargo"].ToString());
                lock (store.Lock)
                {
                    var airlines = Rows("Airlines").Where(a => IsCargo(a) == cargo).ToList();
                    var result = airlines.Where(a => Same(Str(a, "userId"), user)).ToList();
                    foreach (var pilot in Rows("AirlinePilots").Where(p => Same(Str(p, "userId"), user)))
                    {
                        var airline = airlines.FirstOrDefault(a => Str(a, "id") == Str(pilot, "airlineId"));
                        if (airline != null && !result.Contains(airline))
                            result.Add(airline);
                    }
                    return Json(new JArray(result));
                }
            });

            // Pending invitations to the user plus pending applications to the user's airline.
            app.MapGet("/api/getmsgcount", (HttpRequest req) =>
            {
                var airlineId = req.Query["airlineid"].ToString();
                var user = req.Query["userid"].ToString();
                lock (store.Lock)
                {
                    var count = Pending().Count(r => Str(r, "airlineId") != "" &&
                        ((Flag(r["fromAirline"]) && Same(Str(r, "userId"), user)) ||
                         (!Flag(r["fromAirline"]) && Str(r, "airlineId") == airlineId)));
                    return Json(new JValue(count));
                }
            });

            // Every user with the airlines they own or fly for, their flight count and average score.
            app.MapGet("/api/recruitlist", (HttpRequest req) =>
            {
                var cargo = Flag(req.Query["iscargo"].ToString());
                lock (store.Lock)
                {
                    var airlines = Rows("Airlines").Where(a => IsCargo(a) == cargo).ToList();
                    var airlineIds = new HashSet<string>(airlines.Select(a => Str(a, "id")));
                    var list = new JArray();
                    foreach (var user in Rows("AspNetUsers").OrderBy(u => Str(u, "userName"), StringComparer.OrdinalIgnoreCase))
                    {
                        var name = Str(user, "userName");
                        var names = airlines.Where(a => Same(Str(a, "userId"), name)).Select(a => Str(a, "airlineName")).ToList();
                        foreach (var pilot in Rows("AirlinePilots").Where(p => Same(Str(p, "userId"), name)))
                        {
                            var airline = airlines.FirstOrDefault(a => Str(a, "id") == Str(pilot, "airlineId"));
                            if (airline != null && !names.Contains(Str(airline, "airlineName")))
                                names.Add(Str(airline, "airlineName"));
                        }
                        var flights = Rows("Flights").Where(f => Same(Str(f, "userId"), name) && airlineIds.Contains(Str(f, "airlineId"))).ToList();
                        list.Add(new JObject
                        {
                            ["username"] = name,
                            ["airlines"] = string.Join(", ", names),
                            ["flights"] = flights.Count,
                            ["avgRating"] = AverageScore(flights)
                        });
                    }
                    return Json(list);
                }
            });

            // Per airline of the asked kind: income, flights and average score since the date
            // (device local time, "yyyy-MM-dd HH:mm").
            app.MapGet("/api/getstats", (HttpRequest req) =>
            {
                DateTime since;
                if (!DateTime.TryParseExact(req.Query["date"].ToString(), "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out since))
                    return Error(400, "date must be yyyy-MM-dd HH:mm");
                since = since.ToUniversalTime();
                var cargo = Flag(req.Query["isCargo"].ToString());
                lock (store.Lock)
                {
                    var flights = Rows("Flights").Where(f => Date(f["flightDate"]) > since).ToList();
                    var list = new JArray();
                    foreach (var airline in Rows("Airlines").Where(a => IsCargo(a) == cargo))
                    {
                        var mine = flights.Where(f => Str(f, "airlineId") == Str(airline, "id")).ToList();
                        list.Add(new JObject
                        {
                            ["airlineName"] = Str(airline, "airlineName"),
                            ["airlineFounder"] = Str(airline, "founder"),
                            ["difficulty"] = Str(airline, "difficulty"),
                            ["income"] = mine.Sum(f => Long(f["income"])),
                            ["flights"] = mine.Count,
                            ["avgRating"] = AverageScore(mine)
                        });
                    }
                    return Json(list);
                }
            });

            // Airlines of the asked kind the user neither owns nor flies for, those inviting the
            // user first (with the invitation id), each with hired pilots (owner included), 7-day
            // income and average score.
            app.MapGet("/api/airlinemsgs", (HttpRequest req) =>
            {
                var user = req.Query["userid"].ToString();
                var cargo = Flag(req.Query["isCargo"].ToString());
                lock (store.Lock)
                {
                    var invites = Pending().Where(r => Flag(r["fromAirline"]) && Same(Str(r, "userId"), user) && Str(r, "airlineId") != "").ToList();
                    var flown = Rows("AirlinePilots").Where(p => Same(Str(p, "userId"), user)).Select(p => Str(p, "airlineId")).ToList();
                    var weekAgo = DateTime.UtcNow.AddDays(-7);
                    var items = new List<JObject>();
                    foreach (var airline in Rows("Airlines").Where(a => IsCargo(a) == cargo && !Same(Str(a, "userId"), user) && !flown.Contains(Str(a, "id"))).OrderBy(a => Str(a, "airlineName"), StringComparer.OrdinalIgnoreCase))
                    {
                        var id = Str(airline, "id");
                        var invite = invites.FirstOrDefault(r => Str(r, "airlineId") == id);
                        var flights = Rows("Flights").Where(f => Str(f, "airlineId") == id).ToList();
                        items.Add(new JObject
                        {
                            ["recruitId"] = invite == null ? JValue.CreateNull() : new JValue(Str(invite, "id")),
                            ["airlineId"] = id,
                            ["airlineName"] = Str(airline, "airlineName"),
                            ["airlineFounder"] = Str(airline, "founder"),
                            ["hiredPilots"] = 1 + Rows("AirlinePilots").Count(p => Str(p, "airlineId") == id),
                            ["income7Day"] = flights.Where(f => Date(f["flightDate"]) > weekAgo).Sum(f => Long(f["income"])),
                            ["avgScore"] = AverageScore(flights)
                        });
                    }
                    return Json(new JArray(items.OrderBy(x => x["recruitId"].Type == JTokenType.Null ? 1 : 0)));
                }
            });

            // {"airlineId","username","fromAirline": "true"/"false"} -> a pending Recruitment.
            app.MapPost("/api/sendinvite", async (HttpRequest req) =>
            {
                var body = await Body(req);
                if (body == null) return Error(400, "Body must be a JSON object");
                var user = Str(body, "username");
                if (user == "") return Error(400, "username is required");
                lock (store.Lock)
                {
                    if (store.Find("Airlines", Str(body, "airlineId")) == null)
                        return Error(404, "No such airline");
                    var row = store.Insert("Recruitments", new JObject
                    {
                        ["userId"] = user,
                        ["airlineId"] = Str(body, "airlineId"),
                        ["fromAirline"] = Flag(body.GetValue("fromAirline", StringComparison.OrdinalIgnoreCase)),
                        ["accepted"] = false,
                        ["rejected"] = false
                    });
                    store.Save();
                    return Json(row);
                }
            });

            // {"inviteId","accepted": "True"/"False","rejected": "True"/"False"}; an accepted
            // invitation makes the user a pilot of the airline.
            app.MapPost("/api/updateinvite", async (HttpRequest req) =>
            {
                var body = await Body(req);
                if (body == null) return Error(400, "Body must be a JSON object");
                lock (store.Lock)
                {
                    var invite = store.Find("Recruitments", Str(body, "inviteId"));
                    if (invite == null) return Error(404, "No such invitation");
                    var accepted = Flag(body.GetValue("accepted", StringComparison.OrdinalIgnoreCase));
                    store.Update(invite, new JObject
                    {
                        ["accepted"] = accepted,
                        ["rejected"] = Flag(body.GetValue("rejected", StringComparison.OrdinalIgnoreCase))
                    });
                    string user = Str(invite, "userId"), airlineId = Str(invite, "airlineId");
                    if (accepted && !Rows("AirlinePilots").Any(p => Same(Str(p, "userId"), user) && Str(p, "airlineId") == airlineId))
                        store.Insert("AirlinePilots", new JObject { ["userId"] = user, ["airlineId"] = airlineId });
                    store.Save();
                    return Json(invite);
                }
            });

            // A flight's first post (at its start) puts it in progress; the second post for the
            // same tracking session (at its end) takes it off.
            app.MapPost("/api/flightsinprogress", async (HttpRequest req) =>
            {
                var body = await Body(req);
                if (body == null) return Error(400, "Body must be a JSON object");
                var session = Str(body, "trackingsession");
                if (session == "") return Error(400, "trackingsession is required");
                lock (store.Lock)
                {
                    var flight = store.InProgress.OfType<JObject>().FirstOrDefault(f => Str(f, "trackingSession") == session);
                    if (flight != null)
                    {
                        flight.Remove();
                        store.EndedSessions.Add(session);
                        store.Save();
                        return Json(new JObject { ["trackingSession"] = session, ["inProgress"] = false });
                    }
                    if (store.EndedSessions.Any(s => (string)s == session))
                        return Json(new JObject { ["trackingSession"] = session, ["inProgress"] = false });
                    int cargo;
                    int.TryParse(Str(body, "cargo"), out cargo);
                    flight = new JObject
                    {
                        ["id"] = session,
                        ["userId"] = Str(body, "userid"),
                        ["planeId"] = Str(body, "planeid"),
                        ["airlineId"] = Str(body, "airlineid"),
                        ["routeId"] = Str(body, "routeid"),
                        ["cargo"] = cargo,
                        ["trackingSession"] = session,
                        ["flightDate"] = Store.Now()
                    };
                    store.InProgress.Add(flight);
                    store.Save();
                    return Json(new JObject { ["trackingSession"] = session, ["inProgress"] = true });
                }
            });

            app.MapGet("/api/flightsinprogress", () =>
            {
                lock (store.Lock)
                {
                    return Json(new JArray(store.InProgress));
                }
            });
        }

        static IEnumerable<JObject> Rows(string table)
        {
            return store.Rows(table).OfType<JObject>();
        }

        static IEnumerable<JObject> Pending()
        {
            return Rows("Recruitments").Where(r => !Flag(r["accepted"]) && !Flag(r["rejected"]));
        }

        /// <summary>Whole-number mean of the scores (truncated, as the apps work it out); 0 for none.</summary>
        static int AverageScore(List<JObject> flights)
        {
            if (flights.Count == 0) return 0;
            return (int)(flights.Sum(f => Long(f["score"])) / flights.Count);
        }

        // ---- small helpers -------------------------------------------------------------------

        static async Task<JObject> Body(HttpRequest req)
        {
            string text;
            using (var reader = new StreamReader(req.Body, Encoding.UTF8))
            {
                text = await reader.ReadToEndAsync();
            }
            if (string.IsNullOrWhiteSpace(text)) return new JObject();
            try
            {
                return Store.Parse(text);
            }
            catch (JsonException)
            {
                return null;
            }
        }

        static IResult Json(JToken value, int status = 200)
        {
            return Results.Content(value.ToString(Formatting.None), "application/json", Encoding.UTF8, status);
        }

        static IResult Text(int status, string text)
        {
            return Results.Content(text, "text/plain", Encoding.UTF8, status);
        }

        static IResult Error(int status, string message)
        {
            return Json(new JObject { ["error"] = message }, status);
        }

        /// <summary>A field by name in any casing, as a string ("" when absent or null).</summary>
        static string Str(JObject o, string name)
        {
            var t = o.GetValue(name, StringComparison.OrdinalIgnoreCase);
            return t == null || t.Type == JTokenType.Null ? "" : t.ToString();
        }

        /// <summary>JSON booleans and the strings "true"/"True" count as true.</summary>
        static bool Flag(JToken t)
        {
            return t != null && t.Type != JTokenType.Null && Flag(t.ToString());
        }

        static bool Flag(string s)
        {
            bool b;
            return bool.TryParse(s, out b) && b;
        }

        static bool IsCargo(JObject airline)
        {
            return Flag(airline["isCargo"]);
        }

        static long Long(JToken t)
        {
            double d;
            if (t == null || t.Type == JTokenType.Null) return 0;
            return double.TryParse(t.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? (long)d : 0;
        }

        static DateTime? Date(JToken t)
        {
            DateTimeOffset d;
            if (t == null || t.Type == JTokenType.Null) return null;
            if (DateTimeOffset.TryParse(t.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out d))
                return d.UtcDateTime;
            return null;
        }

        static bool Same(string a, string b)
        {
            return !string.IsNullOrEmpty(a) && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }
}
