// Stands in for the Azure Mobile Apps client's offline sync (Microsoft.WindowsAzure.MobileServices.Sync):
// sync tables over the local store, the queue of pending inserts/updates/deletes, push, pull and purge.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.WindowsAzure.MobileServices.Sync
{
    public interface IMobileServiceLocalStore
    {
    }

    public interface IMobileServiceSyncHandler
    {
    }

    public class MobileServiceSyncHandler : IMobileServiceSyncHandler
    {
    }

    public class MobileServicePushFailedException : Exception
    {
        /// <summary>
        /// Only a message and an inner exception are carried, and this stub folds the per-operation
        /// errors into the message text. The real exception exposes a PushResult holding the push
        /// status and the individual operation errors.
        /// </summary>
        public MobileServicePushFailedException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    internal class PendingOperation
    {
        public long Sequence;
        public string Table;
        public string Id;
        public string Kind;
        public string Json;
    }

    /// <summary>
    /// What the sync context needs from a store: rows as JSON text and the operation queue.
    /// </summary>
    public abstract class MobileServiceLocalStore : IMobileServiceLocalStore
    {
        internal abstract void Initialize();
        internal abstract void CheckTable(string table);
        internal abstract List<string> ReadAll(string table);
        internal abstract string Read(string table, string id);
        internal abstract void Upsert(string table, string id, string json);
        internal abstract void Delete(string table, string id);
        internal abstract void DeleteAll(string table);
        internal abstract List<PendingOperation> ReadOperations();
        internal abstract void AddOperation(string table, string id, string kind, string json);
        internal abstract void ChangeOperation(long sequence, string kind, string json);
        internal abstract void RemoveOperation(long sequence);
        internal abstract void RemoveOperations(string table);
    }

    public interface IMobileServiceSyncContext
    {
        Task InitializeAsync(IMobileServiceLocalStore store, IMobileServiceSyncHandler handler);
        Task PushAsync();
    }

    public interface IMobileServiceSyncTable<T>
    {
        Task InsertAsync(T instance);
        Task UpdateAsync(T instance);
        Task DeleteAsync(T instance);
        IMobileServiceTableQuery<T> CreateQuery();
        IMobileServiceTableQuery<T> Where(Expression<Func<T, bool>> predicate);
        IMobileServiceTableQuery<T> OrderBy<TKey>(Expression<Func<T, TKey>> keySelector);
        Task<List<T>> ToListAsync();
        Task PullAsync(string queryId, IMobileServiceTableQuery<T> query);
        Task PurgeAsync(string queryId, string query, bool force, CancellationToken cancellationToken);
    }

    internal class MobileServiceSyncContext : IMobileServiceSyncContext
    {
        const string Insert = "insert", Update = "update", Delete = "delete";

        readonly SemaphoreSlim pushing = new SemaphoreSlim(1, 1);
        readonly object queueGate = new object();

        public MobileServiceSyncContext(MobileServiceClient client)
        {
            Client = client;
        }

        public MobileServiceClient Client { get; private set; }
        public MobileServiceLocalStore Store { get; private set; }

        /// <summary>
        /// The handler argument is ignored, so hooks of the real sync handler such as
        /// ExecuteTableOperationAsync and OnPushCompleteAsync are never called. The store is cast
        /// to MobileServiceLocalStore, so a store that implements only IMobileServiceLocalStore
        /// throws InvalidCastException here, where the real context accepts any implementation.
        /// </summary>
        public Task InitializeAsync(IMobileServiceLocalStore store, IMobileServiceSyncHandler handler)
        {
            var local = (MobileServiceLocalStore)store;
            local.Initialize();
            Store = local;
            return Task.CompletedTask;
        }

        internal void CheckTable(string table)
        {
            if (Store == null)
                throw new InvalidOperationException("The sync context is not yet initialized.");
            Store.CheckTable(table);
        }

        /// <summary>
        /// Records a local change, folding it into a change already queued for the same row
        /// (insert+update stays an insert, insert+delete cancels out, update+delete is a delete).
        /// </summary>
        internal void Enqueue(string table, string id, string kind, string json)
        {
            lock (queueGate)
            {
                var queued = Store.ReadOperations().FirstOrDefault(o => o.Table == table && o.Id == id);
                if (queued == null)
                {
                    if (kind == Insert && Store.Read(table, id) != null)
                        throw new InvalidOperationException("An item with id '" + id + "' already exists in table '" + table + "'.");
                    Store.AddOperation(table, id, kind, kind == Delete ? json : null);
                    return;
                }
                if (kind == Insert || queued.Kind == Delete)
                    throw new InvalidOperationException("A " + queued.Kind + " operation on item '" + id + "' is already in the queue.");
                if (kind == Delete && queued.Kind == Insert)
                    Store.RemoveOperation(queued.Sequence);
                else if (kind == Delete)
                    Store.ChangeOperation(queued.Sequence, Delete, json);
            }
        }

        internal bool HasPendingOperations(string table)
        {
            return Store.ReadOperations().Any(o => o.Table == table);
        }

        /// <summary>
        /// Sends the queued changes of every table, in the order they were made. A change the
        /// server refuses stays queued; a lost connection stops the push.
        /// </summary>
        public async Task PushAsync()
        {
            if (Store == null)
                throw new InvalidOperationException("The sync context is not yet initialized.");
            await pushing.WaitAsync().ConfigureAwait(false);
            try
            {
                var errors = new List<string>();
                foreach (var op in Store.ReadOperations())
                {
                    try
                    {
                        await SendAsync(op).ConfigureAwait(false);
                        Store.RemoveOperation(op.Sequence);
                    }
                    catch (MobileServiceInvalidOperationException e)
                    {
                        errors.Add(op.Kind + " " + op.Table + "/" + op.Id + ": " + e.Message);
                    }
                    catch (HttpRequestException e)
                    {
                        throw new MobileServicePushFailedException("Push operation has failed: the connection was lost.", e);
                    }
                }
                if (errors.Count > 0)
                    throw new MobileServicePushFailedException("Push operation has failed: " + string.Join("; ", errors), null);
            }
            finally
            {
                pushing.Release();
            }
        }

        async Task SendAsync(PendingOperation op)
        {
            var path = "tables/" + op.Table;
            var rowPath = path + "/" + Uri.EscapeDataString(op.Id);
            if (op.Kind == Delete)
            {
                var deleted = Parse(op.Json);
                await Client.SendAsync(HttpMethod.Delete, rowPath, null, SystemProperties.Version(deleted)).ConfigureAwait(false);
                return;
            }
            var current = Store.Read(op.Table, op.Id);
            if (current == null)
                return;
            var item = Parse(current);
            var answer = op.Kind == Insert
                ? await Client.SendAsync(HttpMethod.Post, path, SystemProperties.Strip(item), null).ConfigureAwait(false)
                : await Client.SendAsync(HttpMethod.Patch, rowPath, SystemProperties.Strip(item), SystemProperties.Version(item)).ConfigureAwait(false);
            if (answer is JObject)
                Store.Upsert(op.Table, op.Id, answer.ToString(Formatting.None));
        }

        internal static JObject Parse(string json)
        {
            using (var reader = new JsonTextReader(new System.IO.StringReader(json)))
            {
                reader.DateParseHandling = DateParseHandling.None;
                return JObject.Load(reader);
            }
        }
    }

    internal class MobileServiceSyncTable<T> : IMobileServiceSyncTable<T>
    {
        readonly MobileServiceSyncContext context;
        readonly string table;

        public MobileServiceSyncTable(MobileServiceSyncContext context)
        {
            this.context = context;
            table = MobileServiceClient.TableName(typeof(T));
        }

        JsonSerializer Serializer
        {
            get { return context.Client.Serializer; }
        }

        public IMobileServiceTableQuery<T> CreateQuery()
        {
            return new MobileServiceTableQuery<T>(ReadLocalAsync, q => q);
        }

        Task<IEnumerable<T>> ReadLocalAsync()
        {
            context.CheckTable(table);
            var rows = context.Store.ReadAll(table)
                .Select(json => MobileServiceSyncContext.Parse(json).ToObject<T>(Serializer))
                .ToList();
            return Task.FromResult<IEnumerable<T>>(rows);
        }

        public IMobileServiceTableQuery<T> Where(Expression<Func<T, bool>> predicate)
        {
            return CreateQuery().Where(predicate);
        }

        public IMobileServiceTableQuery<T> OrderBy<TKey>(Expression<Func<T, TKey>> keySelector)
        {
            return CreateQuery().OrderBy(keySelector);
        }

        public Task<List<T>> ToListAsync()
        {
            return CreateQuery().ToListAsync();
        }

        public Task InsertAsync(T instance)
        {
            context.CheckTable(table);
            var item = JObject.FromObject(instance, Serializer);
            var id = item.Property("id", StringComparison.OrdinalIgnoreCase);
            if (id == null || id.Value.Type == JTokenType.Null || (string)id.Value == "")
            {
                item["id"] = Guid.NewGuid().ToString();
                using (var reader = new JObject(new JProperty("id", item["id"])).CreateReader())
                {
                    Serializer.Populate(reader, instance);
                }
            }
            var key = SystemProperties.Id(item);
            context.Enqueue(table, key, "insert", null);
            context.Store.Upsert(table, key, item.ToString(Formatting.None));
            return Task.CompletedTask;
        }

        public Task UpdateAsync(T instance)
        {
            context.CheckTable(table);
            var item = JObject.FromObject(instance, Serializer);
            var key = SystemProperties.Id(item);
            context.Enqueue(table, key, "update", null);
            context.Store.Upsert(table, key, item.ToString(Formatting.None));
            return Task.CompletedTask;
        }

        public Task DeleteAsync(T instance)
        {
            context.CheckTable(table);
            var item = JObject.FromObject(instance, Serializer);
            var key = SystemProperties.Id(item);
            context.Enqueue(table, key, "delete", item.ToString(Formatting.None));
            context.Store.Delete(table, key);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Brings the server's rows that match the query into the local table, after pushing
        /// first when this table has changes queued.
        /// </summary>
        public async Task PullAsync(string queryId, IMobileServiceTableQuery<T> query)
        {
            context.CheckTable(table);
            if (context.HasPendingOperations(table))
                await context.PushAsync().ConfigureAwait(false);

            // The queryId is ignored and the whole table is fetched on every pull, so there is no
            // incremental sync by updatedAt as the real client does for a named query. The query
            // is applied to the fetched rows on the client rather than sent to the server.
            var answer = await context.Client.SendAsync(HttpMethod.Get, "tables/" + table, null, null).ConfigureAwait(false);
            var rows = answer == null ? new List<JObject>() : answer.Children<JObject>().ToList();
            var byItem = new Dictionary<object, JObject>(ReferenceEqualityComparer.Instance);
            var items = new List<T>();
            foreach (var row in rows)
            {
                var item = row.ToObject<T>(Serializer);
                byItem[item] = row;
                items.Add(item);
            }
            var wanted = query == null ? items : ((MobileServiceTableQuery<T>)query).Apply(items);
            foreach (var item in wanted)
            {
                var row = byItem[item];
                var id = SystemProperties.Id(row);
                var deleted = row.Property("deleted", StringComparison.OrdinalIgnoreCase);
                if (deleted != null && deleted.Value.Type == JTokenType.Boolean && (bool)deleted.Value)
                    context.Store.Delete(table, id);
                else
                    context.Store.Upsert(table, id, row.ToString(Formatting.None));
            }
        }

        /// <summary>
        /// Empties the local table. Without force it refuses while changes are queued; with
        /// force the queued changes of this table are dropped too.
        /// </summary>
        public Task PurgeAsync(string queryId, string query, bool force, CancellationToken cancellationToken)
        {
            context.CheckTable(table);
            // A non-null query throws here, while the real PurgeAsync accepts an OData query
            // string and purges only the matching rows. The queryId and cancellationToken
            // arguments are ignored.
            if (query != null)
                throw new NotSupportedException("Purging with a query is not supported.");
            if (context.HasPendingOperations(table))
            {
                if (!force)
                    throw new InvalidOperationException("The table cannot be purged because it has pending operations.");
                context.Store.RemoveOperations(table);
            }
            context.Store.DeleteAll(table);
            return Task.CompletedTask;
        }
    }
}

namespace Microsoft.WindowsAzure.MobileServices
{
    using Microsoft.WindowsAzure.MobileServices.Sync;

    public static class MobileServiceSyncTableExtensions
    {
        public static Task PurgeAsync<T>(this IMobileServiceSyncTable<T> table, bool force)
        {
            return table.PurgeAsync(null, null, force, CancellationToken.None);
        }
    }
}
