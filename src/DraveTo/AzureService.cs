using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.WindowsAzure.MobileServices;
using Microsoft.WindowsAzure.MobileServices.SQLiteStore;
using Microsoft.WindowsAzure.MobileServices.Sync;
using Newtonsoft.Json.Linq;
using DraveTo.Models;
using HockeyApp.Android;
using Plugin.Connectivity;

namespace DraveTo
{
    public class AzureService
    {
        public IMobileServiceSyncTable<Airline> airlinesTable;
        public IMobileServiceSyncTable<Plane> planesTable;
        public IMobileServiceSyncTable<UserPlane> userPlanesTable;
        public IMobileServiceSyncTable<Flight> flightsTable;
        public IMobileServiceSyncTable<AspNetUser> usersTable;
        public IMobileServiceSyncTable<AirlinePilot> airlinePilotsTable;
        public IMobileServiceSyncTable<Recruitment> recruitmentTable;
        


        string AzureServiceUrl = Keys.Backend("https://sync-backend.example");
        bool isInitialized;

        public MobileServiceClient MobileService { get; set; }
        public bool IsIntialized { get; set; }

        public AzureService()
        {
        }

        /// <summary>
        /// Safe to call before every operation because later calls return at once. The store tables
        /// are defined before the sync context is initialized, and the sync tables are fetched only
        /// after that.
        /// </summary>
        public async Task Initialize()
        {
            if (isInitialized)
                return;
            CurrentPlatform.Init();
            MobileService = new MobileServiceClient(AzureServiceUrl, null
            )
            {
                SerializerSettings = new MobileServiceJsonSerializerSettings
                {
                    CamelCasePropertyNames = true
                }
            };

            // Every model that gets a sync table below must be defined on this store before
            // InitializeAsync runs.
            var store = new MobileServiceSQLiteStore("localstore_new.db");

            store.DefineTable<Airline>();
            store.DefineTable<Plane>();
            store.DefineTable<UserPlane>();
            store.DefineTable<Flight>();
            store.DefineTable<AspNetUser>();
            store.DefineTable<AirlinePilot>();
            store.DefineTable<Recruitment>();
            // MobileServiceSyncHandler is the default handler, so push conflicts and errors
            // surface as exceptions in the Sync methods.
            await MobileService.SyncContext.InitializeAsync(store, new MobileServiceSyncHandler());

            airlinesTable = MobileService.GetSyncTable<Airline>();
            planesTable = MobileService.GetSyncTable<Plane>();
            userPlanesTable = MobileService.GetSyncTable<UserPlane>();
            flightsTable = MobileService.GetSyncTable<Flight>();
            usersTable = MobileService.GetSyncTable<AspNetUser>();
            airlinePilotsTable = MobileService.GetSyncTable<AirlinePilot>();
            recruitmentTable = MobileService.GetSyncTable<Recruitment>();

            isInitialized = true;
            IsIntialized = true;
        }

        /// <summary>
        /// Passing true forces the purge, so any local changes not yet pushed are lost along with
        /// the cached rows. The flag saved afterwards tells other code that the cache was wiped.
        /// </summary>
        public async Task PurgeAll()
        {
            await airlinesTable.PurgeAsync(true);
            await planesTable.PurgeAsync(true);
            await userPlanesTable.PurgeAsync(true);
            await flightsTable.PurgeAsync(true);
            await usersTable.PurgeAsync(true);
            await airlinePilotsTable.PurgeAsync(true);
            await recruitmentTable.PurgeAsync(true);

            Helper.SaveString("HardRefresh", "Yes");
        }

        /// <summary>
        /// Purges the table's cached rows unforced: while it still has changes queued the purge
        /// refuses, and they stay for the next push.
        /// </summary>
        static async Task PurgeCache<T>(IMobileServiceSyncTable<T> table)
        {
            try
            {
                await table.PurgeAsync(null, null, false, CancellationToken.None);
            }
            catch (InvalidOperationException) { }
        }

        // Data sync operations 
        public async Task SyncAirlinePilotsTable(bool pushData = false, bool pullData = false)
        {
            // Pushing creates/updates/deletes in the order they were received into the local store. This can be useful for ensuring dependent data is updated on 
            // the backend database in the correct order

            var hasInternet = await CrossConnectivity.Current.IsRemoteReachable(AzureServiceUrl);
            // When the backend can't be reached, nothing happens and local changes stay queued for
            // a later push.
            if (hasInternet)
            {

                try
                {
                    // PushAsync sends pending operations for every table in the sync context, not
                    // just the pilots table.
                    if (pushData)
                    { await MobileService.SyncContext.PushAsync(); }

                    if (pullData)
                    {
                        string tableKey = null;

                        // Any non-empty "ClearDataCache" value makes this a full pull with a null
                        // query id. Otherwise the query id enables incremental pull, so only rows
                        // changed since the last pull with that key are fetched.
                        if(string.IsNullOrEmpty(Helper.RetrieveString("ClearDataCache"))){
                            tableKey = "GetPilotsTable";
                        }
                        await airlinePilotsTable.PullAsync(tableKey, airlinePilotsTable.CreateQuery());
                    }
                }
                catch (MobileServicePushFailedException)
                {
                    // On a failed push this table's cached rows are purged so the next pull starts
                    // fresh; its queued changes stay for the next push.
                    await PurgeCache(airlinePilotsTable);
                }
                catch (Exception)
                {
                    // Other failures are absorbed, so callers can't tell a failed sync from a
                    // successful one.
                }
            }
        }

        // Data sync operations 
        public async Task SyncUsersTable(bool pushData = false, bool pullData = false)
        {
            // Pushing creates/updates/deletes in the order they were received into the local store. This can be useful for ensuring dependent data is updated on 
            // the backend database in the correct order
            var hasInternet = await CrossConnectivity.Current.IsRemoteReachable(AzureServiceUrl);
            if (hasInternet)
            {
                try
                {
                    

                    if (pushData)
                    {
                        await MobileService.SyncContext.PushAsync();
                    }

                    if (pullData)
                    {
                        var x = Expression.Parameter(typeof(AspNetUser), "x");

                        // The local users table is emptied and then fully reloaded on every pull,
                        // ordered by UserName, with a null query id.
                        await usersTable.PurgeAsync(true);
                        string tableKey = null;
                        // The sort key is built as an expression tree over the UserName getter. It
                        // is equivalent to OrderBy(x => x.UserName).
                        await usersTable.PullAsync(tableKey, usersTable.CreateQuery().OrderBy(Expression.Lambda<Func<AspNetUser, string>>(Expression.Property(x, typeof(AspNetUser).GetMethod("get_UserName")), x)));
                    }
                }
                catch (MobileServicePushFailedException)
                {
                    // Same recovery as the other tables: a failed push discards this table's cache
                    // but keeps its queued changes.
                    await PurgeCache(usersTable);
                }
                catch (Exception)
                {
                }
            }
        }

        // Data sync operations 
        public async Task SyncRecruitmentTable(bool pushData = false, bool pullData = false)
        {
            // Pushing creates/updates/deletes in the order they were received into the local store. This can be useful for ensuring dependent data is updated on 
            // the backend database in the correct order
            var hasInternet = await CrossConnectivity.Current.IsRemoteReachable(AzureServiceUrl);
            if (hasInternet)
            {
                try
                {
                    if (pushData)
                    {
                        await MobileService.SyncContext.PushAsync();
                    }

                    if (pullData)
                    {
                        string tableKey = null;

                        // Same cache rule as the pilots table: a set "ClearDataCache" forces a
                        // full pull of recruitment rows.
                        if (string.IsNullOrEmpty(Helper.RetrieveString("ClearDataCache")))
                        {
                            tableKey = "GetRecruitmentTable";
                        }
                        await recruitmentTable.PullAsync(tableKey, recruitmentTable.CreateQuery());
                    }
                }
                catch (MobileServicePushFailedException)
                {
                    await PurgeCache(recruitmentTable);
                }
                catch (Exception)
                {
                }
            }
        }

        // Data sync operations 
        public async Task SyncAirlinesTable(bool pushData = false, bool pullData = false)
        {
            // Pushing creates/updates/deletes in the order they were received into the local store. This can be useful for ensuring dependent data is updated on 
            // the backend database in the correct order
            var hasInternet = await CrossConnectivity.Current.IsRemoteReachable(AzureServiceUrl);
            if (hasInternet)
            {
                try
                {
                    if (pushData)
                    {
                        // Pushes the whole sync context, so pending changes in other tables go out
                        // here as well.
                        await MobileService.SyncContext.PushAsync();
                    }

                    if (pullData)
                    {
                        string tableKey = null;

                        // Incremental key "GetAirlinesTable" is used unless "ClearDataCache" holds
                        // a value.
                        if (string.IsNullOrEmpty(Helper.RetrieveString("ClearDataCache")))
                        {
                            tableKey = "GetAirlinesTable";
                        }
                        await airlinesTable.PullAsync(tableKey, airlinesTable.CreateQuery());
                    }
                }
                catch (MobileServicePushFailedException)
                {
                    await PurgeCache(airlinesTable);
                }
                catch (Exception)
                {
                }
            }
        }

        // Data sync operations 
        public async Task SyncPlanesTable(bool pushData = false, bool pullData = false)
        {
            // Pushing creates/updates/deletes in the order they were received into the local store. This can be useful for ensuring dependent data is updated on 
            // the backend database in the correct order
            var hasInternet = await CrossConnectivity.Current.IsRemoteReachable(AzureServiceUrl);
            if (hasInternet)
            {
                try
                {
                    if (pushData)
                    {
                        await MobileService.SyncContext.PushAsync();
                    }

                    if (pullData)
                    {
                        string tableKey = null;

                        // Incremental key "GetPlanesTable" is used unless "ClearDataCache" holds a
                        // value.
                        if (string.IsNullOrEmpty(Helper.RetrieveString("ClearDataCache")))
                        {
                            tableKey = "GetPlanesTable";
                        }
                        await planesTable.PullAsync(tableKey, planesTable.CreateQuery());
                    }
                }
                catch (MobileServicePushFailedException)
                {
                    await PurgeCache(planesTable);
                }
                catch (Exception)
                {
                }
            }
        }

        // Data sync operations 
        public async Task SyncUserPlanesTable(bool pushData = false, bool pullData = false)
        {
            // Pushing creates/updates/deletes in the order they were received into the local store. This can be useful for ensuring dependent data is updated on 
            // the backend database in the correct order

            var hasInternet = await CrossConnectivity.Current.IsRemoteReachable(AzureServiceUrl);
            if (hasInternet)
            {
                try
                {
                    if (pushData)
                    {
                        await MobileService.SyncContext.PushAsync();
                    }

                    if (pullData)
                    {
                        string tableKey = null;

                        // Incremental key "GetUserPlanesTable" is used unless "ClearDataCache"
                        // holds a value.
                        if (string.IsNullOrEmpty(Helper.RetrieveString("ClearDataCache")))
                        {
                            tableKey = "GetUserPlanesTable";
                        }
                        await userPlanesTable.PullAsync(tableKey, userPlanesTable.CreateQuery());
                    }
                }
                catch (MobileServicePushFailedException)
                {
                    await PurgeCache(userPlanesTable);
                }
                catch (Exception)
                {
                }
            }
        }

        // Data sync operations 
        public async Task SyncFlightsTable(bool pushData = false, bool pullData = false)
        {
            // Pushing creates/updates/deletes in the order they were received into the local store. This can be useful for ensuring dependent data is updated on 
            // the backend database in the correct order

            var hasInternet = await CrossConnectivity.Current.IsRemoteReachable(AzureServiceUrl);
            if (hasInternet)
            {
                try
                {
                    if (pushData)
                    {
                        await MobileService.SyncContext.PushAsync();
                    }

                    if (pullData)
                    {
                        string tableKey = null;

                        // Incremental key "GetFlightsTable" is used unless "ClearDataCache" holds
                        // a value.
                        if (string.IsNullOrEmpty(Helper.RetrieveString("ClearDataCache")))
                        {
                            tableKey = "GetFlightsTable";
                        }
                        await flightsTable.PullAsync(tableKey, flightsTable.CreateQuery());
                    }
                }
                catch (MobileServicePushFailedException)
                {
                    await PurgeCache(flightsTable);
                }
                catch (Exception)
                {
                    
                }
            }
        }

        /// <summary>
        /// Signs in through the "custom" provider with the stored email and password. Returns the
        /// token, or an empty string on any failure, and saves the same value under "Token".
        /// </summary>
        public async Task<string> Login()
        {
            var token = string.Empty;
            var authinformation = new JObject();
            authinformation["email"] = Helper.RetrieveString("Username");
            authinformation["password"] = Helper.RetrieveString("Password");
            try
            {
                var user = await MobileService.LoginAsync("custom", authinformation);

                Helper.SaveString("Token", user.MobileServiceAuthenticationToken);
                token = user.MobileServiceAuthenticationToken;
            }
            catch (Exception) 
            {
                // An empty stored token marks a failed sign-in for other readers of "Token".
                Helper.SaveString("Token", string.Empty);
            }
            return token;
        }
        /// <summary>
        /// With no current user, this signs in again using the stored credentials. The result is
        /// false only if that login task faulted. With a current user, it completes with true
        /// immediately.
        /// </summary>
        public Task<bool> IsLoggedIn() {
            if(MobileService.CurrentUser == null) {
                JObject loginDetails = new JObject();
                loginDetails["email"] = Helper.RetrieveString("Username");
                loginDetails["password"] = Helper.RetrieveString("Password");
                return MobileService.LoginAsync("custom", loginDetails)
                    .ContinueWith(t => {
                        if (t.Exception == null) {
                            return true;
                        }
                        else {
                            return false;
                        }
                    });
                
            } else {
                // Gives the already-signed-in path a completed Task<bool>, so both branches return
                // the same type.
                var tcs = new System.Threading.Tasks.TaskCompletionSource<bool>();
                tcs.SetResult(true);
                return tcs.Task;
            }
        }

        /// <summary>
        /// Renews the current user's token. On failure the stored token is cleared and the error is
        /// written to the console. Callers can't await this method.
        /// </summary>
        public async void RefreshAuth()
        {
            try
            {
                var user = await MobileService.RefreshUserAsync();
                Helper.SaveString("Token", user.MobileServiceAuthenticationToken);
            }
            catch (Exception t)
            {
                Helper.SaveString("Token", string.Empty);
                Console.Error.WriteLine("ERROR - AUTHENTICATION FAILED {0}", t.Message);
            }
        }

        /// <summary>
        /// Save a single item.
        /// </summary>
        /// <param name="item">Item to save.</param>
        public async Task<Airline> AddAirline(Airline item)
        {
            // The item is written to the local store first, then everything pending is pushed and
            // this table is pulled. The item is saved locally even without a connection.
            await Initialize();
            await airlinesTable.InsertAsync(item);
            await SyncAirlinesTable(true, true);

            // Returns the same instance that was passed in. This is returned even if the sync step
            // failed.
            return item;
        }

        public async Task<UserPlane> AddUserPlane(UserPlane item)
        {
            await Initialize();
            await userPlanesTable.InsertAsync(item);
            await SyncUserPlanesTable(true, true);

            return item;
        }

        public async Task<Flight> AddFlight(Flight item)
        {
            await Initialize();
            await flightsTable.InsertAsync(item);
            await SyncFlightsTable(true, true);

            return item;
        }

        public async Task<bool> DeleteUserPlane(UserPlane item)
        {
            await Initialize();
            // The delete is queued locally and pushed with the sync. True is returned whether or
            // not the push succeeded.
            await userPlanesTable.DeleteAsync(item);
            await SyncUserPlanesTable(true, true);

            return true;
        }

        public async Task<UserPlane> UpdateUserPlane(UserPlane item)
        {
            await Initialize();
            // Same order as the add methods: a local update, then push and pull of the user planes
            // table.
            await userPlanesTable.UpdateAsync(item);
            await SyncUserPlanesTable(true, true);

            return item;
        }
    
        /// <summary>
        /// The users and flights are pulled first; the airline, pilot and recruitment filters read
        /// the local tables as they stand.
        /// </summary>
        public async Task<List<AspNetUser>> GetUsers()
        {
            await SyncUsersTable(false, true);
            return await usersTable.ToListAsync();
        }

        public async Task<List<Flight>> GetFlights()
        {
            await SyncFlightsTable(false, true);
            return await flightsTable.ToListAsync();
        }

        public async Task<List<Airline>> FilterAirlineById(string airlineId)
        {
            return await airlinesTable.Where(x => x.Id == airlineId).ToListAsync();
        }

        public async Task<List<AirlinePilot>> FilterAirlinePilotByAirlineId(string airlineId)
        {
            return await airlinePilotsTable.Where(x => x.AirlineId == airlineId).ToListAsync();
        }

        public async Task<List<Recruitment>> FilterRecruitmentsByAirlineId(string airlineId)
        {
            return await recruitmentTable.Where(x => x.AirlineId == airlineId).ToListAsync();
        }
    }
}
