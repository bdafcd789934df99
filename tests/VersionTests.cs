/*
 * Tests get latest, parked server copies, branching and stale edits with two folders mapped to one
 * server path. xUnit builds a fresh instance for each test, so the constructor runs before every
 * test and gives it a new server. On it, mine checks in a.txt as "one", and theirs, a second
 * workspace over the same path, downloads it. MineChecksInTwo and TheirsEdit set up the conflicts:
 * calling TheirsEdit first leaves theirs with a checkout of "one" while the server has moved on to
 * "two".
 */
using System.IO;
using System.Linq;
using Microsoft.TeamFoundation.VersionControl.Client;
using Xunit;

namespace Tests
{
    /// <summary>Get latest, the server's latest copies, branches and stale edits (jobs 18 to 21).</summary>
    public class VersionTests
    {
        /// <summary>
        /// Field initializers run before the constructor body, so mine is connected and its server
        /// exists before theirs uses its Uri.
        /// </summary>
        readonly Project mine = new Project().Connected();
        readonly Project theirs;
        readonly string file, theirFile;

        /// <summary>
        /// Two folders of one server path: mine holds a.txt as checked in, theirs got it too and
        /// has checked it out and edited it before mine checks in "two".
        /// </summary>
        public VersionTests()
        {
            file = mine.CheckedIn("a.txt", "one")[0];
            // Same Uri but a new folder, plant2, and workspace ws-plant2; ServerPath is still
            // $/Plant/plant1.
            theirs = new Project("plant2", mine.Uri).Connected();
            Assert.True(theirs.Provider.GetLatestVersion(theirs.Folder));
            theirFile = Path.Combine(theirs.Folder, "a.txt");
            Assert.Equal("one", File.ReadAllText(theirFile));
        }

        void MineChecksInTwo()
        {
            // Checked-in files are read-only and not pended, so a checkout comes before the edit.
            Assert.True(mine.Provider.CheckOut(file, false));
            mine.Write("a.txt", "two");
            Assert.True(mine.Provider.CheckIn(file, null, "two"));
        }

        void TheirsEdit()
        {
            Assert.True(theirs.Provider.CheckOut(theirFile, false));
            theirs.Write("a.txt", "theirs");
        }

        [Fact]
        public void GetLatestVersionBringsAnotherFoldersCheckIn()
        {
            MineChecksInTwo();
            Assert.True(theirs.Provider.GetLatestVersion(theirs.Folder));
            Assert.Equal("two", File.ReadAllText(theirFile));
            // Files that get latest brings down are expected to be read-only again.
            Assert.True(new FileInfo(theirFile).IsReadOnly);

            using (User user = User.Cancelling())
            {
                // The folder of mine is not mapped in the workspace of theirs; the call is
                // expected to fail with exactly one dialog.
                Assert.False(theirs.Provider.GetLatestVersion(mine.Folder));
                Assert.Single(user.Titles);
            }
        }

        [Fact]
        public void AGetOverAStaleEditIsAConflictUnlessForced()
        {
            TheirsEdit();
            MineChecksInTwo();
            using (User user = User.Cancelling())
            {
                // The unforced get over a stale edit fails after one dialog and keeps the local
                // text "theirs".
                Assert.False(theirs.Provider.GetLatestVersion(theirFile));
                Assert.Single(user.Titles);
            }
            Assert.Equal("theirs", File.ReadAllText(theirFile));

            // Passing true forces the get, and the server's "two" replaces the local edit.
            Assert.True(theirs.Provider.GetLatestVersion(theirFile, true));
            Assert.Equal("two", File.ReadAllText(theirFile));

            // A folder whose pended add clashes with mine's check-in: each item goes to its own path.
            theirs.Write("b.txt", "theirs");
            Assert.True(theirs.Provider.Add(Path.Combine(theirs.Folder, "b.txt")));
            mine.CheckedIn("b.txt", "mine");
            Assert.True(theirs.Provider.GetLatestVersion(theirs.Folder, true));
            Assert.Equal("mine", File.ReadAllText(Path.Combine(theirs.Folder, "b.txt")));
        }

        [Fact]
        public void TheServersLatestTextIsParkedInATempFile()
        {
            TheirsEdit();
            MineChecksInTwo();
            int version = theirs.Provider.GetFileChangeSet(theirFile);
            // The server's latest text sits in a temp file recorded against the local path, while
            // the local file and its changeset stay as they were and no _bck or _svr file appears
            // beside it.
            string parked = theirs.Provider.LocalToServerLatestVersion[theirFile];
            Assert.Equal("two", File.ReadAllText(parked));
            Assert.Equal("theirs", File.ReadAllText(theirFile));
            Assert.Equal(version, theirs.Provider.GetFileChangeSet(theirFile));
            Assert.False(File.Exists(theirFile + "_bck") || File.Exists(theirFile + "_svr"));
        }

        [Fact]
        public void ABranchCarriesTheSourcesLatestContent()
        {
            MineChecksInTwo();
            // The two-path overload branches from server path to server path and returns the new
            // changeset.
            int changeset = mine.Provider.CreateBranch("$/Plant/plant1", "$/Plant/branch1");
            Assert.True(changeset > 0);

            VersionControlServer server = mine.Provider.CurrentWorkspace.VersionControlServer;
            Item[] items = server.GetItems("$/Plant/branch1", VersionSpec.Latest, RecursionType.Full).Items;
            // Ordinal ordering keeps the comparison from depending on the order the server returns
            // items in.
            Assert.Equal(new[] { "$/Plant/branch1", "$/Plant/branch1/ProjectTimeStamp.txt", "$/Plant/branch1/a.txt" }, items.Select(i => i.ServerItem).OrderBy(s => s, System.StringComparer.Ordinal));
            // Every branched item is expected to carry the branch changeset itself.
            Assert.All(items, i => Assert.Equal(changeset, i.ChangesetId));
            string copy = Path.Combine(mine.Root, "copy.txt");
            // The file is downloaded outside the folder so the workspace is not touched.
            items.Single(i => i.ServerItem.EndsWith("a.txt")).DownloadFile(copy);
            Assert.Equal("two", File.ReadAllText(copy));
        }

        [Fact]
        public void AStaleEditIsCheckedInOnlyOnceResolved()
        {
            TheirsEdit();
            MineChecksInTwo();
            using (User user = User.Cancelling())
            {
                // The stale check-in is refused after two dialogs, and the change stays pending.
                Assert.False(theirs.Provider.CheckIn(theirFile, null, "stale"));
                Assert.Equal(2, user.Titles.Count);
            }
            Assert.Contains(theirFile, theirs.Provider.GetPendingChanges());

            Workspace workspace = theirs.Provider.CurrentWorkspace;
            // The conflicts are resolved with AcceptYours through the API, which lets the next
            // check-in go through and gives mine "theirs" on its next get.
            foreach (Conflict conflict in workspace.QueryConflicts(new[] { theirs.Folder }, true))
            {
                conflict.Resolution = Resolution.AcceptYours;
                workspace.ResolveConflict(conflict);
            }
            Assert.True(theirs.Provider.CheckIn(theirFile, null, "resolved"));
            Assert.True(mine.Provider.GetLatestVersion(mine.Folder));
            Assert.Equal("theirs", File.ReadAllText(file));
        }
    }
}
