// Stand-in for the TFS 2010 client and server (in-memory), written from the provider's callers.
// This file: the in-memory version-control store, path helpers and the plain data types
// (enums, exceptions, version specs, items, changes, changesets, labels, conflicts).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.TeamFoundation.VersionControl.Client;
using Microsoft.TeamFoundation.WorkItemTracking.Client;

namespace Microsoft.TeamFoundation.VersionControl
{
    /// <summary>One version of an item: where it was, whether deleted, its content.</summary>
    internal sealed class ItemState
    {
        internal int ChangesetId;
        internal string Path;
        internal bool Deleted;
        internal byte[] Content;
        internal DateTime Date;
    }

    internal sealed class ItemRecord
    {
        internal int Id;
        internal ItemType Type;
        internal readonly List<ItemState> Versions = new List<ItemState>();

        internal ItemState Latest { get { return Versions[Versions.Count - 1]; } }

        /// <summary>The item as of changeset cs (null when it did not exist yet).</summary>
        internal ItemState At(int cs)
        {
            for (int i = Versions.Count - 1; i >= 0; i--)
            {
                if (Versions[i].ChangesetId <= cs)
                {
                    return Versions[i];
                }
            }
            return null;
        }

        /// <summary>As At, but null for a deleted item.</summary>
        internal ItemState Live(int cs)
        {
            ItemState s = At(cs);
            return s == null || s.Deleted ? null : s;
        }
    }

    /// <summary>Everything version control keeps for one collection. Callers hold the server lock.</summary>
    internal sealed class VersionStore
    {
        internal readonly List<ItemRecord> Items = new List<ItemRecord>();
        internal readonly List<Changeset> Changesets = new List<Changeset>();
        internal readonly List<VersionControlLabel> Labels = new List<VersionControlLabel>();
        internal readonly List<Workspace> Workspaces = new List<Workspace>();
        internal int LastConflictId;

        internal int LastChangeset
        {
            get { return Changesets.Count == 0 ? 0 : Changesets[Changesets.Count - 1].ChangesetId; }
        }

        internal ItemRecord Item(int id) { return Items[id - 1]; }

        /// <summary>The non-deleted item at this server path as of changeset cs.</summary>
        internal ItemRecord Find(string path, int cs)
        {
            foreach (ItemRecord item in Items)
            {
                ItemState s = item.Live(cs);
                if (s != null && string.Equals(s.Path, path, Paths.Cmp))
                {
                    return item;
                }
            }
            return null;
        }

        /// <summary>The changeset the spec names for this item; -1 when a label does not hold it.</summary>
        internal int Resolve(VersionSpec spec, ItemRecord item)
        {
            ChangesetVersionSpec changeset = spec as ChangesetVersionSpec;
            if (changeset != null)
            {
                return changeset.ChangesetId;
            }
            LabelVersionSpec label = spec as LabelVersionSpec;
            if (label != null)
            {
                foreach (VersionControlLabel l in Labels)
                {
                    int version;
                    if (string.Equals(l.Name, label.Label, Paths.Cmp) && l.Versions.TryGetValue(item.Id, out version))
                    {
                        return version;
                    }
                }
                return -1;
            }
            return LastChangeset;
        }

        /// <summary>Non-deleted items at or under a server path (last part may hold wildcards), by path.</summary>
        internal List<KeyValuePair<ItemRecord, ItemState>> Select(string server, VersionSpec spec, RecursionType r)
        {
            Func<string, bool> match = Paths.Matcher(server, r);
            List<KeyValuePair<ItemRecord, ItemState>> list = new List<KeyValuePair<ItemRecord, ItemState>>();
            foreach (ItemRecord item in Items)
            {
                int cs = Resolve(spec ?? VersionSpec.Latest, item);
                ItemState s = cs < 0 ? null : item.Live(cs);
                if (s != null && match(s.Path))
                {
                    list.Add(new KeyValuePair<ItemRecord, ItemState>(item, s));
                }
            }
            list.Sort((a, b) => string.Compare(a.Value.Path, b.Value.Path, Paths.Cmp));
            return list;
        }

        internal Changeset NewChangeset(string owner, string comment, CheckinNote note)
        {
            Changeset cs = new Changeset(LastChangeset + 1, owner, DateTime.Now, comment, note);
            Changesets.Add(cs);
            return cs;
        }

        internal ItemRecord NewItem(ItemType type)
        {
            ItemRecord item = new ItemRecord { Id = Items.Count + 1, Type = type };
            Items.Add(item);
            return item;
        }

        internal ItemState Write(ItemRecord item, Changeset cs, string path, bool deleted, byte[] content)
        {
            ItemState s = new ItemState { ChangesetId = cs.ChangesetId, Path = path, Deleted = deleted, Content = content, Date = cs.CreationDate };
            item.Versions.Add(s);
            return s;
        }

        /// <summary>Creates the missing parent folders of an item in changeset cs.</summary>
        internal void EnsureFolders(string folder, Changeset cs, List<Change> changes, Workspace ws)
        {
            if (folder == "$/" || Find(folder, cs.ChangesetId) != null)
            {
                return;
            }
            EnsureFolders(Paths.Parent(folder), cs, changes, ws);
            ItemRecord item = NewItem(ItemType.Folder);
            changes.Add(new Change(ChangeType.Add, new Item(item, Write(item, cs, folder, false, null))));
            if (ws != null && ws.MapServer(folder) != null)
            {
                ws.LocalVersions[item.Id] = cs.ChangesetId;
            }
        }

        /// <summary>Non-deleted top-level folders, by name.</summary>
        internal List<string> TeamProjects()
        {
            return Items.Where(i => i.Type == ItemType.Folder && !i.Latest.Deleted && i.Latest.Path.LastIndexOf('/') == 1)
                .Select(i => i.Latest.Path.Substring(2)).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
        }
    }

    internal static class Paths
    {
        internal const StringComparison Cmp = StringComparison.OrdinalIgnoreCase;
        internal static readonly char Sep = Path.DirectorySeparatorChar;

        internal static bool IsServer(string p) { return p != null && p.StartsWith("$"); }

        /// <summary>'\' to '/', trailing '/' trimmed ("$/" stays).</summary>
        internal static string Server(string p)
        {
            p = p.Replace('\\', '/');
            while (p.Length > 2 && p.EndsWith("/"))
            {
                p = p.Substring(0, p.Length - 1);
            }
            return p == "$" ? "$/" : p;
        }

        /// <summary>'\' to the platform separator, made full, trailing separator trimmed.</summary>
        internal static string Local(string p)
        {
            if (Sep != '\\')
            {
                p = p.Replace('\\', Sep);
            }
            p = Path.GetFullPath(p);
            string root = Path.GetPathRoot(p) ?? "";
            while (p.Length > root.Length && p[p.Length - 1] == Sep)
            {
                p = p.Substring(0, p.Length - 1);
            }
            return p;
        }

        internal static string CombineServer(string parent, string rest)
        {
            return rest.Length == 0 ? parent : (parent.EndsWith("/") ? parent + rest : parent + "/" + rest);
        }

        /// <summary>path equals root, or lies directly (OneLevel) or anywhere (Full) under it.</summary>
        internal static bool Under(string path, string root, RecursionType r, char sep)
        {
            if (path == null || root == null)
            {
                return false;
            }
            if (string.Equals(path, root, Cmp))
            {
                return true;
            }
            string prefix = root[root.Length - 1] == sep ? root : root + sep;
            if (r == RecursionType.None || !path.StartsWith(prefix, Cmp))
            {
                return false;
            }
            return r == RecursionType.Full || path.IndexOf(sep, prefix.Length) < 0;
        }

        internal static string Parent(string server)
        {
            int i = server.LastIndexOf('/');
            return i <= 1 ? "$/" : server.Substring(0, i);
        }

        internal static string Name(string path) { return path.Substring(path.LastIndexOfAny(new[] { '/', '\\', Sep }) + 1); }

        internal static bool HasWildcard(string path) { return Name(path).IndexOfAny(new[] { '*', '?' }) >= 0; }

        internal static bool NameMatches(string name, string pattern)
        {
            string regex = "^" + Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$";
            return Regex.IsMatch(name, regex, RegexOptions.IgnoreCase);
        }

        /// <summary>Test for server paths selected by a server path whose last part may hold wildcards.</summary>
        internal static Func<string, bool> Matcher(string server, RecursionType r)
        {
            if (!HasWildcard(server))
            {
                return p => Under(p, server, r, '/');
            }
            string parent = Parent(server);
            string pattern = Name(server);
            return p =>
            {
                if (string.Equals(p, parent, Cmp) || !Under(p, parent, RecursionType.Full, '/'))
                {
                    return false;
                }
                string rest = p.Substring(parent.Length).TrimStart('/');
                int slash = rest.IndexOf('/');
                return NameMatches(slash < 0 ? rest : rest.Substring(0, slash), pattern) && (slash < 0 || r == RecursionType.Full);
            };
        }

        internal static void SetReadOnly(string path, bool readOnly)
        {
            if (path == null || !File.Exists(path))
            {
                return;
            }
            FileAttributes a = File.GetAttributes(path);
            a = readOnly ? a | FileAttributes.ReadOnly : a & ~FileAttributes.ReadOnly;
            File.SetAttributes(path, a == 0 ? FileAttributes.Normal : a);
        }

        internal static bool IsWritable(string path) { return File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReadOnly) == 0; }

        internal static void WriteFile(string path, byte[] content, bool readOnly)
        {
            string dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }
            SetReadOnly(path, false);
            File.WriteAllBytes(path, content ?? new byte[0]);
            SetReadOnly(path, readOnly);
        }

        internal static void DeleteFile(string path)
        {
            if (path != null && File.Exists(path))
            {
                SetReadOnly(path, false);
                File.Delete(path);
            }
        }

        internal static bool SameContent(string path, byte[] content)
        {
            return File.Exists(path) && File.ReadAllBytes(path).SequenceEqual(content ?? new byte[0]);
        }

        /// <summary>Moves a file or folder, creating the target's parent.</summary>
        internal static void Move(string from, string to)
        {
            if (from == null || to == null || string.Equals(from, to, Cmp))
            {
                return;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(to));
            if (File.Exists(from))
            {
                File.Move(from, to);
            }
            else if (Directory.Exists(from))
            {
                Directory.Move(from, to);
            }
        }
    }
}

namespace Microsoft.TeamFoundation.VersionControl.Client
{
    public enum RecursionType { None, OneLevel, Full }

    public enum ItemType { Any, Folder, File }

    /// <summary>
    /// Only three values exist here; the real GetOptions also has others, such as Preview.
    /// </summary>
    [Flags]
    public enum GetOptions { None = 0, Overwrite = 1, GetAll = 2 }

    /// <summary>
    /// Only five flags exist here; the real ChangeType also has Branch, Merge, Undelete and others,
    /// so the text of a flag set can differ from what the real client prints.
    /// </summary>
    [Flags]
    public enum ChangeType { None = 0, Add = 1, Edit = 2, Delete = 4, Rename = 8, Lock = 16 }

    public enum LockLevel { None, CheckIn, CheckOut }

    public enum LabelChildOption { Replace, Merge, Fail }

    [Flags]
    public enum WorkItemCheckinAction { None = 0, Resolve = 1, Checkin = 2 }

    /// <summary>
    /// Only three values exist here; the real Resolution also has others, such as AcceptMerge.
    /// </summary>
    public enum Resolution { None, AcceptYours, AcceptTheirs }

    public class VersionControlException : Exception { public VersionControlException(string message) : base(message) { } }
    public class CheckinException : VersionControlException { public CheckinException(string message) : base(message) { } }
    public class MappingConflictException : VersionControlException { public MappingConflictException(string message) : base(message) { } }
    public class WorkspaceNotFoundException : VersionControlException { public WorkspaceNotFoundException(string message) : base(message) { } }
    public class WorkspaceDeletionException : VersionControlException { public WorkspaceDeletionException(string message) : base(message) { } }
    public class ItemNotFoundException : VersionControlException { public ItemNotFoundException(string message) : base(message) { } }
    public class WorkspaceExistsException : VersionControlException { public WorkspaceExistsException(string message) : base(message) { } }

    /// <summary>
    /// Only Latest is offered here; the real VersionSpec also parses version text, as
    /// ParseSingleSpec does.
    /// </summary>
    public abstract class VersionSpec
    {
        public static VersionSpec Latest { get; } = new LatestVersionSpec();
    }

    public class LatestVersionSpec : VersionSpec
    {
    }

    public class ChangesetVersionSpec : VersionSpec
    {
        public ChangesetVersionSpec(int changesetId) { ChangesetId = changesetId; }
        /// <summary>"12" or "C12".</summary>
        public ChangesetVersionSpec(string changeset) { ChangesetId = int.Parse(changeset.Trim().TrimStart('C', 'c')); }
        public int ChangesetId { get; }
    }

    public class LabelVersionSpec : VersionSpec
    {
        public LabelVersionSpec(string label) { Label = label; }
        public string Label { get; }
    }

    public class WorkingFolder
    {
        public WorkingFolder(string serverItem, string localItem)
        {
            if (serverItem == null || !serverItem.Replace('\\', '/').StartsWith("$/"))
            {
                throw new ArgumentException("The server path " + serverItem + " must start with $/.");
            }
            string local = localItem == null || Paths.Sep == '\\' ? localItem : localItem.Replace('\\', Paths.Sep);
            if (string.IsNullOrEmpty(local) || !Path.IsPathRooted(local))
            {
                throw new ArgumentException("The local path " + localItem + " must be an absolute path.");
            }
            ServerItem = Paths.Server(serverItem);
            LocalItem = Paths.Local(local);
        }

        public string ServerItem { get; }
        public string LocalItem { get; }
    }

    /// <summary>A snapshot of one item version.</summary>
    public class Item
    {
        private readonly byte[] _content;

        internal Item(ItemRecord record, ItemState state)
        {
            ServerItem = state.Path;
            ItemType = record.Type;
            ItemId = record.Id;
            ChangesetId = state.ChangesetId;
            _content = state.Content;
        }

        public string ServerItem { get; }
        public ItemType ItemType { get; }
        public int ItemId { get; }
        public int ChangesetId { get; }

        /// <summary>
        /// Writes the bytes held in memory for this version, whereas the real Item downloads its
        /// content from the server.
        /// </summary>
        public void DownloadFile(string localFileName) { Paths.WriteFile(Paths.Local(localFileName), _content, false); }
    }

    public class ItemSet
    {
        internal ItemSet(Item[] items) { Items = items; }
        public Item[] Items { get; }
    }

    public class ItemSpec
    {
        public ItemSpec(string item, RecursionType r) { Item = item; RecursionType = r; }
        public string Item { get; }
        public RecursionType RecursionType { get; }
    }

    public class LocalVersion
    {
        internal LocalVersion(string item, int version) { Item = item; Version = version; }
        public string Item { get; }
        public int Version { get; }
    }

    public class PendingChange
    {
        internal int ItemId;
        internal ItemType ItemType;
        internal LockLevel LockLevel;

        internal PendingChange(string serverItem, string localItem, ChangeType changeType, ItemType itemType, int itemId, int version)
        {
            ServerItem = serverItem;
            LocalItem = localItem;
            ChangeType = changeType;
            ItemType = itemType;
            ItemId = itemId;
            Version = version;
        }

        /// <summary>
        /// Only these members exist; the real PendingChange also has others, such as IsAdd and
        /// IsEdit.
        /// </summary>
        public string ServerItem { get; internal set; }
        public string LocalItem { get; internal set; }
        public string FileName { get { return Paths.Name(ServerItem); } }
        public ChangeType ChangeType { get; internal set; }
        public bool IsLock { get { return (ChangeType & ChangeType.Lock) != 0; } }
        public string LockLevelName { get { return LockLevel.ToString(); } }
        /// <summary>The version the change is based on.</summary>
        public int Version { get; internal set; }
        internal string SourceServerItem { get; set; }
    }

    public class PendingSet
    {
        internal PendingSet(Workspace ws, PendingChange[] changes)
        {
            Name = ws.Name;
            OwnerName = ws.OwnerName;
            PendingChanges = changes;
        }

        public string Name { get; }
        public string OwnerName { get; }
        public PendingChange[] PendingChanges { get; }
    }

    public class GetStatus
    {
        internal readonly List<Failure> Failures = new List<Failure>();

        public int NumConflicts { get; internal set; }
        public bool HaveResolvableWarnings { get { return Failures.Count > 0; } }
        public Failure[] GetFailures() { return Failures.ToArray(); }
    }

    public class Failure
    {
        internal Failure(string message) { Message = message; }
        public string Message { get; }
    }

    public class Conflict
    {
        internal readonly int ItemId;

        internal Conflict(int conflictId, int itemId, string serverPath, string localPath, int yourVersion, int theirVersion)
        {
            ConflictId = conflictId;
            ItemId = itemId;
            ServerPath = serverPath;
            LocalPath = localPath;
            YourVersion = yourVersion;
            TheirVersion = theirVersion;
        }

        /// <summary>
        /// Internal here, while the real Conflict exposes ConflictId publicly.
        /// </summary>
        internal int ConflictId { get; }
        public string ServerPath { get; }
        public string LocalPath { get; }
        /// <summary>The base of the local change.</summary>
        public int YourVersion { get; }
        /// <summary>The server version met.</summary>
        public int TheirVersion { get; }
        public Resolution Resolution { get; set; }
        internal bool IsResolved { get; set; }
    }

    public class Changeset
    {
        internal Changeset(int id, string owner, DateTime date, string comment, CheckinNote note)
        {
            ChangesetId = id;
            Owner = owner;
            CreationDate = date;
            Comment = comment;
            CheckinNote = note;
            WorkItems = new WorkItem[0];
            Changes = new Change[0];
        }

        public int ChangesetId { get; }
        public string Owner { get; }
        public DateTime CreationDate { get; }
        public string Comment { get; }
        public CheckinNote CheckinNote { get; }
        public WorkItem[] WorkItems { get; internal set; }
        public Change[] Changes { get; internal set; }
    }

    public class Change
    {
        internal Change(ChangeType changeType, Item item) { ChangeType = changeType; Item = item; }
        public ChangeType ChangeType { get; }
        public Item Item { get; }
    }

    public class CheckinNote
    {
        public CheckinNote(CheckinNoteFieldValue[] values) { Values = values; }
        public CheckinNoteFieldValue[] Values { get; }
    }

    public class CheckinNoteFieldValue
    {
        public CheckinNoteFieldValue(string name, string value) { Name = name; Value = value; }
        public string Name { get; }
        public string Value { get; }
    }

    public class WorkItemCheckinInfo
    {
        public WorkItemCheckinInfo(WorkItem workItem, WorkItemCheckinAction action) { WorkItem = workItem; CheckinAction = action; }
        internal WorkItem WorkItem { get; }
        internal WorkItemCheckinAction CheckinAction { get; }
    }

    public class PolicyOverrideInfo
    {
        public PolicyOverrideInfo(string comment) { Comment = comment; }
        public string Comment { get; }
    }

    public class VersionControlLabel
    {
        /// <summary>Labelled item id to the changeset it is labelled at.</summary>
        internal readonly Dictionary<int, int> Versions = new Dictionary<int, int>();
        /// <summary>Set once the label is stored on a server.</summary>
        internal VersionControlServer Server;

        public VersionControlLabel(VersionControlServer server, string name, string owner, string scope, string comment)
        {
            Name = name;
            OwnerName = owner;
            Scope = string.IsNullOrEmpty(scope) ? "$/" : (Paths.IsServer(scope) ? Paths.Server(scope) : scope);
            Comment = comment;
        }

        public string Name { get; }
        public string OwnerName { get; internal set; }
        public string Scope { get; internal set; }
        public string Comment { get; }

        public Item[] Items
        {
            get
            {
                if (Server == null)
                {
                    return new Item[0];
                }
                lock (Server.Sync)
                {
                    VersionStore store = Server.Store;
                    return Versions.Select(v => new Item(store.Item(v.Key), store.Item(v.Key).At(v.Value)))
                        .OrderBy(i => i.ServerItem, StringComparer.OrdinalIgnoreCase).ToArray();
                }
            }
        }
    }

    public class LabelItemSpec
    {
        public LabelItemSpec(ItemSpec itemSpec, VersionSpec version, bool exclude) { ItemSpec = itemSpec; Version = version; Exclude = exclude; }
        internal ItemSpec ItemSpec { get; }
        internal VersionSpec Version { get; }
        internal bool Exclude { get; }
    }

    public class LabelResult
    {
        internal LabelResult(string label, string scope) { Label = label; Scope = scope; }
        public string Label { get; }
        public string Scope { get; }
    }
}
