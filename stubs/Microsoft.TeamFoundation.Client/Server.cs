// Stand-in for the TFS 2010 client and server (in-memory), written from the provider's callers.
// This file: the server registry and collections, the catalog of team projects, the configuration
// server and the team project collection client.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Microsoft.TeamFoundation.Framework;
using Microsoft.TeamFoundation.Framework.Client;
using Microsoft.TeamFoundation.Framework.Common;
using Microsoft.TeamFoundation.VersionControl;
using Microsoft.TeamFoundation.VersionControl.Client;
using Microsoft.TeamFoundation.WorkItemTracking;
using Microsoft.TeamFoundation.WorkItemTracking.Client;

namespace Microsoft.TeamFoundation
{
    public class TeamFoundationServiceUnavailableException : Exception
    {
        public TeamFoundationServiceUnavailableException(string message) : base(message) { }
    }
}

namespace Microsoft.TeamFoundation.Framework
{
    /// <summary>
    /// One in-memory server per normalised URI. Every client made for that URI in this process
    /// shares it. All of its state (collections, items, workspaces, work items) is guarded by Sync.
    /// </summary>
    internal sealed class ServerState
    {
        internal static readonly Guid DefaultCollectionId = new Guid("8c1a7e31-0b5e-4d1f-9a52-3f0d6f2f0001");
        private static readonly Dictionary<string, ServerState> Registry = new Dictionary<string, ServerState>();

        internal readonly object Sync = new object();
        internal readonly List<CollectionState> Collections = new List<CollectionState>();

        private ServerState() { Collections.Add(new CollectionState(this, DefaultCollectionId, "DefaultCollection")); }

        internal static ServerState For(Uri uri)
        {
            string key = (uri.Scheme + "://" + uri.Host + ":" + uri.Port + uri.AbsolutePath).ToLowerInvariant().TrimEnd('/');
            lock (Registry)
            {
                ServerState state;
                if (!Registry.TryGetValue(key, out state))
                {
                    state = new ServerState();
                    Registry.Add(key, state);
                }
                return state;
            }
        }

        /// <summary>An unknown id opens a new empty collection under that id.</summary>
        internal CollectionState GetCollection(Guid id)
        {
            lock (Sync)
            {
                CollectionState c = Collections.FirstOrDefault(x => x.Id == id);
                if (c == null)
                {
                    c = new CollectionState(this, id, id.ToString());
                    Collections.Add(c);
                }
                return c;
            }
        }
    }

    internal sealed class CollectionState
    {
        internal readonly ServerState Server;
        internal readonly Guid Id;
        internal readonly string Name;
        internal readonly VersionStore Store = new VersionStore();
        internal readonly WorkItemData WorkItems = new WorkItemData();
        internal readonly VersionControlServer VersionControl;
        internal readonly WorkItemStore WorkItemStore;

        internal CollectionState(ServerState server, Guid id, string name)
        {
            Server = server;
            Id = id;
            Name = name;
            VersionControl = new VersionControlServer(this);
            WorkItemStore = new WorkItemStore(this);
        }
    }
}

namespace Microsoft.TeamFoundation.Framework.Common
{
    public static class CatalogResourceTypes
    {
        public static readonly Guid TeamProject = new Guid("5c0a1d2e-7f31-4b8a-9e44-0d3f6f2f0002");
    }

    public enum CatalogQueryOptions
    {
        None
    }
}

namespace Microsoft.TeamFoundation.Framework.Client
{
    public interface ITeamProjectCollectionService
    {
        IList<TeamProjectCollection> GetCollections();
    }

    public class TeamProjectCollection
    {
        internal TeamProjectCollection(Guid id, string name) { Id = id; Name = name; }

        public Guid Id { get; }
        public string Name { get; }
    }

    internal sealed class CollectionService : ITeamProjectCollectionService
    {
        private readonly ServerState _server;

        internal CollectionService(ServerState server) { _server = server; }

        public IList<TeamProjectCollection> GetCollections()
        {
            lock (_server.Sync)
            {
                return _server.Collections.Select(c => new TeamProjectCollection(c.Id, c.Name)).ToList();
            }
        }
    }

    public class TeamFoundationIdentity
    {
        internal TeamFoundationIdentity(string displayName) { DisplayName = displayName; }

        public string DisplayName { get; }
    }

    public class CatalogResource
    {
        internal CatalogResource(string displayName) { DisplayName = displayName; }

        public string DisplayName { get; }
    }

    /// <summary>
    /// The root node of a collection lists its team projects; a team project node has no children.
    /// </summary>
    public class CatalogNode
    {
        private readonly CollectionState _collection;

        internal CatalogNode(CollectionState collection, string displayName) { _collection = collection; Resource = new CatalogResource(displayName); }

        public CatalogResource Resource { get; }

        /// <summary>
        /// recurse and options are ignored and only the collection's team projects are listed,
        /// unlike the real catalog, which also returns deeper nodes when recurse is true.
        /// </summary>
        public ReadOnlyCollection<CatalogNode> QueryChildren(Guid[] resourceTypes, bool recurse, CatalogQueryOptions options)
        {
            List<CatalogNode> nodes = new List<CatalogNode>();
            bool wantsProjects = resourceTypes == null || resourceTypes.Length == 0 || resourceTypes.Contains(CatalogResourceTypes.TeamProject);
            if (_collection != null && wantsProjects)
            {
                lock (_collection.Server.Sync)
                {
                    foreach (string name in _collection.Store.TeamProjects())
                    {
                        nodes.Add(new CatalogNode(null, name));
                    }
                }
            }
            return nodes.AsReadOnly();
        }
    }
}

namespace Microsoft.TeamFoundation.Client
{
    /// <summary>Never prompts: the signed-in identity is the OS user.</summary>
    public class UICredentialsProvider
    {
    }

    public class TfsConfigurationServer
    {
        /// <summary>
        /// The credentials provider argument is ignored here; the real server uses it to ask for
        /// credentials when they are needed.
        /// </summary>
        public TfsConfigurationServer(Uri uri, UICredentialsProvider provider)
        {
            Uri = uri;
            AuthorizedIdentity = new TeamFoundationIdentity(Environment.UserName);
        }

        public Uri Uri { get; }
        public bool HasAuthenticated { get; private set; }
        public TeamFoundationIdentity AuthorizedIdentity { get; }

        /// <summary>Only a server on this machine answers.</summary>
        public void EnsureAuthenticated()
        {
            // A non-loopback address throws here without any network attempt, whereas the real
            // client contacts the server at any address and fails only when it cannot reach it or
            // authenticate.
            if (!Uri.IsLoopback)
            {
                throw new TeamFoundationServiceUnavailableException("Unable to connect to this Team Foundation Server: " + Uri + ". The server did not answer.");
            }
            HasAuthenticated = true;
        }

        public TfsTeamProjectCollection GetTeamProjectCollection(Guid id)
        {
            return new TfsTeamProjectCollection(ServerState.For(Uri).GetCollection(id));
        }

        /// <summary>
        /// Only ITeamProjectCollectionService is served and any other type gives null, while the
        /// real server also supplies other services, such as identity management.
        /// </summary>
        public T GetService<T>()
        {
            if (typeof(T) == typeof(ITeamProjectCollectionService))
            {
                return (T)(object)new CollectionService(ServerState.For(Uri));
            }
            return default(T);
        }
    }

    public static class TfsConfigurationServerFactory
    {
        public static TfsConfigurationServer GetConfigurationServer(Uri uri) { return new TfsConfigurationServer(uri, new UICredentialsProvider()); }
    }

    public class TfsTeamProjectCollection
    {
        private readonly CollectionState _collection;

        internal TfsTeamProjectCollection(CollectionState collection) { _collection = collection; CatalogNode = new CatalogNode(collection, collection.Name); }

        public string Name { get { return _collection.Name; } }
        public CatalogNode CatalogNode { get; }

        /// <summary>
        /// Only VersionControlServer and WorkItemStore are served and any other type gives null,
        /// while the real collection also supplies other services, such as the common structure
        /// service.
        /// </summary>
        public object GetService(Type t)
        {
            if (t == typeof(VersionControlServer))
            {
                return _collection.VersionControl;
            }
            if (t == typeof(WorkItemStore))
            {
                return _collection.WorkItemStore;
            }
            return null;
        }

        public T GetService<T>() { return (T)GetService(typeof(T)); }
    }
}
