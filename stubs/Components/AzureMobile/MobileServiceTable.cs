// Stands in for the Azure Mobile Apps client's online tables and table queries
// (Microsoft.WindowsAzure.MobileServices). A query fetches the whole table from the backend and
// runs its Where/OrderBy/ThenBy on the client, with the null rules of the server's OData filters.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.WindowsAzure.MobileServices
{
    public interface IMobileServiceTableQuery<T>
    {
        IMobileServiceTableQuery<T> Where(Expression<Func<T, bool>> predicate);
        IMobileServiceTableQuery<T> OrderBy<TKey>(Expression<Func<T, TKey>> keySelector);
        IMobileServiceTableQuery<T> ThenBy<TKey>(Expression<Func<T, TKey>> keySelector);
        Task<List<T>> ToListAsync();
    }

    public interface IMobileServiceTable<T>
    {
        Task InsertAsync(T instance);
        Task UpdateAsync(T instance);
        Task DeleteAsync(T instance);
        IMobileServiceTableQuery<T> Where(Expression<Func<T, bool>> predicate);
        IMobileServiceTableQuery<T> OrderBy<TKey>(Expression<Func<T, TKey>> keySelector);
        Task<List<T>> ToListAsync();
    }

    /// <summary>
    /// A query over rows that its source delivers; the shape (filters and order) is kept as LINQ
    /// expressions and applied to whatever rows it is given.
    /// </summary>
    internal class MobileServiceTableQuery<T> : IMobileServiceTableQuery<T>
    {
        readonly Func<Task<IEnumerable<T>>> source;
        readonly Func<IQueryable<T>, IQueryable<T>> shape;

        public MobileServiceTableQuery(Func<Task<IEnumerable<T>>> source, Func<IQueryable<T>, IQueryable<T>> shape)
        {
            this.source = source;
            this.shape = shape;
        }

        /// <summary>
        /// Any predicate the compiled lambda can run is accepted here, because rows are filtered in
        /// memory. The real client instead turns the expression into an OData filter and throws
        /// NotSupportedException for members and calls it cannot translate, so a query that works
        /// in this stub can fail against the library.
        /// </summary>
        public IMobileServiceTableQuery<T> Where(Expression<Func<T, bool>> predicate)
        {
            var safe = NullPropagation.Rewrite(predicate);
            return new MobileServiceTableQuery<T>(source, q => Queryable.Where(shape(q), safe));
        }

        public IMobileServiceTableQuery<T> OrderBy<TKey>(Expression<Func<T, TKey>> keySelector)
        {
            var safe = NullPropagation.Rewrite(keySelector);
            return new MobileServiceTableQuery<T>(source, q => Queryable.OrderBy(shape(q), safe));
        }

        public IMobileServiceTableQuery<T> ThenBy<TKey>(Expression<Func<T, TKey>> keySelector)
        {
            var safe = NullPropagation.Rewrite(keySelector);
            return new MobileServiceTableQuery<T>(source, q =>
            {
                var shaped = shape(q);
                var ordered = shaped as IOrderedQueryable<T>;
                return ordered != null && shaped.Expression.Type.IsAssignableTo(typeof(IOrderedQueryable<T>))
                    ? Queryable.ThenBy(ordered, safe)
                    : Queryable.OrderBy(shaped, safe);
            });
        }

        public async Task<List<T>> ToListAsync()
        {
            return Apply(await source().ConfigureAwait(false));
        }

        internal List<T> Apply(IEnumerable<T> rows)
        {
            return shape(rows.ToList().AsQueryable()).ToList();
        }
    }

    /// <summary>
    /// Rewrites calls on row members so a null member gives null (as tolower(null) does in the
    /// server's filter) instead of throwing. Parts that don't read the row are left as written.
    /// </summary>
    internal class NullPropagation : ExpressionVisitor
    {
        ParameterExpression row;

        public static Expression<TDelegate> Rewrite<TDelegate>(Expression<TDelegate> lambda)
        {
            var visitor = new NullPropagation { row = lambda.Parameters[0] };
            return (Expression<TDelegate>)visitor.Visit(lambda);
        }

        protected override Expression VisitMethodCall(MethodCallExpression node)
        {
            var visited = (MethodCallExpression)base.VisitMethodCall(node);
            if (visited.Object == null || visited.Object.Type.IsValueType || !ReadsRow(visited.Object))
                return visited;
            var resultType = visited.Type;
            Expression call = visited;
            if (resultType.IsValueType && Nullable.GetUnderlyingType(resultType) == null && resultType != typeof(void))
                resultType = typeof(Nullable<>).MakeGenericType(resultType);
            if (resultType != visited.Type)
                call = Expression.Convert(visited, resultType);
            var isNull = Expression.Equal(visited.Object, Expression.Constant(null, visited.Object.Type));
            var conditional = Expression.Condition(isNull, Expression.Constant(null, resultType), call);
            return resultType == visited.Type ? (Expression)conditional
                : Expression.Coalesce(conditional, Expression.Default(visited.Type));
        }

        bool ReadsRow(Expression expression)
        {
            var finder = new RowFinder(row);
            finder.Visit(expression);
            return finder.Found;
        }

        class RowFinder : ExpressionVisitor
        {
            readonly ParameterExpression row;
            public bool Found;

            public RowFinder(ParameterExpression row)
            {
                this.row = row;
            }

            protected override Expression VisitParameter(ParameterExpression node)
            {
                if (node == row)
                    Found = true;
                return node;
            }
        }
    }

    internal class MobileServiceTable<T> : IMobileServiceTable<T>
    {
        readonly MobileServiceClient client;
        readonly string path;

        public MobileServiceTable(MobileServiceClient client)
        {
            this.client = client;
            path = "tables/" + MobileServiceClient.TableName(typeof(T));
        }

        IMobileServiceTableQuery<T> CreateQuery()
        {
            return new MobileServiceTableQuery<T>(ReadAllAsync, q => q);
        }

        async Task<IEnumerable<T>> ReadAllAsync()
        {
            var rows = await client.SendAsync(HttpMethod.Get, path, null, null).ConfigureAwait(false);
            if (rows == null)
                return new List<T>();
            return rows.ToObject<List<T>>(client.Serializer);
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

        public async Task InsertAsync(T instance)
        {
            var body = SystemProperties.Strip(JObject.FromObject(instance, client.Serializer));
            if (body["id"] != null && body["id"].Type == JTokenType.Null)
                body.Remove("id");
            var answer = await client.SendAsync(HttpMethod.Post, path, body, null).ConfigureAwait(false);
            CopyBack(answer, instance);
        }

        public async Task UpdateAsync(T instance)
        {
            var item = JObject.FromObject(instance, client.Serializer);
            var id = SystemProperties.Id(item);
            var answer = await client.SendAsync(HttpMethod.Patch, path + "/" + Uri.EscapeDataString(id),
                SystemProperties.Strip(item), SystemProperties.Version(item)).ConfigureAwait(false);
            CopyBack(answer, instance);
        }

        public async Task DeleteAsync(T instance)
        {
            var item = JObject.FromObject(instance, client.Serializer);
            var id = SystemProperties.Id(item);
            await client.SendAsync(HttpMethod.Delete, path + "/" + Uri.EscapeDataString(id), null, SystemProperties.Version(item)).ConfigureAwait(false);
        }

        void CopyBack(JToken answer, T instance)
        {
            if (answer is JObject)
            {
                using (var reader = answer.CreateReader())
                {
                    client.Serializer.Populate(reader, instance);
                }
            }
        }
    }

    /// <summary>
    /// The columns the server keeps for each row, which the client does not send in a body.
    /// </summary>
    internal static class SystemProperties
    {
        static readonly string[] names = { "createdAt", "updatedAt", "version", "deleted" };

        public static JObject Strip(JObject item)
        {
            var body = (JObject)item.DeepClone();
            foreach (var name in names)
            {
                var property = body.Property(name, StringComparison.OrdinalIgnoreCase);
                if (property != null)
                    property.Remove();
            }
            return body;
        }

        public static string Id(JObject item)
        {
            var id = item.Property("id", StringComparison.OrdinalIgnoreCase);
            if (id == null || id.Value.Type == JTokenType.Null || (string)id.Value == "")
                throw new ArgumentException("The item has no id.");
            return (string)id.Value;
        }

        public static string Version(JObject item)
        {
            var version = item.Property("version", StringComparison.OrdinalIgnoreCase);
            if (version == null || version.Value.Type == JTokenType.Null || (string)version.Value == "")
                return null;
            return (string)version.Value;
        }
    }
}
