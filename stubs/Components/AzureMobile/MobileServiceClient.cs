// Stands in for the Azure Mobile Apps client (Microsoft.WindowsAzure.MobileServices): the client,
// its user and custom login, the attributes the models carry and the JSON settings. Talks to the
// backend stand-in over HTTP with the standard table protocol.
using System;
using System.Globalization;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Microsoft.WindowsAzure.MobileServices.Sync;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace Microsoft.WindowsAzure.MobileServices
{
    public static class CurrentPlatform
    {
        public static void Init()
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class DataTableAttribute : Attribute
    {
        public DataTableAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class UpdatedAtAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class VersionAttribute : Attribute
    {
    }

    public class MobileServiceInvalidOperationException : InvalidOperationException
    {
        /// <summary>
        /// This stub's exception holds only the message, unlike the Azure Mobile Apps client's
        /// MobileServiceInvalidOperationException, which also carries the HttpRequestMessage and
        /// HttpResponseMessage of the failed call.
        /// </summary>
        public MobileServiceInvalidOperationException(string message) : base(message)
        {
        }
    }

    public class MobileServiceUser
    {
        public MobileServiceUser(string userId)
        {
            UserId = userId;
        }

        public string UserId { get; set; }
        public string MobileServiceAuthenticationToken { get; set; }
    }

    /// <summary>
    /// The client's JSON settings: property names lower-cased at the first letter when
    /// CamelCasePropertyNames is set, [UpdatedAt]/[Version] mapped to the system columns, dates
    /// sent as UTC and read back as local time.
    /// </summary>
    public class MobileServiceJsonSerializerSettings : JsonSerializerSettings
    {
        public MobileServiceJsonSerializerSettings()
        {
            ContractResolver = new MobileServiceContractResolver(this);
            NullValueHandling = NullValueHandling.Include;
            DateParseHandling = DateParseHandling.None;
            Converters.Add(new MobileServiceDateTimeConverter());
        }

        public bool CamelCasePropertyNames { get; set; }
    }

    internal class MobileServiceContractResolver : DefaultContractResolver
    {
        readonly MobileServiceJsonSerializerSettings settings;

        public MobileServiceContractResolver(MobileServiceJsonSerializerSettings settings)
        {
            this.settings = settings;
        }

        protected override string ResolvePropertyName(string propertyName)
        {
            if (settings.CamelCasePropertyNames && propertyName.Length > 0)
                return char.ToLowerInvariant(propertyName[0]) + propertyName.Substring(1);
            return propertyName;
        }

        protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
        {
            var property = base.CreateProperty(member, memberSerialization);
            if (member.GetCustomAttribute<UpdatedAtAttribute>() != null)
                property.PropertyName = "updatedAt";
            else if (member.GetCustomAttribute<VersionAttribute>() != null)
                property.PropertyName = "version";
            return property;
        }
    }

    internal class MobileServiceDateTimeConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(DateTime) || objectType == typeof(DateTime?);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var utc = ((DateTime)value).ToUniversalTime();
            writer.WriteValue(utc.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture));
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
                return objectType == typeof(DateTime) ? (object)default(DateTime) : null;
            if (reader.Value is DateTime)
                return ((DateTime)reader.Value).ToLocalTime();
            var parsed = DateTime.Parse((string)reader.Value, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
            return parsed.ToLocalTime();
        }
    }

    public class MobileServiceClient
    {
        readonly HttpClient http;
        MobileServiceJsonSerializerSettings serializerSettings = new MobileServiceJsonSerializerSettings();

        /// <summary>
        /// The handlers argument is ignored in this stub, and every request goes through a plain
        /// HttpClient; the Azure Mobile Apps client chains the given HttpMessageHandlers into the
        /// pipeline its requests pass through.
        /// </summary>
        public MobileServiceClient(string mobileAppUri, params HttpMessageHandler[] handlers)
        {
            MobileAppUri = new Uri(mobileAppUri.TrimEnd('/') + "/");
            http = new HttpClient();
            SyncContext = new MobileServiceSyncContext(this);
        }

        internal Uri MobileAppUri { get; private set; }

        public MobileServiceUser CurrentUser { get; set; }

        public IMobileServiceSyncContext SyncContext { get; private set; }

        public MobileServiceJsonSerializerSettings SerializerSettings
        {
            get { return serializerSettings; }
            set { serializerSettings = value; }
        }

        public IMobileServiceTable<T> GetTable<T>()
        {
            return new MobileServiceTable<T>(this);
        }

        public IMobileServiceSyncTable<T> GetSyncTable<T>()
        {
            return new MobileServiceSyncTable<T>((MobileServiceSyncContext)SyncContext);
        }

        public async Task<MobileServiceUser> LoginAsync(string provider, JObject token)
        {
            var answer = await SendAsync(HttpMethod.Post, ".auth/login/" + provider, token, null).ConfigureAwait(false);
            CurrentUser = ReadUser(answer);
            return CurrentUser;
        }

        public async Task<MobileServiceUser> RefreshUserAsync()
        {
            if (CurrentUser == null)
                throw new InvalidOperationException("No user is signed in.");
            var answer = await SendAsync(HttpMethod.Get, ".auth/refresh", null, null).ConfigureAwait(false);
            CurrentUser = ReadUser(answer);
            return CurrentUser;
        }

        static MobileServiceUser ReadUser(JToken answer)
        {
            var token = answer == null ? null : (string)answer["authenticationToken"];
            var userId = answer == null || answer["user"] == null ? null : (string)answer["user"]["userId"];
            if (string.IsNullOrEmpty(token))
                throw new MobileServiceInvalidOperationException("The login answer holds no authentication token.");
            return new MobileServiceUser(userId) { MobileServiceAuthenticationToken = token };
        }

        internal JsonSerializer Serializer
        {
            get { return JsonSerializer.Create(serializerSettings); }
        }

        internal static string TableName(Type type)
        {
            var attribute = type.GetCustomAttribute<DataTableAttribute>();
            return attribute != null ? attribute.Name : type.Name;
        }

        /// <summary>
        /// One request to the backend; a non-2xx answer throws with the body as its message.
        /// </summary>
        internal async Task<JToken> SendAsync(HttpMethod method, string path, JToken body, string version)
        {
            using (var request = new HttpRequestMessage(method, new Uri(MobileAppUri, path)))
            {
                request.Headers.Add("ZUMO-API-VERSION", "2.0.0");
                if (CurrentUser != null && CurrentUser.MobileServiceAuthenticationToken != null)
                    request.Headers.Add("X-ZUMO-AUTH", CurrentUser.MobileServiceAuthenticationToken);
                if (version != null)
                    request.Headers.TryAddWithoutValidation("If-Match", "\"" + version + "\"");
                if (body != null)
                    request.Content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json");

                using (var response = await http.SendAsync(request).ConfigureAwait(false))
                {
                    var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode)
                        throw new MobileServiceInvalidOperationException(
                            string.IsNullOrEmpty(text) ? response.ReasonPhrase : text);
                    if (string.IsNullOrWhiteSpace(text))
                        return null;
                    using (var reader = new JsonTextReader(new System.IO.StringReader(text)))
                    {
                        reader.DateParseHandling = DateParseHandling.None;
                        return JToken.ReadFrom(reader);
                    }
                }
            }
        }
    }
}
