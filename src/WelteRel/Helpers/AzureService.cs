/*
 * Wraps one MobileServiceClient for the app's backend and exposes its typed tables and login
 * helpers. Initialize creates the client and fetches each table once. Every Add, Update and Delete
 * method awaits Initialize first, so they work on a fresh instance. Login, IsLoggedIn and
 * RefreshAuth use MobileService without calling Initialize, so it must have run before them. The
 * saved Token setting is replaced on each successful login or refresh and set to an empty string
 * on failure.
 */
using System.Threading.Tasks;
using Microsoft.WindowsAzure.MobileServices;
using System.Net.Http.Headers;
using System;
using System.Net.Http;
using WelteRel.Models;
using Android.Telephony;
using Newtonsoft.Json.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace WelteRel.Helpers
{
	public class AzureService
	{
        public IMobileServiceTable<Airline> airlinesTable;
		public IMobileServiceTable<Plane> planesTable;
		public IMobileServiceTable<UserPlane> userPlanesTable;
		public IMobileServiceTable<Flight> flightsTable;
		public IMobileServiceTable<AspNetUser> usersTable;
		public IMobileServiceTable<AirlinePilot> airlinePilotsTable;
		public IMobileServiceTable<Recruitment> recruitmentTable;
		public IMobileServiceTable<Route> routesTable;
		public IMobileServiceTable<Advert> advertsTable;
		public IMobileServiceTable<Fund> fundsTable;
        public MobileServiceClient MobileService { get; set; }

        /// <summary>
        /// This flag guards Initialize. It is separate from IsIntialized, so setting the public
        /// property neither skips nor forces initialization.
        /// </summary>
        bool isInitialized;

        public bool IsIntialized { get; set; }

		/// <summary>
		/// After a first successful run, later calls return at once. If a step throws, the flag
		/// stays false and the next call starts over.
		/// </summary>
		public async Task Initialize()
        {
			if (isInitialized)
                return;

			CurrentPlatform.Init();

            // CamelCasePropertyNames makes a property such as AirlineId travel as airlineId.
            MobileService = new MobileServiceClient(Keys.AzureServiceUrl)
			{
				SerializerSettings = new MobileServiceJsonSerializerSettings
				{
					CamelCasePropertyNames = true
				}
			};

			airlinesTable = MobileService.GetTable<Airline>();
            planesTable = MobileService.GetTable<Plane>();
			userPlanesTable = MobileService.GetTable<UserPlane>();
			flightsTable = MobileService.GetTable<Flight>();
			usersTable = MobileService.GetTable<AspNetUser>();
			airlinePilotsTable = MobileService.GetTable<AirlinePilot>();
			recruitmentTable = MobileService.GetTable<Recruitment>();
			routesTable = MobileService.GetTable<Route>();
			advertsTable = MobileService.GetTable<Advert>();
			fundsTable = MobileService.GetTable<Fund>();
			isInitialized = true;
            IsIntialized = true;
        }

		/// <summary>
		/// Credentials come from the saved Username and Password settings. Any failure, including a
		/// call made before Initialize, returns an empty string and clears the saved Token.
		/// </summary>
		public async Task<string> Login(string app)
		{
			var token = "";
			var json = new JObject();
			json["email"] = Helpers.Helper.RetrieveString("Username");
			json["password"] = Helpers.Helper.RetrieveString("Password");
			json["app"] = app;

			try
			{

				var su = await MobileService.LoginAsync("custom", json);

				Helper.SaveString("Token", su.MobileServiceAuthenticationToken);
				token = su.MobileServiceAuthenticationToken;

			}
			catch (Exception)
			{
                Helper.SaveString("Token", "");
			}
			return token;
		}

        /// <summary>
        /// Returns an already completed true when a user is signed in. Otherwise it signs in with
        /// the saved credentials and turns a faulted login into false instead of throwing.
        /// </summary>
        public Task<bool> IsLoggedIn()
        {
            if (MobileService.CurrentUser == null) {
				var credentials = new JObject();
				credentials["email"] = Helpers.Helper.RetrieveString("Username");
				credentials["password"] = Helpers.Helper.RetrieveString("Password");

                return this.MobileService.LoginAsync("custom", credentials).ContinueWith(t =>
				{
					{
						if (t.Exception == null)
						{
							return true;
						}
						else
						{
							return false;
						}
					}

				});
			} else {
                var tcs = new TaskCompletionSource<bool>();
				tcs.SetResult(true);
                return tcs.Task;
            }
        }

		/// <summary>
		/// Being async void, it cannot be awaited for the new token. On failure it clears the token
		/// and writes the error to standard error.
		/// </summary>
		public async void RefreshAuth()
		{
			try
			{
				var t = await MobileService.RefreshUserAsync();
				Helper.SaveString("Token", t.MobileServiceAuthenticationToken);
			}
			catch (Exception e)
			{
				Helper.SaveString("Token", "");
				System.Console.Error.WriteLine("ERROR - AUTHENTICATION FAILED {0}", e.Message);
			}
		}

		/// <summary>
		/// Returns the same object it was given; exceptions from the table call reach the caller.
		/// </summary>
		public async Task<Airline> AddAirline(Airline item)
		{
			await Initialize();
			await airlinesTable.InsertAsync(item);
			return item;
		}

		public async Task<UserPlane> AddUserPlane(UserPlane item)
		{
			await Initialize();
			await userPlanesTable.InsertAsync(item);
			return item;
		}

		public async Task<Flight> AddFlight(Flight item)
		{
			await Initialize();
			await flightsTable.InsertAsync(item);
			return item;
		}

		public async Task<Route> AddRoute(Route item)
		{
			await Initialize();
			await routesTable.InsertAsync(item);
			return item;
		}

		public async Task<Advert> AddAdvert(Advert item)
		{
			await Initialize();
			await advertsTable.InsertAsync(item);
			return item;
		}

		public async Task<Fund> AddFund(Fund item)
		{
			await Initialize();
			await fundsTable.InsertAsync(item);
			return item;
		}

		/// <summary>
		/// Returns true whenever the delete completes; a failed delete throws rather than returning
		/// false.
		/// </summary>
		public async Task<bool> DeleteUserPlane(UserPlane item)
		{
			await Initialize();
			await userPlanesTable.DeleteAsync(item);
			return true;
		}

		public async Task<bool> DeleteRoute(Route item)
		{
			await Initialize();
			await routesTable.DeleteAsync(item);
			return true;
		}

		public async Task<Airline> UpdateUserAirline(Airline item)
		{
			await Initialize();
			await airlinesTable.UpdateAsync(item);
			return item;
		}

		public async Task<UserPlane> UpdateUserPlane(UserPlane item)
		{
            await Initialize();
			await userPlanesTable.UpdateAsync(item);
			return item;
		}

		public async Task<Recruitment> UpdateInvite(Recruitment item)
		{
			await Initialize();
			await recruitmentTable.UpdateAsync(item);
			return item;
		}

		public async Task<Route> UpdateRoute(Route item)
		{
            await Initialize();
			await routesTable.UpdateAsync(item);
			return item;
		}

	}

}
