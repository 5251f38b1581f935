// Stand-in for the Microsoft Graph SDK (1.x-3.x line) and for the Azure directory behind it: only the
// members that src/AzureManager.cs calls. The directory is the JSON file named by the setting
// GraphDirectoryFile ("users", "groups" with member ids in "members", "applications" with "owners"),
// read at each request; the states behind delta tokens are kept beside it, in the same name + ".tokens".
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.Graph
{
    public interface IAuthenticationProvider
    {
        Task AuthenticateRequestAsync(HttpRequestMessage request);
    }

    public class DelegateAuthenticationProvider : IAuthenticationProvider
    {
        private readonly Func<HttpRequestMessage, Task> authenticate;

        public DelegateAuthenticationProvider(Func<HttpRequestMessage, Task> authenticate)
        {
            this.authenticate = authenticate;
        }

        public Task AuthenticateRequestAsync(HttpRequestMessage request) => authenticate(request);
    }

    public class QueryOption
    {
        public QueryOption(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }

        public string Value { get; }
    }

    public class DirectoryObject
    {
        public string Id { get; set; }

        /// <summary>
        /// Annotations and properties with no member of their own, as JObject, JArray or plain values.
        /// </summary>
        [JsonExtensionData]
        public IDictionary<string, object> AdditionalData { get; set; }
    }

    public class User : DirectoryObject
    {
        public string DisplayName { get; set; }
        public string UserPrincipalName { get; set; }
        public string GivenName { get; set; }
        public string Surname { get; set; }
        public string Mail { get; set; }
        public string JobTitle { get; set; }
        public string Department { get; set; }
        public string MobilePhone { get; set; }
        public List<string> BusinessPhones { get; set; }
        public string StreetAddress { get; set; }
        public string PostalCode { get; set; }
        public string City { get; set; }
        public string Country { get; set; }
    }

    public class Group : DirectoryObject
    {
        public string DisplayName { get; set; }
    }

    public class GraphServiceClient
    {
        private readonly IAuthenticationProvider authenticationProvider;

        public GraphServiceClient(IAuthenticationProvider authenticationProvider)
        {
            this.authenticationProvider = authenticationProvider;
        }

        public CollectionRequestBuilder<User> Users => new CollectionRequestBuilder<User>(this, "users");

        public CollectionRequestBuilder<Group> Groups => new CollectionRequestBuilder<Group>(this, "groups");

        public CollectionRequestBuilder<DirectoryObject> Applications => new CollectionRequestBuilder<DirectoryObject>(this, "applications");

        /// <summary>
        /// Runs the authentication provider on the request for path and refuses it without a bearer token.
        /// </summary>
        internal async Task AuthenticateAsync(string path)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, "https://graph.microsoft.com/v1.0/" + path);
            await authenticationProvider.AuthenticateRequestAsync(request);
            var authorization = request.Headers.Authorization;
            if (authorization?.Scheme != "Bearer" || String.IsNullOrEmpty(authorization.Parameter))
            {
                throw new HttpRequestException("401 Unauthorized: no bearer token for " + path);
            }
        }
    }

    public class CollectionRequestBuilder<T> where T : DirectoryObject
    {
        private readonly GraphServiceClient client;
        private readonly string collection;

        internal CollectionRequestBuilder(GraphServiceClient client, string collection)
        {
            this.client = client;
            this.collection = collection;
        }

        public QueryRequestBuilder<T> Delta() =>
            new QueryRequestBuilder<T>(client, collection + "/delta", typeof(T), (directory, deltaToken) => directory.Delta(collection, deltaToken));

        public ItemRequestBuilder<T> this[string id] => new ItemRequestBuilder<T>(client, collection, id);
    }

    public class ItemRequestBuilder<T> where T : DirectoryObject
    {
        private readonly GraphServiceClient client;
        private readonly string collection;
        private readonly string id;

        internal ItemRequestBuilder(GraphServiceClient client, string collection, string id)
        {
            this.client = client;
            this.collection = collection;
            this.id = id;
        }

        public ItemRequest<T> Request() => new ItemRequest<T>(client, collection, id);

        /// <summary>
        /// The groups that list this object as a member.
        /// </summary>
        public QueryRequestBuilder<DirectoryObject> MemberOf => Link("memberOf", typeof(Group),
            directory => directory.Objects("groups").Where(g => DirectoryFile.Ids(g["members"]).Contains(id)));

        public QueryRequestBuilder<DirectoryObject> Members => Listed("members");

        public QueryRequestBuilder<DirectoryObject> Owners => Listed("owners");

        /// <summary>
        /// The users and groups whose ids this object lists under the name link; a group comes marked by
        /// its @odata.type.
        /// </summary>
        private QueryRequestBuilder<DirectoryObject> Listed(string link) => Link(link, typeof(User), directory =>
        {
            var ids = DirectoryFile.Ids(directory.Find(collection, id)[link]);
            return directory.Objects("users").Concat(directory.Objects("groups").Select(g => new JObject(g) { ["@odata.type"] = DirectoryFile.GroupType }))
                .Where(o => ids.Contains((string)o["id"]));
        });

        private QueryRequestBuilder<DirectoryObject> Link(string link, Type itemType, Func<DirectoryFile, IEnumerable<JObject>> query) =>
            new QueryRequestBuilder<DirectoryObject>(client, $"{collection}/{id}/{link}", itemType, (directory, option) => (query(directory).ToList(), null));
    }

    public class QueryRequestBuilder<T> where T : DirectoryObject
    {
        private readonly GraphServiceClient client;
        private readonly string path;
        private readonly Type itemType;
        private readonly Func<DirectoryFile, QueryOption, (List<JObject> Items, string DeltaLink)> query;

        internal QueryRequestBuilder(GraphServiceClient client, string path, Type itemType, Func<DirectoryFile, QueryOption, (List<JObject>, string)> query)
        {
            this.client = client;
            this.path = path;
            this.itemType = itemType;
            this.query = query;
        }

        public CollectionRequest<T> Request(QueryOption option = null) =>
            new CollectionRequest<T>(client, path, () => query(DirectoryFile.Load(), option), itemType);
    }

    public class ItemRequest<T> where T : DirectoryObject
    {
        private readonly GraphServiceClient client;
        private readonly string collection;
        private readonly string id;
        private string select;

        internal ItemRequest(GraphServiceClient client, string collection, string id)
        {
            this.client = client;
            this.collection = collection;
            this.id = id;
        }

        public ItemRequest<T> Select(string properties)
        {
            select = properties;
            return this;
        }

        public async Task<T> GetAsync()
        {
            await client.AuthenticateAsync($"{collection}/{id}");
            return (T)DirectoryFile.ToObject(DirectoryFile.Load().Find(collection, id), typeof(T), select);
        }
    }

    /// <summary>
    /// A query whose results come in pages of PageSize; the last page of a delta query carries
    /// the delta link.
    /// </summary>
    public class CollectionRequest<T> where T : DirectoryObject
    {
        public const int PageSize = 2;

        private readonly GraphServiceClient client;
        private readonly string path;
        private readonly Func<(List<JObject> Items, string DeltaLink)> query;
        private readonly Type itemType;
        private string select;
        private List<T> results;
        private string deltaLink;
        private int skip;

        internal CollectionRequest(GraphServiceClient client, string path, Func<(List<JObject>, string)> query, Type itemType)
        {
            this.client = client;
            this.path = path;
            this.query = query;
            this.itemType = itemType;
        }

        public CollectionRequest<T> Select(string properties)
        {
            select = properties;
            return this;
        }

        public async Task<CollectionPage<T>> GetAsync()
        {
            await client.AuthenticateAsync(path);
            if (results == null)
            {
                var answer = query();
                results = answer.Items.Select(item => (T)DirectoryFile.ToObject(item, itemType, select)).ToList();
                deltaLink = answer.DeltaLink;
            }
            var page = new CollectionPage<T>();
            page.AddRange(results.Skip(skip).Take(PageSize));
            if (skip + PageSize < results.Count)
            {
                var next = (CollectionRequest<T>)MemberwiseClone();
                next.skip += PageSize;
                page.NextPageRequest = next;
            }
            else if (deltaLink != null)
            {
                page.AdditionalData["@odata.deltaLink"] = deltaLink;
            }
            return page;
        }
    }

    public class CollectionPage<T> : List<T> where T : DirectoryObject
    {
        public IList<T> CurrentPage => this;

        public CollectionRequest<T> NextPageRequest { get; set; }

        public IDictionary<string, object> AdditionalData { get; } = new Dictionary<string, object>();
    }

    /// <summary>
    /// The directory file, as it is at one request.
    /// </summary>
    internal class DirectoryFile
    {
        private readonly string path;
        private readonly JObject content;

        private DirectoryFile(string path)
        {
            this.path = path;
            content = JObject.Parse(File.ReadAllText(path));
        }

        public static DirectoryFile Load() => new DirectoryFile(ConfigurationManager.AppSettings["GraphDirectoryFile"]);

        public IEnumerable<JObject> Objects(string collection) => content[collection]?.Children<JObject>() ?? Enumerable.Empty<JObject>();

        public JObject Find(string collection, string id) =>
            Objects(collection).FirstOrDefault(o => (string)o["id"] == id) ?? throw new HttpRequestException($"404 Not Found: {collection}/{id}");

        public const string GroupType = "#microsoft.graph.group";

        public static HashSet<string> Ids(JToken list) => new HashSet<string>(list?.Values<string>() ?? Enumerable.Empty<string>());

        /// <summary>
        /// The object as type (as Group where its @odata.type says so), with only the selected properties,
        /// its id and its annotations.
        /// </summary>
        public static DirectoryObject ToObject(JObject item, Type type, string select)
        {
            var names = select?.Split(',');
            return (DirectoryObject)new JObject(item.Properties().Where(p => names == null || p.Name == "id" || p.Name.Contains("@")
                || names.Contains(p.Name, StringComparer.OrdinalIgnoreCase))).ToObject((string)item["@odata.type"] == GroupType ? typeof(Group) : type);
        }

        /// <summary>
        /// What changed in collection since the state that deltaToken stands for (everything without
        /// one, nothing for "latest"), and a delta link with a token for the state now. A group comes
        /// with its added and removed members in members@delta.
        /// </summary>
        public (List<JObject>, string) Delta(string collection, QueryOption deltaToken)
        {
            var statesPath = path + ".tokens";
            var states = File.Exists(statesPath) ? JObject.Parse(File.ReadAllText(statesPath)) : new JObject();
            var before = deltaToken == null ? new JObject()
                : deltaToken.Value == "latest" ? content
                : (JObject)states[deltaToken.Value] ?? throw new HttpRequestException("400 Bad Request: unknown delta token " + deltaToken.Value);
            var old = before[collection]?.Children<JObject>().ToDictionary(o => (string)o["id"]) ?? new Dictionary<string, JObject>();
            var items = new List<JObject>();
            foreach (var now in Objects(collection))
            {
                var id = (string)now["id"];
                old.TryGetValue(id, out var was);
                old.Remove(id);
                if (JToken.DeepEquals(was, now))
                {
                    continue;
                }
                var item = (JObject)now.DeepClone();
                if (collection == "groups")
                {
                    item.Remove("members");
                    var members = Ids(now["members"]);
                    var formerMembers = Ids(was?["members"]);
                    item["members@delta"] = new JArray(members.Except(formerMembers).Select(m => new JObject { ["id"] = m })
                        .Concat(formerMembers.Except(members).Select(Removed)));
                }
                items.Add(item);
            }
            items.AddRange(old.Keys.Select(Removed));

            var state = content.ToString(Formatting.None);
            var token = String.Concat(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(state)).Take(16).Select(b => b.ToString("x2")));
            states[token] = content;
            File.WriteAllText(statesPath, states.ToString(Formatting.None));
            return (items, $"https://graph.microsoft.com/v1.0/{collection}/delta?$deltatoken={token}");
        }

        private static JObject Removed(string id) => new JObject { ["id"] = id, ["@removed"] = new JObject { ["reason"] = "deleted" } };
    }
}
