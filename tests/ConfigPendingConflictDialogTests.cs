/*
 * Drives the configuration, pending-changes and conflict dialogs through the provider's public
 * calls, with a scripted user filling each dialog. Each test builds a Project and calls a provider
 * method that opens a modal form. The matching form gets the script; the test then checks the
 * provider's status, its config string, the workspace mappings and the files on the server.
 * ChangedElsewhere and OnServer let a test make a server-side change from a second workspace, and
 * read back what the server holds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.TeamFoundation.VersionControl.Client;
using SourceControl;
using Studio.Libraries;
using Xunit;

namespace Tests
{
    /// <summary>The configuration, pending changes and conflict dialogs, driven as a user would.</summary>
    public class ConfigPendingConflictDialogTests
    {
        /// <summary>
        /// A user for dialogs of type T: fill runs on the dialog's message loop, outside the timer,
        /// so message boxes and dialogs it opens get their own turn. Other forms are cancelled.
        /// </summary>
        static User Playing<T>(Action<Form> fill) where T : Form
        {
            // The callback gets every form the user is shown; only forms of type T are given the
            // script here.
            return new User(f =>
            {
                if (f is T)
                {
                    // The script runs on the form's own thread before the modal call returns.
                    // Variables it assigns, such as collections or dialog, are therefore set by
                    // the time the test asserts on them after the using block.
                    f.BeginInvoke((MethodInvoker)delegate { fill(f); });
                }
            });
        }

        static void Click(Form form, string button)
        {
            // Clicking through PerformClick runs the same handlers a mouse click would.
            User.Find<Button>(form, button).PerformClick();
        }

        static void Tick(Form form, string fileName)
        {
            // Every item is visited, so each item whose text is not fileName is unticked. Only the
            // item whose text equals the bare name as given stays ticked.
            foreach (ListViewItem item in User.Find<ListView>(form, "changesList").Items)
            {
                item.Checked = item.Text == fileName;
            }
        }

        /// <summary>A second provider with a workspace of its own on p's server, mapping another folder, edits name there and checks it in.</summary>
        static void ChangedElsewhere(Project p, string name, string text)
        {
            // The second provider must not raise any dialog, so a cancelling user records any that
            // appear and the last assertion demands none.
            using (User user = User.Cancelling())
            {
                string folder = Path.Combine(p.Root, "other");
                Directory.CreateDirectory(folder);
                CTFS2010CollaborationProvider other = new CTFS2010CollaborationProvider();
                Assert.True(other.SetConfig(p.Config(folder, p.ServerPath, "ws-other")));
                // Either 3 or 4 is accepted: connected and mapped, or connected with the project
                // not added, which the folder "other" may give.
                Assert.InRange(other.Connect(false), 3, 4);
                // The file must be fetched into the other folder before it can be checked out
                // there.
                Assert.True(other.GetLatestVersion(folder));
                string file = Path.Combine(folder, name);
                Assert.True(other.CheckOut(file, false));
                File.WriteAllText(file, text);
                Assert.True(other.CheckIn(new List<string> { file }, null, "theirs"));
                Assert.Empty(user.Titles);
            }
        }

        static string OnServer(Project p, string name)
        {
            // Each call overwrites the same copy under Root, so only the latest read is kept.
            string copy = Path.Combine(p.Root, "server-copy.txt");
            // The server path is joined with "/", as server paths use it, not Path.Combine.
            p.Provider.CurrentWorkspace.VersionControlServer.GetItem(p.ServerPath + "/" + name).DownloadFile(copy);
            return File.ReadAllText(copy);
        }

        [Fact]
        public void ConfigListsTheServerThenConnectsAndMapsTheChoices()
        {
            Project p = new Project().Connected();
            p.CheckedIn("a.txt", "a");
            string folder = Path.Combine(p.Root, "cfg");
            CTFS2010CollaborationProvider provider = new CTFS2010CollaborationProvider();
            string[] collections = null, projects = null;
            // A fresh provider with no config, so every value it ends up with comes from what the
            // script typed and chose.
            using (Playing<ConfigPickerForm>(f =>
            {
                User.Find<TextBox>(f, "serverUriBox").Text = p.Uri;
                // Listing asks the server typed above for its collections and projects, which fill
                // the two combo boxes read just after.
                Click(f, "listButton");
                ComboBox collection = User.Find<ComboBox>(f, "collectionBox");
                ComboBox project = User.Find<ComboBox>(f, "projectBox");
                // Collection items are objects, so their shown text is taken with GetItemText;
                // project items are plain strings.
                collections = collection.Items.Cast<object>().Select(c => collection.GetItemText(c)).ToArray();
                projects = project.Items.Cast<string>().ToArray();
                project.Text = "$/Plant";
                User.Find<ComboBox>(f, "workspaceBox").Text = "ws-cfg";
                User.Find<TextBox>(f, "serverPathBox").Text = p.ServerPath;
                User.Find<TextBox>(f, "localPathBox").Text = folder;
                Click(f, "okButton");
            }))
            {
                Assert.True(provider.Config());
            }
            // One collection and one project are expected, matching the single project the Project
            // helper sets up.
            Assert.Equal(new[] { "DefaultCollection" }, collections);
            Assert.Equal(new[] { "$/Plant" }, projects);
            Assert.Equal(StringTable.ConnectedAndMapped, provider.StatusMessage);
            Assert.True(provider.CurrentWorkspace.IsLocalPathMapped(folder));
            // Fields 2 to 6 of the config string are server URI, collection id, collection name,
            // project name and status code 3.
            Assert.Equal(new[] { p.Uri, p.CollectionId.ToString(), "DefaultCollection", "Plant", "3" }, provider.GetConfig().Split(';').Skip(2).Take(5));
            // Fields from 10 on are the workspace name, the server path and the local folder the
            // script typed.
            Assert.Equal(new[] { "ws-cfg", p.ServerPath, folder }, provider.GetConfig().Split(';').Skip(10));
        }

        [Fact]
        public void ConfigWithAServerElsewhereShowsTheErrorAndStaysOpen()
        {
            Project p = new Project();
            Form dialog = null;
            using (User user = Playing<ConfigPickerForm>(f =>
            {
                dialog = f;
                // The typed server cannot be reached, so OK fails and leaves the dialog up.
                User.Find<TextBox>(f, "serverUriBox").Text = "http://tfs.example.invalid:8080/tfs";
                Click(f, "okButton");
            }))
            {
                Assert.False(p.Provider.Config());
                // Two windows are expected, in order: the configuration dialog, then an error box
                // with the default title.
                Assert.Equal(new[] { "Source Control Configuration", StringTable.DefaultDialogTitle }, user.Titles);
            }
            // OK left the dialog open, so the user cancelled it, which puts the provider back.
            Assert.Equal(DialogResult.Cancel, dialog.DialogResult);
            // The URI typed into the dialog is not kept; the provider holds the project's URI
            // again and is disconnected.
            Assert.Equal(p.Uri, p.Provider.ServerURI);
            Assert.Equal(0, p.Provider.StatusCode);
        }

        [Fact]
        public void ViewPendingChangesChecksInOneTickedFileAndUndoesTheOther()
        {
            Project p = new Project().Connected();
            List<string> files = p.CheckedIn("a.txt", "1", "b.txt", "1");
            // Both files are checked out and then changed, so both are pending when the dialog
            // opens.
            Assert.True(p.Provider.CheckOut(files, false));
            p.Write("a.txt", "2");
            p.Write("b.txt", "2");
            using (Playing<PendingChangesForm>(f =>
            {
                Tick(f, "a.txt");
                User.Find<TextBox>(f, "commentBox").Text = "edited a";
                Click(f, "checkInButton");
            }))
            {
                // Only a.txt is ticked, so only it is checked in, with the typed comment; b.txt
                // stays pending for the second dialog.
                Assert.True(p.Provider.ViewPendingChanges(p.Folder, true, true));
            }
            Assert.Equal("2", OnServer(p, "a.txt"));
            // QueryHistory with a count of 1 at the latest version yields the newest changeset of
            // a.txt, which must carry the comment typed in the dialog.
            Assert.Equal("edited a", p.Provider.CurrentWorkspace.VersionControlServer.QueryHistory(files[0], VersionSpec.Latest, 0, RecursionType.None, null, null, null, 1, false, false).Cast<Changeset>().First().Comment);

            // Starting at true means the later false proves that the script ran and read a
            // disabled button.
            bool checkInEnabled = true;
            using (Playing<PendingChangesForm>(f =>
            {
                checkInEnabled = User.Find<Button>(f, "checkInButton").Enabled;
                Tick(f, "b.txt");
                Click(f, "undoButton");
            }))
            {
                // With these arguments the dialog is opened with its check-in button disabled, so
                // only undo is tried.
                Assert.True(p.Provider.ViewPendingChanges(null, false, true));
            }
            Assert.False(checkInEnabled);
            // Undo puts back the last checked-in content "1" of b.txt.
            Assert.Equal("1", File.ReadAllText(files[1]));
            // Only the project file's pending add is left; the project file is never ticked here.
            Assert.Equal(new[] { p.AppFile }, p.Provider.GetPendingChanges());
        }

        [Fact]
        public void CheckInOfNoFilesChecksInWhatIsTickedInTheDialog()
        {
            Project p = new Project().Connected();
            string a = p.CheckedIn("a.txt", "1")[0];
            Assert.True(p.Provider.CheckOut(a, false));
            p.Write("a.txt", "2");
            using (User user = Playing<PendingChangesForm>(f =>
            {
                Tick(f, "a.txt");
                Click(f, "checkInButton");
            }))
            {
                // The dialog checks in; the call itself reports false, as the provider documents.
                Assert.False(p.Provider.CheckIn(new List<string>()));
                Assert.Equal(new[] { "Check In" }, user.Titles);
            }
            // The server now holds "2", so the dialog's check-in took place although the call
            // reported false.
            Assert.Equal("2", OnServer(p, "a.txt"));
            Assert.DoesNotContain(a, p.Provider.GetPendingChanges());
        }

        [Fact]
        public void AStaleEditsCheckInIsResolvedKeepingMineAndRetried()
        {
            Project p = new Project().Connected();
            string a = p.CheckedIn("a.txt", "1")[0];
            // The server moves to "theirs" before this workspace checks out, so the local edit
            // rests on an older version and check-in meets a conflict.
            ChangedElsewhere(p, "a.txt", "theirs");
            Assert.True(p.Provider.CheckOut(a, false));
            p.Write("a.txt", "mine");
            int listed = 0;
            using (User user = Playing<ConflictForm>(f =>
            {
                listed = User.Find<ListView>(f, "conflictsList").Items.Count;
                // Keep-mine then OK resolves the conflict with the local text. The provider's
                // check-in then goes through, as the server content "mine" shows after the block.
                Click(f, "keepMineButton");
                Click(f, "okButton");
            }))
            {
                Assert.True(p.Provider.CheckIn(new List<string> { a }, null, "mine"));
                Assert.Equal(new[] { "Resolve Conflicts" }, user.Titles);
            }
            // listed is read inside the script, so a count above zero shows that the dialog listed
            // the conflict it was asked to resolve.
            Assert.NotEqual(0, listed);
            Assert.Equal("mine", OnServer(p, "a.txt"));
            Assert.DoesNotContain(a, p.Provider.GetPendingChanges());
        }

        [Fact]
        public void GetLatestVersionOverAConflictingEditTakesTheServersVersion()
        {
            Project p = new Project().Connected();
            string a = p.CheckedIn("a.txt", "1")[0];
            ChangedElsewhere(p, "a.txt", "theirs");
            Assert.True(p.Provider.CheckOut(a, false));
            p.Write("a.txt", "mine");
            using (User user = Playing<ConflictForm>(f =>
            {
                // Taking the server's version drops the local edit "mine" and its pending change.
                Click(f, "takeServerButton");
                Click(f, "okButton");
            }))
            {
                Assert.True(p.Provider.GetLatestVersion(p.Folder));
                Assert.Equal(new[] { "Resolve Conflicts" }, user.Titles);
            }
            Assert.Equal("theirs", File.ReadAllText(a));
            Assert.DoesNotContain(a, p.Provider.GetPendingChanges());
        }
    }
}
