// Stand-in for the TFS 2010 client and server (in-memory), written from the provider's callers.
// This file: the work items of a collection and the store that queries and adds them.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.TeamFoundation.Framework;
using Microsoft.TeamFoundation.WorkItemTracking;

namespace Microsoft.TeamFoundation.WorkItemTracking
{
    /// <summary>The work items of one collection. Callers hold the server lock.</summary>
    internal sealed class WorkItemData
    {
        internal int LastId;
        internal readonly Dictionary<int, Client.WorkItem> Items = new Dictionary<int, Client.WorkItem>();
    }
}

namespace Microsoft.TeamFoundation.WorkItemTracking.Client
{
    public class WorkItemStore
    {
        private readonly CollectionState _collection;

        internal WorkItemStore(CollectionState collection) { _collection = collection; }

        private WorkItemData Data { get { return _collection.WorkItems; } }

        /// <summary>The stored items with those ids; the query text is not interpreted.</summary>
        public WorkItemCollection Query(int[] ids, string wiql)
        {
            lock (_collection.Server.Sync)
            {
                return new WorkItemCollection(ids.Distinct().Where(Data.Items.ContainsKey).Select(id => Data.Items[id]).ToList());
            }
        }

        /// <summary>null when there is no such item.</summary>
        internal WorkItem GetWorkItem(int id)
        {
            lock (_collection.Server.Sync)
            {
                WorkItem item;
                return Data.Items.TryGetValue(id, out item) ? item : null;
            }
        }

        public WorkItem Add(string title)
        {
            lock (_collection.Server.Sync)
            {
                WorkItem item = new WorkItem(++Data.LastId, title);
                Data.Items.Add(item.Id, item);
                return item;
            }
        }
    }

    public class WorkItem
    {
        internal WorkItem(int id, string title)
        {
            Id = id;
            Title = title;
            State = "Active";
            LinkedChangesets = new List<int>();
        }

        public int Id { get; }
        public string Title { get; }
        public string State { get; internal set; }
        public List<int> LinkedChangesets { get; }
    }

    public class WorkItemCollection : IEnumerable
    {
        private readonly List<WorkItem> _items;

        internal WorkItemCollection(List<WorkItem> items) { _items = items; }

        public IEnumerator GetEnumerator() { return _items.GetEnumerator(); }
    }
}
