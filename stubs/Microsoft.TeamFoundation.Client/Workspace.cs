// Stand-in for the TFS 2010 client and server (in-memory), written from the provider's callers.
// This file: a workspace with its mappings, local versions, pending changes and conflicts, and the
// get, pend, undo, check-in and resolve operations. Every public member takes the server's lock.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.TeamFoundation.Framework;
using Microsoft.TeamFoundation.VersionControl;
using Microsoft.TeamFoundation.WorkItemTracking.Client;

namespace Microsoft.TeamFoundation.VersionControl.Client
{
    public class Workspace
    {
        private readonly List<WorkingFolder> _folders = new List<WorkingFolder>();
        /// <summary>Item id to the changeset of the version the workspace has on disk.</summary>
        internal readonly Dictionary<int, int> LocalVersions = new Dictionary<int, int>();
        internal readonly List<PendingChange> Pending = new List<PendingChange>();
        internal readonly List<Conflict> Conflicts = new List<Conflict>();

        internal Workspace(VersionControlServer server, string name, string owner)
        {
            VersionControlServer = server;
            Name = name;
            OwnerName = owner;
            Computer = Environment.MachineName;
        }

        public string Name { get; }
        public string OwnerName { get; }
        internal string Computer { get; }
        public string DisplayName { get { return Name; } }
        public VersionControlServer VersionControlServer { get; }
        /// <summary>
        /// This stub always returns true and checks no permission, unlike the real Workspace, whose
        /// HasCheckInPermission reports whether the user holds check-in permission on the
        /// workspace.
        /// </summary>
        public bool HasCheckInPermission { get { return true; } }

        public WorkingFolder[] Folders
        {
            get { lock (Sync) { return _folders.ToArray(); } }
        }

        private object Sync { get { return VersionControlServer.Sync; } }
        private VersionStore Store { get { return VersionControlServer.Store; } }

        // ---- mappings ----

        /// <summary>Normalised local path to server path through the closest mapping; null when unmapped.</summary>
        internal string MapLocal(string local)
        {
            WorkingFolder best = _folders.Where(f => Paths.Under(local, f.LocalItem, RecursionType.Full, Paths.Sep))
                .OrderByDescending(f => f.LocalItem.Length).FirstOrDefault();
            if (best == null)
            {
                return null;
            }
            string rest = local.Substring(best.LocalItem.Length).Replace(Paths.Sep, '/').TrimStart('/');
            return Paths.CombineServer(best.ServerItem, rest);
        }

        /// <summary>Server path to normalised local path through the closest mapping; null when unmapped.</summary>
        internal string MapServer(string server)
        {
            WorkingFolder best = _folders.Where(f => Paths.Under(server, f.ServerItem, RecursionType.Full, '/'))
                .OrderByDescending(f => f.ServerItem.Length).FirstOrDefault();
            if (best == null)
            {
                return null;
            }
            string rest = server.Substring(best.ServerItem.Length).TrimStart('/');
            return rest.Length == 0 ? best.LocalItem : Path.Combine(best.LocalItem, rest.Replace('/', Paths.Sep));
        }

        /// <summary>A caller's path (server, or local through this workspace) as a server path.</summary>
        private string ToServer(string path) { return Paths.IsServer(path) ? Paths.Server(path) : MapLocal(Paths.Local(path)); }

        public void CreateMapping(WorkingFolder f)
        {
            lock (Sync)
            {
                foreach (CollectionState c in VersionControlServer.Collection.Server.Collections)
                {
                    foreach (Workspace ws in c.Store.Workspaces.Where(w => w != this))
                    {
                        if (ws._folders.Any(o => Paths.Under(f.LocalItem, o.LocalItem, RecursionType.Full, Paths.Sep)
                            || Paths.Under(o.LocalItem, f.LocalItem, RecursionType.Full, Paths.Sep)))
                        {
                            throw new MappingConflictException("The working folder " + f.LocalItem + " is already mapped in workspace " + ws.Name + ".");
                        }
                    }
                }
                _folders.RemoveAll(o => string.Equals(o.LocalItem, f.LocalItem, Paths.Cmp) || string.Equals(o.ServerItem, f.ServerItem, Paths.Cmp));
                _folders.Add(f);
            }
        }

        public void DeleteMapping(WorkingFolder f)
        {
            lock (Sync)
            {
                _folders.RemoveAll(o => string.Equals(o.LocalItem, f.LocalItem, Paths.Cmp) && string.Equals(o.ServerItem, f.ServerItem, Paths.Cmp));
            }
        }

        public bool IsLocalPathMapped(string local)
        {
            lock (Sync)
            {
                return MapLocal(Paths.Local(local)) != null;
            }
        }

        public bool IsServerPathMapped(string server) { return IsServerPathMapped(server, false); }

        public bool IsServerPathMapped(string server, bool includeChildren)
        {
            lock (Sync)
            {
                return MapServer(Paths.Server(server)) != null;
            }
        }

        public string GetServerItemForLocalItem(string local)
        {
            lock (Sync)
            {
                string server = MapLocal(Paths.Local(local));
                if (server == null)
                {
                    throw new ItemNotFoundException("No appropriate mapping exists for " + local + ".");
                }
                return server;
            }
        }

        public string GetLocalItemForServerItem(string server)
        {
            lock (Sync)
            {
                string local = MapServer(Paths.Server(server));
                if (local == null)
                {
                    throw new ItemNotFoundException("The server item " + server + " is not mapped in workspace " + Name + ".");
                }
                return local;
            }
        }

        // ---- pending changes ----

        private PendingChange FindPending(int itemId) { return itemId == 0 ? null : Pending.FirstOrDefault(p => p.ItemId == itemId); }

        private bool LockedByOther(int itemId) { return Store.Workspaces.Any(w => w != this && w.Pending.Any(p => p.ItemId == itemId && p.IsLock)); }

        private int BaseVersion(ItemRecord item)
        {
            int lv;
            return LocalVersions.TryGetValue(item.Id, out lv) ? lv : item.Latest.ChangesetId;
        }

        private static void ApplyLock(PendingChange pc, LockLevel lockLevel)
        {
            if (lockLevel != LockLevel.None)
            {
                pc.ChangeType |= ChangeType.Lock;
                pc.LockLevel = lockLevel;
            }
        }

        /// <summary>Local files and folders named by a path whose last part may hold wildcards.</summary>
        private static IEnumerable<string> OnDisk(string path)
        {
            string full = Paths.Local(path);
            if (!Paths.HasWildcard(full))
            {
                return File.Exists(full) || Directory.Exists(full) ? new[] { full } : new string[0];
            }
            string dir = Path.GetDirectoryName(full);
            return Directory.Exists(dir) ? Directory.GetFileSystemEntries(dir, Paths.Name(full)).Select(Paths.Local) : new string[0];
        }

        public int PendAdd(string path) { return PendAdd(new[] { path }, false); }

        public int PendAdd(string[] paths, bool recursive)
        {
            lock (Sync)
            {
                int count = 0;
                foreach (string path in paths)
                {
                    foreach (string local in OnDisk(path))
                    {
                        count += AddLocal(local, recursive);
                    }
                }
                return count;
            }
        }

        private int AddLocal(string local, bool recursive)
        {
            int count = 0;
            bool folder = Directory.Exists(local);
            string server = MapLocal(local);
            if (server != null && Store.Find(server, Store.LastChangeset) == null && !Pending.Any(p => string.Equals(p.ServerItem, server, Paths.Cmp)))
            {
                Pending.Add(new PendingChange(server, local, ChangeType.Add, folder ? ItemType.Folder : ItemType.File, 0, 0));
                count++;
            }
            if (folder && recursive)
            {
                foreach (string entry in Directory.GetFileSystemEntries(local))
                {
                    count += AddLocal(Paths.Local(entry), true);
                }
            }
            return count;
        }

        public int PendEdit(string path, RecursionType r) { return PendEdit(new[] { path }, r, null, LockLevel.None); }

        public int PendEdit(string[] paths, RecursionType r) { return PendEdit(paths, r, null, LockLevel.None); }

        /// <summary>Files the workspace has a local version of; none while another workspace locks them.</summary>
        public int PendEdit(string[] paths, RecursionType r, string fileType, LockLevel lockLevel)
        {
            lock (Sync)
            {
                int count = 0;
                foreach (string path in paths)
                {
                    string server = ToServer(path);
                    if (server == null)
                    {
                        continue;
                    }
                    foreach (KeyValuePair<ItemRecord, ItemState> kv in Store.Select(server, VersionSpec.Latest, r))
                    {
                        ItemRecord item = kv.Key;
                        int lv;
                        if (item.Type != ItemType.File || !LocalVersions.TryGetValue(item.Id, out lv) || LockedByOther(item.Id))
                        {
                            continue;
                        }
                        PendingChange pc = FindPending(item.Id);
                        if (pc == null)
                        {
                            pc = new PendingChange(kv.Value.Path, MapServer(kv.Value.Path), ChangeType.Edit, ItemType.File, item.Id, lv);
                            Pending.Add(pc);
                        }
                        else if ((pc.ChangeType & ChangeType.Delete) != 0)
                        {
                            continue;
                        }
                        pc.ChangeType |= ChangeType.Edit;
                        ApplyLock(pc, lockLevel);
                        Paths.SetReadOnly(pc.LocalItem, false);
                        count++;
                    }
                }
                return count;
            }
        }

        public int PendDelete(string path)
        {
            lock (Sync)
            {
                string server = ToServer(path);
                ItemRecord item = server == null ? null : Store.Find(server, Store.LastChangeset);
                if (item == null)
                {
                    return 0;
                }
                PendingChange pc = FindPending(item.Id);
                if (pc == null)
                {
                    pc = new PendingChange(item.Latest.Path, MapServer(item.Latest.Path), ChangeType.Delete, item.Type, item.Id, BaseVersion(item));
                    Pending.Add(pc);
                }
                pc.ChangeType = ChangeType.Delete | (pc.ChangeType & ChangeType.Lock);
                if (pc.LocalItem != null && Directory.Exists(pc.LocalItem))
                {
                    Directory.Delete(pc.LocalItem, true);
                }
                Paths.DeleteFile(pc.LocalItem);
                return 1;
            }
        }

        public int PendRename(string oldPath, string newPath) { return PendRename(oldPath, newPath, LockLevel.None, true, false); }

        /// <summary>Renames a held item (or moves a pending add) to newPath.</summary>
        public int PendRename(string oldPath, string newPath, LockLevel lockLevel, bool updateDisk, bool detectFolderAtTarget)
        {
            lock (Sync)
            {
                string from = ToServer(oldPath);
                string to = ToServer(newPath);
                if (from == null || to == null)
                {
                    return 0;
                }
                if (detectFolderAtTarget)
                {
                    ItemRecord atTarget = Store.Find(to, Store.LastChangeset);
                    string targetLocal = MapServer(to);
                    if ((atTarget != null && atTarget.Type == ItemType.Folder) || (targetLocal != null && Directory.Exists(targetLocal)))
                    {
                        to = Paths.CombineServer(to, Paths.Name(from));
                    }
                }
                PendingChange pc = Pending.FirstOrDefault(p => string.Equals(p.ServerItem, from, Paths.Cmp));
                if (pc == null || pc.ItemId != 0)
                {
                    ItemRecord item = pc != null ? Store.Item(pc.ItemId) : Store.Find(from, Store.LastChangeset);
                    if (item == null)
                    {
                        return 0;
                    }
                    if (pc == null)
                    {
                        pc = new PendingChange(from, MapServer(from), ChangeType.None, item.Type, item.Id, BaseVersion(item));
                        Pending.Add(pc);
                    }
                    pc.ChangeType |= ChangeType.Rename;
                    pc.SourceServerItem = pc.SourceServerItem ?? item.Latest.Path;
                }
                string oldLocal = pc.LocalItem;
                pc.ServerItem = to;
                pc.LocalItem = MapServer(to);
                ApplyLock(pc, lockLevel);
                if (updateDisk)
                {
                    Paths.Move(oldLocal, pc.LocalItem);
                }
                return 1;
            }
        }

        /// <summary>This workspace's pending changes at or under a local or server path.</summary>
        private List<PendingChange> Match(string path)
        {
            string local = Paths.IsServer(path) ? null : Paths.Local(path);
            string server = local == null ? Paths.Server(path) : MapLocal(local);
            Func<string, bool> match = server == null ? (p => false) : Paths.Matcher(server, RecursionType.Full);
            return Pending.Where(pc => (local != null && Paths.Under(pc.LocalItem, local, RecursionType.Full, Paths.Sep))
                || match(pc.ServerItem) || (pc.SourceServerItem != null && match(pc.SourceServerItem))).ToList();
        }

        public int Undo(string[] paths, bool updateDisk)
        {
            lock (Sync)
            {
                List<PendingChange> hit = paths.SelectMany(Match).Distinct().ToList();
                foreach (PendingChange pc in hit)
                {
                    Pending.Remove(pc);
                    if (updateDisk && pc.ItemId != 0)
                    {
                        Restore(pc);
                    }
                }
                return hit.Count;
            }
        }

        /// <summary>Puts the disk back as it was before an undone change (an add leaves the file alone).</summary>
        private void Restore(PendingChange pc)
        {
            ItemRecord item = Store.Item(pc.ItemId);
            ItemState state = item.At(pc.Version) ?? item.Latest;
            string home = MapServer(state.Path);
            if (home == null)
            {
                return;
            }
            if ((pc.ChangeType & ChangeType.Rename) != 0)
            {
                Paths.Move(pc.LocalItem, home);
            }
            if ((pc.ChangeType & (ChangeType.Edit | ChangeType.Delete)) == 0)
            {
                return;
            }
            if (item.Type == ItemType.File)
            {
                Paths.WriteFile(home, state.Content, true);
                return;
            }
            Directory.CreateDirectory(home);
            foreach (KeyValuePair<int, int> lv in LocalVersions)
            {
                ItemRecord child = Store.Item(lv.Key);
                ItemState had = child.At(lv.Value);
                if (had != null && !had.Deleted && Paths.Under(had.Path, state.Path, RecursionType.Full, '/'))
                {
                    if (child.Type == ItemType.File)
                    {
                        Paths.WriteFile(MapServer(had.Path), had.Content, true);
                    }
                    else
                    {
                        Directory.CreateDirectory(MapServer(had.Path));
                    }
                }
            }
        }

        public PendingChange[] GetPendingChanges()
        {
            lock (Sync)
            {
                return Pending.ToArray();
            }
        }

        public PendingChange[] GetPendingChanges(string path) { return GetPendingChanges(new[] { path }); }

        public PendingChange[] GetPendingChanges(string[] paths)
        {
            lock (Sync)
            {
                if (paths == null)
                {
                    return Pending.ToArray();
                }
                HashSet<PendingChange> hit = new HashSet<PendingChange>(paths.SelectMany(Match));
                return Pending.Where(hit.Contains).ToArray();
            }
        }

        // ---- check-in ----

        public int CheckIn(PendingChange[] changes, string comment) { return CheckIn(changes, comment, null, null, null); }

        /// <summary>
        /// Checks in those of the given changes still pending here as one changeset. A stale edit
        /// records a conflict and throws CheckinException before anything is checked in.
        /// </summary>
        public int CheckIn(PendingChange[] changes, string comment, CheckinNote note, WorkItemCheckinInfo[] workItems, PolicyOverrideInfo policyOverride)
        {
            lock (Sync)
            {
                List<PendingChange> todo = Pending.Where(pc => changes != null && changes.Any(c => c != null
                    && (c == pc || string.Equals(c.ServerItem, pc.ServerItem, Paths.Cmp))))
                    .OrderBy(pc => pc.ServerItem, StringComparer.OrdinalIgnoreCase).ToList();
                if (!todo.Any(pc => (pc.ChangeType & ~ChangeType.Lock) != ChangeType.None))
                {
                    Pending.RemoveAll(todo.Contains);
                    return 0;
                }
                List<string> stale = new List<string>();
                foreach (PendingChange pc in todo)
                {
                    if (pc.ItemId == 0)
                    {
                        if (Store.Find(pc.ServerItem, Store.LastChangeset) != null)
                        {
                            throw new CheckinException("The item " + pc.ServerItem + " already exists on the server.");
                        }
                        continue;
                    }
                    ItemRecord item = Store.Item(pc.ItemId);
                    if (LockedByOther(item.Id))
                    {
                        throw new CheckinException("The item " + pc.ServerItem + " is locked by another workspace.");
                    }
                    if ((pc.ChangeType & ChangeType.Edit) != 0 && pc.Version < item.Latest.ChangesetId)
                    {
                        RecordConflict(item, pc.ServerItem, pc.LocalItem, pc.Version, item.Latest.ChangesetId);
                        stale.Add(pc.ServerItem);
                    }
                }
                if (stale.Count > 0)
                {
                    throw new CheckinException("Conflict: a newer version is on the server; resolve the conflicts and check in again: " + string.Join(", ", stale));
                }

                Changeset cs = Store.NewChangeset(VersionControlServer.AuthorizedUser, comment, note);
                List<Change> done = new List<Change>();
                foreach (PendingChange pc in todo)
                {
                    if (pc.ItemId == 0)
                    {
                        CommitAdd(pc, cs, done);
                    }
                    else if ((pc.ChangeType & ~ChangeType.Lock) != ChangeType.None)
                    {
                        CommitChange(pc, cs, done);
                    }
                }
                Pending.RemoveAll(todo.Contains);
                cs.Changes = done.ToArray();
                cs.WorkItems = LinkWorkItems(workItems, cs.ChangesetId);
                return cs.ChangesetId;
            }
        }

        private void CommitAdd(PendingChange pc, Changeset cs, List<Change> done)
        {
            Store.EnsureFolders(Paths.Parent(pc.ServerItem), cs, done, this);
            if (Store.Find(pc.ServerItem, cs.ChangesetId) != null)
            {
                return;
            }
            ItemRecord item = Store.NewItem(pc.ItemType);
            byte[] content = pc.ItemType == ItemType.File && File.Exists(pc.LocalItem) ? File.ReadAllBytes(pc.LocalItem) : null;
            done.Add(new Change(ChangeType.Add, new Item(item, Store.Write(item, cs, pc.ServerItem, false, content))));
            LocalVersions[item.Id] = cs.ChangesetId;
            Paths.SetReadOnly(pc.LocalItem, true);
        }

        private void CommitChange(PendingChange pc, Changeset cs, List<Change> done)
        {
            ItemRecord item = Store.Item(pc.ItemId);
            ItemState last = item.Latest;
            ChangeType type = pc.ChangeType & ~ChangeType.Lock;
            // the item and, for a folder, everything under it
            List<ItemRecord> tree = Store.Items.Where(i => !i.Latest.Deleted && i != item
                && Paths.Under(i.Latest.Path, last.Path, RecursionType.Full, '/')).ToList();
            if ((type & ChangeType.Delete) != 0)
            {
                foreach (ItemRecord child in tree)
                {
                    Store.Write(child, cs, child.Latest.Path, true, child.Latest.Content);
                    LocalVersions.Remove(child.Id);
                }
                done.Add(new Change(type, new Item(item, Store.Write(item, cs, last.Path, true, last.Content))));
                LocalVersions.Remove(item.Id);
                return;
            }
            if ((type & ChangeType.Rename) != 0)
            {
                Store.EnsureFolders(Paths.Parent(pc.ServerItem), cs, done, this);
                foreach (ItemRecord child in tree)
                {
                    Store.Write(child, cs, pc.ServerItem + child.Latest.Path.Substring(last.Path.Length), false, child.Latest.Content);
                    LocalVersions[child.Id] = cs.ChangesetId;
                }
            }
            byte[] content = last.Content;
            if ((type & ChangeType.Edit) != 0 && File.Exists(pc.LocalItem))
            {
                content = File.ReadAllBytes(pc.LocalItem);
            }
            done.Add(new Change(type, new Item(item, Store.Write(item, cs, pc.ServerItem, false, content))));
            LocalVersions[item.Id] = cs.ChangesetId;
            Paths.SetReadOnly(pc.LocalItem, true);
        }

        /// <summary>Links the work items to the changeset; those with Resolve become Resolved.</summary>
        private WorkItem[] LinkWorkItems(WorkItemCheckinInfo[] infos, int changesetId)
        {
            List<WorkItem> linked = new List<WorkItem>();
            foreach (WorkItemCheckinInfo info in infos ?? new WorkItemCheckinInfo[0])
            {
                WorkItem wi = VersionControlServer.Collection.WorkItemStore.GetWorkItem(info.WorkItem.Id) ?? info.WorkItem;
                if ((info.CheckinAction & WorkItemCheckinAction.Resolve) != 0)
                {
                    wi.State = "Resolved";
                }
                wi.LinkedChangesets.Add(changesetId);
                linked.Add(wi);
            }
            return linked.ToArray();
        }

        // ---- get ----

        public GetStatus Get(VersionSpec v, GetOptions o)
        {
            string[] roots;
            lock (Sync)
            {
                roots = _folders.Select(f => f.ServerItem).ToArray();
            }
            return Get(roots, v, RecursionType.Full, o);
        }

        public GetStatus Get(string[] items, VersionSpec v, RecursionType r, GetOptions o)
        {
            lock (Sync)
            {
                GetStatus status = new GetStatus();
                foreach (string path in items)
                {
                    string server = ToServer(path);
                    if (server == null || MapServer(server) == null)
                    {
                        status.Failures.Add(new Failure("No appropriate mapping exists for " + path + "."));
                        continue;
                    }
                    GetUnder(server, v ?? VersionSpec.Latest, r, o, status);
                }
                return status;
            }
        }

        private void GetUnder(string server, VersionSpec v, RecursionType r, GetOptions o, GetStatus status)
        {
            // item id -> its state at the asked version (null or deleted: remove it locally)
            Dictionary<int, ItemState> targets = new Dictionary<int, ItemState>();
            foreach (KeyValuePair<ItemRecord, ItemState> kv in Store.Select(server, v, r))
            {
                targets[kv.Key.Id] = kv.Value;
            }
            Func<string, bool> match = Paths.Matcher(server, r);
            foreach (KeyValuePair<int, int> lv in LocalVersions.ToList())
            {
                ItemRecord item = Store.Item(lv.Key);
                ItemState had = item.At(lv.Value);
                int cs = Store.Resolve(v, item);
                if (!targets.ContainsKey(item.Id) && had != null && match(had.Path) && cs >= 0)
                {
                    targets[item.Id] = item.At(cs);
                }
            }
            List<string> emptiedFolders = new List<string>();
            foreach (KeyValuePair<int, ItemState> t in targets.OrderBy(t => t.Key))
            {
                GetItem(Store.Item(t.Key), t.Value, o, status, emptiedFolders);
            }
            foreach (string dir in emptiedFolders.OrderByDescending(d => d.Length))
            {
                if (Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any())
                {
                    Directory.Delete(dir);
                }
            }
        }

        private void GetItem(ItemRecord item, ItemState target, GetOptions o, GetStatus status, List<string> emptiedFolders)
        {
            int lv;
            bool hasLocal = LocalVersions.TryGetValue(item.Id, out lv);
            ItemState had = hasLocal ? item.At(lv) : null;
            string oldLocal = had == null ? null : MapServer(had.Path);
            bool exists = target != null && !target.Deleted;
            string local = exists ? MapServer(target.Path) : oldLocal;
            int their = target == null ? 0 : target.ChangesetId;
            PendingChange pc = FindPending(item.Id);
            if (local == null || (!exists && !hasLocal)
                || (pc != null && (pc.ChangeType & (ChangeType.Delete | ChangeType.Rename)) != 0))
            {
                return;
            }
            if (item.Type == ItemType.Folder)
            {
                if (exists && (!Directory.Exists(local) || !hasLocal || lv != their))
                {
                    Directory.CreateDirectory(local);
                    LocalVersions[item.Id] = their;
                }
                else if (!exists)
                {
                    emptiedFolders.Add(local);
                    LocalVersions.Remove(item.Id);
                }
                return;
            }

            bool overwrite = (o & GetOptions.Overwrite) != 0;
            bool getAll = (o & GetOptions.GetAll) != 0;
            bool present = File.Exists(local);
            bool differs = exists ? !Paths.SameContent(local, target.Content) : present;
            bool moved = oldLocal != null && !string.Equals(oldLocal, local, Paths.Cmp);
            bool editing = pc != null && (pc.ChangeType & ChangeType.Edit) != 0;
            PendingChange addHere = Pending.FirstOrDefault(p => p.ItemId == 0 && string.Equals(p.LocalItem, local, Paths.Cmp));
            if (hasLocal && lv == their && present == exists && !moved && !getAll)
            {
                return; // up to date
            }
            if (addHere != null)
            {
                if (differs)
                {
                    GetConflict(item, target, local, 0, status);
                }
                return;
            }
            if (editing)
            {
                if (pc.Version < their && !overwrite)
                {
                    GetConflict(item, target, local, pc.Version, status);
                }
                else if (pc.Version < their || (overwrite && getAll))
                {
                    Replace(item, local, oldLocal, target, false, status);
                    pc.Version = their;
                }
                else if (getAll && differs)
                {
                    GetConflict(item, target, local, pc.Version, status);
                }
                return;
            }
            if (Paths.IsWritable(local) && differs && !overwrite)
            {
                GetConflict(item, target, local, hasLocal ? lv : 0, status);
                return;
            }
            Replace(item, local, oldLocal, target, true, status);
        }

        /// <summary>Writes the target version to disk (or removes it) and records the local version.</summary>
        private void Replace(ItemRecord item, string local, string oldLocal, ItemState target, bool readOnly, GetStatus status)
        {
            if (target == null || target.Deleted)
            {
                Paths.DeleteFile(local);
                LocalVersions.Remove(item.Id);
            }
            else
            {
                Paths.WriteFile(local, target.Content, readOnly);
                if (oldLocal != null && !string.Equals(oldLocal, local, Paths.Cmp))
                {
                    Paths.DeleteFile(oldLocal);
                }
                LocalVersions[item.Id] = target.ChangesetId;
            }
        }

        /// <summary>Counts and records a get conflict, unless the user already kept theirs against that version.</summary>
        private void GetConflict(ItemRecord item, ItemState target, string local, int yours, GetStatus status)
        {
            int their = target == null ? 0 : target.ChangesetId;
            if (Conflicts.Any(c => c.IsResolved && c.ItemId == item.Id && c.TheirVersion == their && c.Resolution == Resolution.AcceptYours))
            {
                return;
            }
            RecordConflict(item, target != null ? target.Path : item.Latest.Path, local, yours, their);
            status.NumConflicts++;
        }

        private void RecordConflict(ItemRecord item, string server, string local, int yours, int their)
        {
            Conflicts.RemoveAll(c => !c.IsResolved && c.ItemId == item.Id);
            Conflicts.Add(new Conflict(++Store.LastConflictId, item.Id, server, local, yours, their));
        }

        // ---- local versions and conflicts ----

        public LocalVersion[][] GetLocalVersions(ItemSpec[] items, bool sortData)
        {
            lock (Sync)
            {
                LocalVersion[][] result = new LocalVersion[items.Length][];
                for (int i = 0; i < items.Length; i++)
                {
                    List<LocalVersion> found = new List<LocalVersion>();
                    string server = ToServer(items[i].Item);
                    Func<string, bool> match = server == null ? (p => false) : Paths.Matcher(server, items[i].RecursionType);
                    foreach (KeyValuePair<int, int> lv in LocalVersions)
                    {
                        ItemState had = Store.Item(lv.Key).At(lv.Value);
                        string local = had == null ? null : MapServer(had.Path);
                        if (local != null && match(had.Path))
                        {
                            found.Add(new LocalVersion(local, lv.Value));
                        }
                    }
                    if (sortData)
                    {
                        found.Sort((a, b) => string.Compare(a.Item, b.Item, Paths.Cmp));
                    }
                    result[i] = found.ToArray();
                }
                return result;
            }
        }

        public Conflict[] QueryConflicts(string[] paths, bool recursive)
        {
            lock (Sync)
            {
                RecursionType r = recursive ? RecursionType.Full : RecursionType.None;
                return Conflicts.Where(c => !c.IsResolved && (paths == null || paths.Length == 0 || paths.Any(p => string.IsNullOrEmpty(p)
                    || (Paths.IsServer(p) ? Paths.Under(c.ServerPath, Paths.Server(p), r, '/')
                        : Paths.Under(c.LocalPath, Paths.Local(p), r, Paths.Sep))))).ToArray();
            }
        }

        /// <summary>
        /// AcceptYours: the change's base and the local version become the version met; the file
        /// stays. AcceptTheirs: the file gets the version met and any pending edit is undone.
        /// </summary>
        public void ResolveConflict(Conflict c)
        {
            lock (Sync)
            {
                Conflict mine = Conflicts.FirstOrDefault(x => x.ConflictId == c.ConflictId);
                if (mine == null || mine.IsResolved || c.Resolution == Resolution.None)
                {
                    return;
                }
                mine.Resolution = c.Resolution;
                ItemRecord item = Store.Item(mine.ItemId);
                PendingChange pc = FindPending(item.Id)
                    ?? Pending.FirstOrDefault(p => p.ItemId == 0 && string.Equals(p.LocalItem, mine.LocalPath, Paths.Cmp));
                if (mine.Resolution == Resolution.AcceptYours)
                {
                    if (pc != null && pc.ItemId != 0)
                    {
                        pc.Version = mine.TheirVersion;
                    }
                    LocalVersions[item.Id] = mine.TheirVersion;
                }
                else
                {
                    if (pc != null && (pc.ItemId == 0 || (pc.ChangeType & ~(ChangeType.Edit | ChangeType.Lock)) == ChangeType.None))
                    {
                        Pending.Remove(pc);
                    }
                    else if (pc != null)
                    {
                        pc.ChangeType &= ~ChangeType.Edit;
                    }
                    ItemState theirs = item.At(mine.TheirVersion);
                    if (theirs == null || theirs.Deleted)
                    {
                        Paths.DeleteFile(mine.LocalPath);
                        LocalVersions.Remove(item.Id);
                    }
                    else
                    {
                        Paths.WriteFile(mine.LocalPath, theirs.Content, true);
                        LocalVersions[item.Id] = theirs.ChangesetId;
                    }
                }
                mine.IsResolved = true;
            }
        }
    }
}
