/*
 * Static helpers for rating-based loads, income and resale prices, and for great-circle distance,
 * which is used to test whether a position lies near an airport from an Android asset file. They
 * also save routes through AzureService and make HTTP calls to the backend for airlines, recruits
 * and invites, plus one outgoing mail request. The methods share no state, and each call builds
 * its own client or reader. IsUserAtAirport depends on DistanceBetweenLocations and its private
 * degree and radian converters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using WelteRel.Models;
using RestSharp;
using Newtonsoft.Json;
using System.Net;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using Android.Content;
using Android.Net;
using Uri = System.Uri;

namespace WelteRel.Helpers
{
    public static class CommonHelper 
    {

        /// <summary>
        /// Scales capacity by airlineRating read as a percentage. Convert.ToInt32 rounds halves to
        /// even, so rating 85 with 150 seats gives 127.5, returned as 128. Rating 100 returns
        /// totSeats unchanged.
        /// </summary>
        public static int CalcPassengersFromRating(Plane plane, int airlineRating, int totSeats)
        {
            var multiplier = airlineRating / 100.0;
            return Convert.ToInt32(totSeats * multiplier);
        }


        /// <summary>
        /// Uses the same percentage scaling as CalcPassengersFromRating, applied to maxCargo:
        /// rating 50 with 40,000 gives 20,000.
        /// </summary>
        public static int CalcCargoFromRating(Plane plane, int airlineRating, int maxCargo)
        {
            var multiplier = airlineRating / 100.0;
            return Convert.ToInt32(maxCargo * multiplier);
        }

        /// <summary>
        /// A null or empty routeId inserts a new route with a fresh GUID. Otherwise the existing
        /// route is looked up and updated in place. Start and end codes are uppercased and trimmed
        /// on both paths, so a null start or end throws. Returns null when routeId matches no row.
        /// </summary>
        public static async Task<Route> SaveRoute(AzureService azure, string airlineId, string routeId, string start, string end, int frequency, string planeId)
        {

            if (string.IsNullOrEmpty(routeId))
            {

                return await azure.AddRoute(new Route()
                {
                    Id = Guid.NewGuid().ToString(),
                    PlaneId = planeId,
                    AirlineId = airlineId,
                    EndICAO = end.ToUpper().Trim(),
                    StartICAO = start.ToUpper().Trim(),
                    Frequency = frequency
                });
            }

            // The query runs against the service table, and only the first returned row is
            // updated.
            var results = await azure.routesTable.Where(x => x.Id == routeId).ToListAsync();

            if (results.Count() > 0)
            {
                var route = results[0];
                route.StartICAO = start.ToUpper().Trim();
                route.EndICAO = end.ToUpper().Trim();
                route.Frequency = frequency;
                route.PlaneId = planeId;

                return await azure.UpdateRoute(route);
            }

            return null;

        }

        /// <summary>
        /// Counts flights in the list whose RouteId equals routeId and subtracts that count from
        /// frequency. Frequency 7 with 3 matching flights gives 4, and more flights than frequency
        /// gives a negative result. Nothing is awaited, so the task completes synchronously.
        /// </summary>
        public static async Task<int> GetRemainingFlightsForRoute(string routeId, int frequency, List<Flight> flightsList)
        {

            int trackedflights = 0;

            foreach (var f in flightsList)
            {
                if (f.RouteId == routeId) trackedflights = trackedflights + 1;
            }

            return frequency - trackedflights;

        }

        /// <summary>
        /// Applies the spherical law of cosines to degree inputs. The central angle is converted
        /// back to degrees, multiplied by 60 nautical miles per degree, then by 1.1515 to give
        /// statute miles. 'K' converts to kilometres and 'N' to nautical miles; any other unit,
        /// such as the 'M' that IsUserAtAirport passes, leaves statute miles. One degree of arc
        /// gives 69.09 miles, or about 111.19 km.
        /// </summary>
        public static double DistanceBetweenLocations(double lat1, double lon1, double lat2, double lon2, char unit)
        {
            double theta = lon1 - lon2;
            double dist = Math.Sin(deg2rad(lat1)) * Math.Sin(deg2rad(lat2)) + Math.Cos(deg2rad(lat1)) * Math.Cos(deg2rad(lat2)) * Math.Cos(deg2rad(theta));
            // Rounding can push the cosine just above 1 for the same point, where Acos gives NaN.
            dist = Math.Acos(Math.Min(1, dist));
            dist = rad2deg(dist);
            dist = dist * 60 * 1.1515;
            if (unit == 'K')
            {
                dist = dist * 1.609344;
            }
            else if (unit == 'N')
            {
                dist = dist * 0.8684;
            }
            return (dist);
        }

        static double deg2rad(double deg)
        {
            return (deg * Math.PI / 180.0);
        }

        static double rad2deg(double rad)
        {
            return (rad / Math.PI * 180.0);
        }

        /// <summary>
        /// The format uses only the hours component (0 to 23), so whole days are dropped. 90 gives
        /// "01:30", and 1500 minutes (25 hours) gives "01:00".
        /// </summary>
        public static string MinsToHoursAndMins(int mins)
        {

            TimeSpan time = TimeSpan.FromMinutes(mins);
            return time.ToString(@"hh\:mm");
        }

        /// <summary>
        /// Scans the airports.csv asset line by line for rows whose fifth column exactly equals
        /// icaoToCheck, case-sensitively. Latitude and longitude come from the sixth and seventh
        /// columns, parsed with invariant culture. Returns true as soon as one matching row with
        /// both coordinates lies under 5 statute miles away. Rows with empty coordinates, or
        /// farther away, are skipped and the scan continues.
        /// </summary>
        public static bool IsUserAtAirport(string icaoToCheck, double latitude, double longitude, object androidContext = null )
        {
            bool atAirport = false;

            try
            {

                StreamReader airportList = null;

                // androidContext must be an Android Context; null or any other type throws here,
                // and the catch turns that into false.
                airportList = new StreamReader(((Context)androidContext).Assets.Open("airports.csv"));

                using (airportList)
                {
                    while (!airportList.EndOfStream)
                    {
                        var airportRow = airportList.ReadLine();
                        var values = airportRow.Split(',');

                        var icao = values[4];

                        if (icao == icaoToCheck)
                        {

                            var lat = values[5];
                            var longstr = values[6];

                            if (lat != "" && longstr != "")
                            {

                                var latitudeAirport = double.Parse(lat, System.Globalization.CultureInfo.InvariantCulture);
                                var longitudeAirport = double.Parse(longstr, System.Globalization.CultureInfo.InvariantCulture);

                                double distanceFromAirport = DistanceBetweenLocations(latitude, longitude, latitudeAirport, longitudeAirport, 'M');

                                if (distanceFromAirport < 5)
                                {
                                    atAirport = true;
                                    break;
                                }
                            }
                        }
                    }
                }

            }
            catch { };

            // Any failure, including a missing asset, a row with too few columns or an unparseable
            // number, returns false instead of throwing.
            return atAirport;
        }

        /// <summary>
        /// Passengers divided by totSeats gives a load factor, which is applied to each cabin's
        /// seats and rounded per class. Each class is priced per seat per unit of timeFlown (first
        /// 15, business 10, economy 5), and the classes are summed and multiplied by 50. Example:
        /// 10/20/100 seats, 130 total and 65 passengers give factor 0.5, so 5x15 + 10x10 + 50x5 =
        /// 425. timeFlown 2 makes 850, and x50 gives 42,500. A totSeats of zero makes the factor
        /// infinite or NaN, and Convert.ToInt32 then throws OverflowException for any cabin with
        /// seats.
        /// </summary>
        public static long CalcIncomeFromPassengers(Plane plane, int passengers, int totSeats, int timeFlown)
        {

            long income = 0; 

            double multiplier = passengers / (totSeats*1.0);

            if (plane.SeatsFirst > 0)
            {
                int pricePerSeatPerHour = 15;

                int passPerClass = Convert.ToInt32(plane.SeatsFirst * multiplier);

                income = income + (passPerClass * pricePerSeatPerHour * timeFlown);
            }

            if (plane.SeatsBus > 0)
            {
                int pricePerSeatPerHour = 10;

                int passPerClass = Convert.ToInt32(plane.SeatsBus * multiplier);

                income = income + (passPerClass * pricePerSeatPerHour * timeFlown);
            }

            if (plane.SeatsEcon > 0)
            {
                int pricePerSeatPerHour = 5;

                int passPerClass = Convert.ToInt32(plane.SeatsEcon * multiplier);

                income = income + (passPerClass * pricePerSeatPerHour * timeFlown);
            }

            income = income * 50;

            return income;

        }

        /// <summary>
        /// The factor times maxCargo recovers cargo after rounding, so income is cargo x 0.01 x
        /// timeFlown, truncated to long, then x50. Cargo 20,000 over 3 gives 600, then 30,000. A
        /// maxCargo of zero or less skips the sum and returns 0.
        /// </summary>
        public static long CalcIncomeFromCargo(Plane plane, int cargo, int maxCargo, int timeFlown)
        {

            long income = 0;

            double multiplier = cargo / (maxCargo * 1.0);

            if (maxCargo > 0)
            {
                double pricePerPoundPerHour = 0.01;

                int cargoOnFlight = Convert.ToInt32(maxCargo * multiplier);

                income = income + (long)(cargoOnFlight * pricePerPoundPerHour * timeFlown);
            }

            income = income * 50;

            return income;

        }

        /// <summary>
        /// Makes a blocking GET to the myairlines endpoint. The username is URL-escaped, and
        /// iscargo is sent as lowercase "true" or "false". Errors are not caught, and the body is
        /// deserialized whatever the status code.
        /// </summary>
        public static List<Airline> GetMyAirlines(bool isCargo, string username)
        {

            string onlyCargo = "false";

            if (isCargo) onlyCargo = "true";

            var client = new RestClient(Keys.AzureServiceUrl + "/api/myairlines?userid=" + Uri.EscapeDataString(username) + "&iscargo="+onlyCargo);
            var request = new RestRequest(Method.GET);
            request.AddHeader("cache-control", "no-cache");
            request.AddHeader("content-type", "application/json");

            IRestResponse response = client.Execute(request);
            return JsonConvert.DeserializeObject<List<Airline>>(response.Content);
        }

        public static List<RecruitListItem> GetRecruitList(bool cargoMode)
        {

            var recruitmentList = new List<RecruitListItem>();

            try
            {


                // The bool is concatenated directly, so iscargo arrives as "True" or "False".
                var client = new RestClient(Keys.AzureServiceUrl + "/api/recruitlist?iscargo="+cargoMode);
                var request = new RestRequest(Method.GET);
                request.AddHeader("cache-control", "no-cache");
                request.AddHeader("content-type", "application/json");

                IRestResponse response = client.Execute(request);
                recruitmentList = JsonConvert.DeserializeObject<List<RecruitListItem>>(response.Content);


            }
            catch { };

            // Stays an empty list if the request or deserialization throws.
            return recruitmentList;
        }

        /// <summary>
        /// True only once the response body has been read. Any exception, including the
        /// WebException GetResponseAsync raises for an error status, gives false.
        /// </summary>
        public static async Task<bool> SendInviteFromAirline(string airlineId, string username)
        {
            bool success = false;
            try
            {

                var url = Keys.AzureServiceUrl + "/api/sendinvite";

                var httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
                httpWebRequest.ContentType = "application/json";
                httpWebRequest.Method = "POST";

                using (var streamWriter = new StreamWriter(await httpWebRequest.GetRequestStreamAsync()))
                {

                    // fromAirline is sent as the string "true", not a JSON boolean.
                    var json = JsonConvert.SerializeObject(new
                    {
                        airlineId = airlineId,
                        username = username,
                        fromAirline = "true"
                    });

                    streamWriter.Write(json);
                    streamWriter.Flush();
                    streamWriter.Close();

                }

                var httpResponse = (HttpWebResponse)await httpWebRequest.GetResponseAsync();

                using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                {
                    // The body is read and then discarded; success depends only on reaching this
                    // point without an exception.
                    var result = streamReader.ReadToEnd();
                }

                success = true;

            }
            catch (System.Exception ex)
            {

                success = false;
            }

            return success;
        }

        /// <summary>
        /// Keeps only the digits of original and negates them when the second character is '-'.
        /// "$-1,234" gives -1234 and "$1,234" gives 1234, while "-1234" gives 1234 because its
        /// minus is first. A string with no digits, or more than a long can hold, makes long.Parse
        /// throw.
        /// </summary>
        public static long StripCurrency(string original)
        {

            string currency = new string(original.Where(c => Char.IsDigit(c)).ToArray());

            if (original.Length > 1 && original[1] == '-')
                currency = "-" + currency;

            return long.Parse(currency);

        }

        /// <summary>
        /// A crashed plane is always priced at 50,000. Otherwise the price falls linearly over a
        /// 20,000-hour span: 5,000 hours on a 1,000,000 plane gives a factor of 0.75 and a price of
        /// 750,000. Hours above 20,000 give a negative price.
        /// </summary>
        public static int GetUsedPrice(int hours, int newPrice, bool isCrashed)
        {

            if (isCrashed) return 50000;

            int diff = 20000 - hours;

            double multiplier = diff / 20000.0;

            int amount = newPrice;

            amount = Convert.ToInt32(newPrice * multiplier);

            return amount;
        }

        /// <summary>
        /// The send is not awaited, so this returns before delivery and send errors are never seen
        /// here; the client is disposed once the send ends. Apostrophes are removed from the body,
        /// which is wrapped in one paragraph.
        /// </summary>
        public static void SendEmail(string to, string subject, string heading, string bodyHtml, string messagePlain)
        {

            try
            {

                // send email

                HttpClient client = new HttpClient();

                // The Accept and token headers are set on the request message, not on the client,
                // so they apply only to this send.
                HttpRequestMessage sendMailRequest = new HttpRequestMessage()
                {

                    RequestUri = new Uri("https://api.postmarkapp.com/email"),
                    Method = HttpMethod.Post,
                };
                sendMailRequest.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                sendMailRequest.Headers.Add("X-Postmark-Server-Token", "YOUR_POSTMARK_SERVER_TOKEN");

                string mailContent = JsonConvert.SerializeObject(new
                {
                    From = "notifier@mailer.example",
                    To = to,
                    Subject = subject,
                    HtmlBody = "<p>" + bodyHtml.Replace("'", "") + "</p>"
                });

                sendMailRequest.Content = new StringContent(mailContent, Encoding.UTF8, "application/json");

                client.SendAsync(sendMailRequest).ContinueWith(t => client.Dispose());
            }
            catch (Exception ex)
            {

               
            }


        }


    }
}
