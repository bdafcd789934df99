// Stand-in for the TFS 2010 client and server (in-memory), written from the provider's callers.
// This file: the version-control service of one collection (workspaces, items, pending sets,
// branches, labels, history). Every member takes the server's lock.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.TeamFoundation.Framework;
using Microsoft.TeamFoundation.VersionControl;

namespace Microsoft.TeamFoundation.VersionControl.Client
{
    /// <summary>
    /// An in-memory imitation of the TFS version-control service for one collection, where every
    /// member works on the collection's shared store under the server's single lock rather than
    /// calling a server.
    /// </summary>
    public class VersionControlServer
    {
        internal readonly CollectionState Collection;

        internal VersionControlServer(CollectionState collection) { Collection = collection; }

        internal object Sync { get { return Collection.Server.Sync; } }
        internal VersionStore Store { get { return Collection.Store; } }

        /// <summary>
        /// Gives the local process's user name from Environment.UserName, whereas in TFS this is
        /// the identity that the server authenticated for the connection.
        /// </summary>
        public string AuthorizedUser { get { return Environment.UserName; } }

        /// <summary>
        /// A server path, or a local path translated through whichever workspace of this
        /// collection maps it; null when none does.
        /// </summary>
        internal string ToServer(string path)
        {
            if (Paths.IsServer(path))
            {
                return Paths.Server(path);
            }
            string local = Paths.Local(path);
            foreach (Workspace ws in Store.Workspaces)
            {
                string server = ws.MapLocal(local);
                if (server != null)
                {
                    return server;
                }
            }
            return null;
        }

        private static bool Matches(string value, string filter) { return filter == null || string.Equals(value, filter, Paths.Cmp); }

        public Workspace CreateWorkspace(string name, string owner)
        {
            lock (Sync)
            {
                if (Store.Workspaces.Any(w => Matches(w.Name, name) && Matches(w.OwnerName, owner)))
                {
                    throw new WorkspaceExistsException("The workspace " + name + ";" + owner + " already exists.");
                }
                Workspace ws = new Workspace(this, name, owner);
                Store.Workspaces.Add(ws);
                return ws;
            }
        }

        public Workspace[] QueryWorkspaces(string name, string owner, string computer)
        {
            lock (Sync)
            {
                return Store.Workspaces.Where(w => Matches(w.Name, name) && Matches(w.OwnerName, owner) && Matches(w.Computer, computer)).ToArray();
            }
        }

        public Workspace GetWorkspace(string name, string owner)
        {
            Workspace ws = QueryWorkspaces(name, owner, null).FirstOrDefault();
            if (ws == null)
            {
                throw new WorkspaceNotFoundException("The workspace " + name + ";" + owner + " does not exist.");
            }
            return ws;
        }

        public bool DeleteWorkspace(string name, string owner)
        {
            lock (Sync)
            {
                return Store.Workspaces.RemoveAll(w => Matches(w.Name, name) && Matches(w.OwnerName, owner)) > 0;
            }
        }

        public Item GetItem(string path)
        {
            lock (Sync)
            {
                string server = ToServer(path);
                ItemRecord item = server == null ? null : Store.Find(server, Store.LastChangeset);
                if (item == null)
                {
                    throw new ItemNotFoundException("The item " + path + " could not be found on the server.");
                }
                return new Item(item, item.Latest);
            }
        }

        public ItemSet GetItems(string path, RecursionType r) { return GetItems(path, VersionSpec.Latest, r); }

        public ItemSet GetItems(string path, VersionSpec v, RecursionType r)
        {
            lock (Sync)
            {
                string server = ToServer(path);
                if (server == null)
                {
                    return new ItemSet(new Item[0]);
                }
                return new ItemSet(Store.Select(server, v, r).Select(kv => new Item(kv.Key, kv.Value)).ToArray());
            }
        }

        public PendingSet[] QueryPendingSets(string[] paths, RecursionType r, string workspaceName, string owner)
        {
            lock (Sync)
            {
                List<Func<string, bool>> matchers = paths == null ? null
                    : paths.Select(ToServer).Where(s => s != null).Select(s => Paths.Matcher(s, r)).ToList();
                List<PendingSet> sets = new List<PendingSet>();
                foreach (Workspace ws in Store.Workspaces.Where(w => Matches(w.Name, workspaceName) && Matches(w.OwnerName, owner)))
                {
                    PendingChange[] changes = ws.Pending.Where(pc => matchers == null
                        || matchers.Any(m => m(pc.ServerItem) || (pc.SourceServerItem != null && m(pc.SourceServerItem)))).ToArray();
                    if (changes.Length > 0)
                    {
                        sets.Add(new PendingSet(ws, changes));
                    }
                }
                return sets.ToArray();
            }
        }

        /// <summary>Copies the items under source at v to target in one new changeset.</summary>
        public int CreateBranch(string source, string target, VersionSpec v)
        {
            lock (Sync)
            {
                string from = ToServer(source);
                string to = ToServer(target);
                if (from == null || to == null)
                {
                    throw new ItemNotFoundException("No appropriate mapping exists for " + (from == null ? source : target) + ".");
                }
                List<KeyValuePair<ItemRecord, ItemState>> items = Store.Select(from, v, RecursionType.Full);
                if (items.Count == 0)
                {
                    throw new ItemNotFoundException("The item " + source + " could not be found on the server.");
                }
                if (Store.Find(to, Store.LastChangeset) != null)
                {
                    throw new VersionControlException("The item " + to + " already exists.");
                }
                Changeset cs = Store.NewChangeset(AuthorizedUser, "Branched from " + from, null);
                List<Change> changes = new List<Change>();
                foreach (KeyValuePair<ItemRecord, ItemState> kv in items)
                {
                    string path = to + kv.Value.Path.Substring(from.Length);
                    Store.EnsureFolders(Paths.Parent(path), cs, changes, null);
                    if (Store.Find(path, cs.ChangesetId) == null)
                    {
                        ItemRecord copy = Store.NewItem(kv.Key.Type);
                        changes.Add(new Change(ChangeType.Add, new Item(copy, Store.Write(copy, cs, path, false, kv.Value.Content))));
                    }
                }
                cs.Changes = changes.ToArray();
                return cs.ChangesetId;
            }
        }

        public VersionControlLabel[] QueryLabels(string labelName, string labelScope, string owner, bool includeItems)
        {
            lock (Sync)
            {
                string scope = string.IsNullOrEmpty(labelScope) ? null : ToServer(labelScope);
                return Store.Labels.Where(l => Matches(l.Name, labelName) && Matches(l.OwnerName, owner)
                    && (scope == null || Paths.Under(l.Scope, scope, RecursionType.Full, '/'))).ToArray();
            }
        }

        /// <summary>Creates the label, or with Merge/Replace updates the stored one of that name and scope.</summary>
        public LabelResult[] CreateLabel(VersionControlLabel label, LabelItemSpec[] items, LabelChildOption option)
        {
            lock (Sync)
            {
                if (!Paths.IsServer(label.Scope))
                {
                    label.Scope = ToServer(label.Scope) ?? "$/";
                }
                VersionControlLabel stored = Store.Labels.FirstOrDefault(l => string.Equals(l.Name, label.Name, Paths.Cmp) && string.Equals(l.Scope, label.Scope, Paths.Cmp));
                if (stored == null)
                {
                    stored = label;
                    stored.Server = this;
                    stored.OwnerName = stored.OwnerName ?? AuthorizedUser;
                    Store.Labels.Add(stored);
                }
                else if (option == LabelChildOption.Fail)
                {
                    throw new VersionControlException("The label " + label.Name + "@" + label.Scope + " already exists.");
                }
                else if (option == LabelChildOption.Replace)
                {
                    stored.Versions.Clear();
                }
                foreach (LabelItemSpec spec in items ?? new LabelItemSpec[0])
                {
                    string server = ToServer(spec.ItemSpec.Item);
                    if (server == null)
                    {
                        continue;
                    }
                    foreach (KeyValuePair<ItemRecord, ItemState> kv in Store.Select(server, spec.Version, spec.ItemSpec.RecursionType))
                    {
                        if (spec.Exclude)
                        {
                            stored.Versions.Remove(kv.Key.Id);
                        }
                        else
                        {
                            stored.Versions[kv.Key.Id] = kv.Value.ChangesetId;
                        }
                    }
                }
                return new[] { new LabelResult(stored.Name, stored.Scope) };
            }
        }

        /// <summary>
        /// This overload drops includeDownloadInfo, and the overload it calls never reads
        /// deletionId, includeChanges or slotMode, so returned changesets always carry their
        /// Changes; in the TFS client includeChanges decides whether Changes is filled and
        /// deletionId selects a deleted item.
        /// </summary>
        public IEnumerable QueryHistory(string path, VersionSpec version, int deletionId, RecursionType recursion, string user,
            VersionSpec versionFrom, VersionSpec versionTo, int maxCount, bool includeChanges, bool slotMode, bool includeDownloadInfo)
        {
            return QueryHistory(path, version, deletionId, recursion, user, versionFrom, versionTo, maxCount, includeChanges, slotMode);
        }

        /// <summary>Changesets touching path (or under it with recursion), newest first.</summary>
        public IEnumerable QueryHistory(string path, VersionSpec version, int deletionId, RecursionType recursion, string user,
            VersionSpec versionFrom, VersionSpec versionTo, int maxCount, bool includeChanges, bool slotMode)
        {
            lock (Sync)
            {
                List<Changeset> result = new List<Changeset>();
                string server = ToServer(path);
                if (server == null)
                {
                    return result;
                }
                Func<string, bool> match = Paths.Matcher(server, recursion);
                int from = Bound(versionFrom, 0);
                int upTo = Math.Min(Bound(version, int.MaxValue), Bound(versionTo, int.MaxValue));
                for (int i = Store.Changesets.Count - 1; i >= 0 && (maxCount <= 0 || result.Count < maxCount); i--)
                {
                    Changeset cs = Store.Changesets[i];
                    if (cs.ChangesetId >= from && cs.ChangesetId <= upTo && Matches(cs.Owner, user)
                        && cs.Changes.Any(c => match(c.Item.ServerItem)))
                    {
                        result.Add(cs);
                    }
                }
                return result;
            }
        }

        private static int Bound(VersionSpec v, int unbounded)
        {
            ChangesetVersionSpec changeset = v as ChangesetVersionSpec;
            return changeset == null ? unbounded : changeset.ChangesetId;
        }
    }
}
