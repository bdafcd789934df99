/*
 * Tests the provider's per-file jobs against a workspace made by the Project helper. These are
 * add, check-out and locks, check-in with comments and work items, undo, delete, rename and the
 * pending-change list. It also checks the file states, the state cache file and the maps between
 * local and server paths. Tests check results both through the provider and directly on the
 * server, through the workspace's VersionControlServer. Two tests run a second thread during their
 * calls to check that state lookups and saves give full results while the maps or the cache
 * change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.VersionControl.Client;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using SourceControl;
using Xunit;

namespace Tests
{
    /// <summary>Add, check out, check in, undo, delete, rename, pending changes and file states (jobs 6 to 17).</summary>
    public class FileJobTests
    {
        static Changeset Latest(Project p, string file)
        {
            // History at the latest version with a count of 1 gives the newest changeset that
            // touched the file.
            return p.Provider.CurrentWorkspace.VersionControlServer.QueryHistory(file, VersionSpec.Latest, 0, RecursionType.None, null, null, null, 1, false, false).Cast<Changeset>().First();
        }

        [Fact]
        public void AddPendsOneFileAListAWildcardOrAfterAutoMapping()
        {
            Project p = new Project().Connected();
            string a = p.Write("a.txt", "a"), b = p.Write("b.txt", "b"), c = p.Write("c.xml", "c"), d = p.Write("d.xml", "d"), e = p.Write("e.ini", "e");
            Assert.True(p.Provider.Add(a));
            Assert.True(p.Provider.Add(new List<string> { b }));
            // The wildcard picks up c.xml and d.xml, so this one entry pends two files.
            Assert.True(p.Provider.Add(new List<string> { Path.Combine(p.Folder, "*.xml") }));
            Assert.True(p.Provider.Add(new List<string> { e }, true));
            // Both lists are sorted before comparing, since the order of pending changes is not
            // checked. The project file is pended from connecting.
            Assert.Equal(new[] { a, b, c, d, e, p.AppFile }.OrderBy(f => f), p.Provider.GetPendingChanges().OrderBy(f => f));

            Assert.False(p.Provider.Add(Path.Combine(p.Folder, "missing.txt")));
            // a is already pended for adding, so a second add of it fails.
            Assert.False(p.Provider.Add(a));
        }

        [Fact]
        public void CheckInMakesAChangesetWithTheCommentAndTheTimeStampFile()
        {
            Project p = new Project().Connected();
            string a = p.Write("a.txt", "one");
            Assert.True(p.Provider.Add(a));
            Assert.True(p.Provider.CheckIn(a, null, "first plant"));

            Changeset changeset = Latest(p, a);
            Assert.Equal("first plant", changeset.Comment);
            // The changeset owner is the process's user name.
            Assert.Equal(Environment.UserName, changeset.Owner);
            Assert.Equal(changeset.ChangesetId, p.Provider.GetFileChangeSet(a));
            string stamp = Path.Combine(p.Folder, "ProjectTimeStamp.txt");
            // The time stamp file begins with "0|0|" and the machine name; the rest of its text is
            // not checked.
            Assert.StartsWith("0|0|" + Environment.MachineName + "|", File.ReadAllText(stamp));
            // The time stamp file is checked in within the same changeset as the file.
            Assert.Equal(changeset.ChangesetId, Latest(p, stamp).ChangesetId);
            // Checking in a alone leaves the project file's add still pending.
            Assert.Equal(new[] { p.AppFile }, p.Provider.GetPendingChanges());
            // A checked-in file is left read-only and back in the Unchecked state.
            Assert.True(new FileInfo(a).IsReadOnly);
            Assert.Equal(FileState.Unchecked, p.Provider.GetFileState(a));

            // A second check-in checks the time stamp file out and in again.
            Assert.True(p.Provider.CheckOut(a, false));
            p.Write("a.txt", "two");
            Assert.True(p.Provider.CheckIn(new List<string> { a }, null, "second"));
            // Both files share the newest changeset, so the time stamp went in with the second
            // check-in too.
            Assert.Equal(Latest(p, a).ChangesetId, Latest(p, stamp).ChangesetId);
        }

        [Fact]
        public void CheckInWithWorkItemsResolvesOnlyItemsTheStoreHolds()
        {
            Project p = new Project().Connected();
            // The work item store is reached the same way the provider's collection is, by the
            // project's URI and collection id.
            WorkItemStore store = TfsConfigurationServerFactory.GetConfigurationServer(new Uri(p.Uri)).GetTeamProjectCollection(p.CollectionId).GetService<WorkItemStore>();
            WorkItem bug = store.Add("Pump 3 trips");
            string a = p.Write("a.txt", "one");
            p.Provider.Add(a);

            // The id is 100 past the only item made, so no such item is held, and the check-in
            // fails as a whole.
            Assert.False(p.Provider.CheckIn(a, new List<int> { bug.Id + 100 }, "unknown item"));
            // a is still pending, so no part of the check-in went through.
            Assert.Contains(a, p.Provider.GetPendingChanges());

            Assert.True(p.Provider.CheckIn(a, new List<int> { bug.Id }, "fixes the pump"));
            Changeset changeset = Latest(p, a);
            // A work item given with the check-in is resolved and linked to the new changeset.
            Assert.Equal("Resolved", bug.State);
            Assert.Equal(new[] { changeset.ChangesetId }, bug.LinkedChangesets);
            Assert.Same(bug, changeset.WorkItems.Single());
            // The check-in comment is also stored as the value of a check-in note named "Studio
            // Checkin Note".
            Assert.Equal("Studio Checkin Note", changeset.CheckinNote.Values[0].Name);
            Assert.Equal("fixes the pump", changeset.CheckinNote.Values[0].Value);
        }

        [Fact]
        public void CheckOutUndoDeleteAndRenamePendTheirChanges()
        {
            Project p = new Project().Connected();
            List<string> files = p.CheckedIn("a.txt", "a", "b.txt", "b", "c.txt", "c");
            string a = files[0], b = files[1], c = files[2];

            // Checking out with true makes the file writable and also locks it.
            Assert.True(p.Provider.CheckOut(a, true));
            Assert.False(new FileInfo(a).IsReadOnly);
            Assert.Equal(FileState.CheckedOut, p.Provider.GetFileState(a));
            Assert.True(p.Provider.IsFileLocked(a));
            Assert.True(p.Provider.CheckOut(new List<string> { b, c }, false));
            // The trailing separator limits the list to files under the folder; the project file
            // is dropped before comparing.
            Assert.Equal(new[] { a, b, c }, p.Provider.GetPendingChanges(p.Folder + "\\").Where(f => f != p.AppFile).OrderBy(f => f));
            // A folder with no pending changes gives an empty list.
            Assert.Empty(p.Provider.GetPendingChanges(Path.Combine(p.Folder, "sub")));

            Assert.True(p.Provider.UndoPendingChange(a));
            // Undo puts the read-only flag back and releases the lock.
            Assert.True(new FileInfo(a).IsReadOnly);
            Assert.False(p.Provider.IsFileLocked(a));
            Assert.Equal(FileState.Unchecked, p.Provider.GetFileState(a));
            // Every path must have had a change: a has none left.
            Assert.False(p.Provider.UndoPendingChanges(new List<string> { a, b }));
            Assert.True(p.Provider.UndoPendingChanges(new List<string> { c }));

            Assert.True(p.Provider.Delete(b));
            // Delete removes the local file at once and leaves it in the Deleted state.
            Assert.False(File.Exists(b));
            Assert.Equal(FileState.Deleted, p.Provider.GetFileState(b));
            Assert.True(p.Provider.Delete(new List<string> { c }));

            string renamed = Path.Combine(p.Folder, "a2.txt");
            // The rename moves the local file to the new name.
            Assert.True(p.Provider.Rename(a, renamed, false, true, false));
            Assert.True(File.Exists(renamed));
            // The old name no longer exists, so renaming it again fails.
            Assert.False(p.Provider.Rename(a, renamed, false, true, false));

            Assert.True(p.Provider.CheckIn(new List<string> { b, c, renamed }, null, "tidy"));
            ItemSet items = p.Provider.CurrentWorkspace.VersionControlServer.GetItems(p.ServerPath, RecursionType.Full);
            // Deleted b and c are gone and a is only under its new name. The list is sorted by
            // ordinal order before comparing.
            Assert.Equal(new[] { "$/Plant/plant1", "$/Plant/plant1/ProjectTimeStamp.txt", "$/Plant/plant1/a2.txt" }, items.Items.Select(i => i.ServerItem).OrderBy(s => s, StringComparer.Ordinal));

            // A file that is not on the server cannot be checked out.
            Assert.False(p.Provider.CheckOut(Path.Combine(p.Folder, "missing.txt"), false));
        }

        [Fact]
        public void ALockHeldByAnotherWorkspaceNamesItsOwner()
        {
            Project p = new Project().Connected();
            string a = p.CheckedIn("a.txt", "a")[0];
            Project second = new Project("plant2", p.Uri).Connected();
            string mine = Path.Combine(second.Folder, "a.txt");
            // The second workspace fetches a.txt, then checks it out with a lock.
            Assert.True(second.Provider.GetLatestVersion(second.Folder));
            Assert.True(second.Provider.CheckOut(mine, true));

            // The lock taken in the other workspace is seen from this one.
            Assert.True(p.Provider.IsFileLocked(a));
            // Both workspaces run as the same account, so the owner named is the process's user
            // name.
            Assert.Equal(Environment.UserName, p.Provider.GetPendingChangeOwner(a));
            Assert.False(p.Provider.CheckOut(a, true));
            // A file with no pending change anywhere has an empty owner.
            Assert.Equal("", p.Provider.GetPendingChangeOwner(p.Write("new.txt", "n")));

            using (User user = User.Cancelling())
            {
                p.Provider.ShowLockedFiles();
                // Two windows are expected; only their count is checked.
                Assert.Equal(2, user.Titles.Count);
            }
        }

        [Fact]
        public void FileStatesFollowThePendingChanges()
        {
            Project p = new Project().Connected();
            string a = p.CheckedIn("a.txt", "a")[0];
            string added = p.Write("added.txt", "n");
            p.Provider.Add(added);
            string outside = Path.Combine(p.Root, "outside.txt");
            File.WriteAllText(outside, "o");

            Assert.Equal(FileState.Unchecked, p.Provider.GetFileState(a));
            Assert.Equal(FileState.Added, p.Provider.GetFileState(added));
            // A file outside the mapped folder is Unmaped, spelled as the enum has it.
            Assert.Equal(FileState.Unmaped, p.Provider.GetFileState(outside));

            // GoOnline checks out a writable file that is unchanged on the server.
            File.SetAttributes(a, FileAttributes.Normal);
            p.Provider.GoOnline(p.Folder);
            Assert.Contains(a, p.Provider.GetPendingChanges());
            Assert.Equal(FileState.CheckedOut, p.Provider.GetFileState(a));
        }

        [Fact]
        public void TheCacheFileKeepsTheStatesAndTheObserverRefreshesThem()
        {
            Project p = new Project().Connected();
            string a = p.CheckedIn("a.txt", "a")[0];
            // Known after sign-in, the user names the cache file; clearing the cache saves it.
            p.Provider.SetConfig(p.Provider.GetConfig());
            Assert.Equal(FileState.Unchecked, p.Provider.GetFileState(a));
            p.Provider.FileStateCache.Clear();
            // The cache file sits in the project folder and takes its name from the user; each
            // line is a path, "|" and a state.
            string cache = Path.Combine(p.Folder, "Collaboration." + Environment.UserName + ".cache");
            Assert.Contains(a + "|Unchecked", File.ReadAllLines(cache));

            FileStateDictionary states = new FileStateDictionary(cache);
            // Lookup ignores case, so the upper-cased path still finds the entry.
            Assert.Equal(FileState.Unchecked, states[a.ToUpper()]);
            // A path with no entry gives Unmaped instead of failing.
            Assert.Equal(FileState.Unmaped, states[p.Folder + "/none.txt"]);
            states[a] = FileState.CheckedOut;
            states.SaveCacheFile();
            // A new dictionary read from the saved file sees the state just changed, so the save
            // wrote it.
            Assert.Equal(FileState.CheckedOut, new FileStateDictionary(cache)[a]);
            // A save while another thread adds states still writes every state it started with.
            Thread adder = new Thread(() => { for (int i = 0; i < 20000; i++) states.Add("f" + i, FileState.Added); });
            adder.Start();
            while (adder.IsAlive)
            {
                // The count is taken before each save, so the file must hold at least that many
                // lines whatever the adder adds meanwhile.
                int count = states.Count;
                states.SaveCacheFile();
                Assert.True(File.ReadAllLines(cache).Length >= count);
            }

            // A provider connecting to the same workspace fills its cache from the server on its own.
            CTFS2010CollaborationProvider studio = new CTFS2010CollaborationProvider();
            studio.SetConfig(p.Provider.GetConfig());
            Assert.Equal(3, studio.Connect(false));
            // The new provider fills its cache in the background, so the test waits up to 100
            // checks of 100 ms, about 10 seconds.
            for (int i = 0; i < 100 && !studio.FileStateCache.ContainsKey(a); i++)
                Thread.Sleep(100);
            Assert.Equal(FileState.Unchecked, studio.FileStateCache[a]);
            // The project file's pending add from connecting shows up as Added.
            Assert.Equal(FileState.Added, studio.FileStateCache[p.AppFile]);
        }

        [Fact]
        public void PathMapsAndChangesetsOfAFile()
        {
            Project p = new Project().Connected();
            string a = p.CheckedIn("a.txt", "one")[0];
            Assert.Equal(p.ServerPath + "/a.txt", p.Provider.LocalToServer[a]);
            Assert.Equal(a, p.Provider.ServerToLocal[p.ServerPath + "/a.txt"]);
            // The server path of the project folder maps to the local folder too, not only its
            // files.
            Assert.Equal(p.Folder, p.Provider.ServerToLocal[p.ServerPath]);

            int first = p.Provider.GetFileChangeSet(a);
            Assert.True(first > 0);
            // Right after p's own check-in, the workspace's version and the server's latest
            // version agree.
            Assert.Equal(first, p.Provider.GetFileChangeSet(a, true));
            // A file that was never added gives 0.
            Assert.Equal(0, p.Provider.GetFileChangeSet(Path.Combine(p.Folder, "none.txt"), true));

            Project second = new Project("plant2", p.Uri).Connected();
            second.Provider.GetLatestVersion(second.Folder);
            string theirs = Path.Combine(second.Folder, "a.txt");
            second.Provider.CheckOut(theirs, false);
            second.Write("a.txt", "two");
            Assert.True(second.Provider.CheckIn(theirs));
            // After another workspace checks in a.txt, the version in p's workspace stays the
            // same. Asking with true gives the newer server changeset.
            Assert.Equal(first, p.Provider.GetFileChangeSet(a));
            Assert.True(p.Provider.GetFileChangeSet(a, true) > first);
        }

        [Fact]
        public void AFileIsFoundWhileAnotherThreadRebuildsThePathMaps()
        {
            Project p = new Project().Connected();
            // Names and contents alternate in the call, so this checks in 40 files, f0.txt to
            // f39.txt, each holding "x".
            string[] files = p.CheckedIn(Enumerable.Range(0, 40).SelectMany(i => new[] { "f" + i + ".txt", "x" }).ToArray()).ToArray();
            int changeset = p.Provider.GetFileChangeSet(files[0], true);
            // Each state asked of a file not in the cache empties the maps and fills them again.
            Thread other = new Thread(() => { for (int i = 0; i < 100; i++) p.Provider.GetFileState(Path.Combine(p.Folder, "none" + i + ".txt")); });
            other.Start();
            foreach (string file in files)
                Assert.Equal(FileState.Unchecked, p.Provider.GetFileState(file));
            while (other.IsAlive)
                Assert.Equal(changeset, p.Provider.GetFileChangeSet(files[0], true));
        }
    }
}
