/*
 * Drives get version, branch, label and history through their dialogs the way a user would. Each
 * test starts a connected Project on a server of its own and checks files in. It then makes the
 * provider call inside a User from Pressing, whose timer fills the dialog of the expected type and
 * clicks okButton while the call waits on that dialog. Edit, Server and Label set up changesets
 * and labels and read results straight from the server. The last test cancels every dialog and
 * checks that nothing changed locally or on the server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Microsoft.TeamFoundation.VersionControl.Client;
using SourceControl;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Get version, branch, label and history, each driven through its dialog as a user would.
    /// </summary>
    public class VersionDialogTests
    {
        /// <summary>Fills each dialog of type T and presses OK; closes anything else (message boxes).</summary>
        static User Pressing<T>(Action<T> fill) where T : Form
        {
            // User hands each open form to this handler once; forms of any other type, such as
            // message boxes, are closed without being filled, so they can't stall the provider
            // call.
            return new User(f =>
            {
                T form = f as T;
                if (form == null)
                {
                    f.Close();
                    return;
                }
                // Filling comes before the click, so the values set here are the ones the dialog
                // reads when OK is pressed.
                fill(form);
                User.Find<Button>(form, "okButton").PerformClick();
            });
        }

        /// <summary>
        /// Check out, overwrite, check in, then return the file's changeset, which after the
        /// check-in is the new one (the history test uses it as "second").
        /// </summary>
        static int Edit(Project p, string file, string text, string comment)
        {
            Assert.True(p.Provider.CheckOut(file, false));
            p.Write(Path.GetFileName(file), text);
            Assert.True(p.Provider.CheckIn(new List<string> { file }, null, comment));
            return p.Provider.GetFileChangeSet(file);
        }

        /// <summary>
        /// Results are checked through the version control API itself rather than through the
        /// provider under test.
        /// </summary>
        static VersionControlServer Server(Project p)
        {
            return p.Provider.CurrentWorkspace.VersionControlServer;
        }

        /// <summary>
        /// A null path keeps the dialog's own pick, and a non-null existing label is selected in
        /// place of a new one. The tests expect the return value to be the number of items
        /// labelled, and 0 on cancel.
        /// </summary>
        static int Label(Project p, string path, string name, string existing)
        {
            using (Pressing<ApplyLabelForm>(f =>
            {
                if (path != null)
                    User.Find<ComboBox>(f, "pathBox").Text = path;
                User.Find<TextBox>(f, "labelNameBox").Text = name;
                if (existing != null)
                    User.Find<ComboBox>(f, "existingLabelBox").SelectedItem = existing;
            }))
                return p.Provider.ApplyLabel();
        }

        [Fact]
        public void GetVersionByChangesetBringsBackTheOlderText()
        {
            Project p = new Project().Connected();
            string file = p.CheckedIn("a.txt", "one")[0];
            // The first changeset is read before Edit so that it can be typed into the dialog
            // later.
            int first = p.Provider.GetFileChangeSet(file);
            Edit(p, file, "two", "second");

            using (Pressing<GetVersionForm>(f => User.Find<TextBox>(f, "changesetBox").Text = first.ToString()))
                Assert.True(p.Provider.GetVersion(file));
            Assert.Equal("one", File.ReadAllText(file));
        }

        [Fact]
        public void GetVersionLatestOverwritesTheTickedFiles()
        {
            Project p = new Project().Connected();
            string file = p.CheckedIn("a.txt", "one")[0];
            // The local text now differs from the server's, so bringing back "one" needs the
            // overwrite box ticked.
            p.Write("a.txt", "changed here");
            int listed = 0, ticked = 0;

            using (Pressing<GetVersionForm>(f =>
            {
                CheckedListBox files = User.Find<CheckedListBox>(f, "filesList");
                listed = files.Items.Count;
                ticked = files.CheckedItems.Count;
                User.Find<CheckBox>(f, "overwriteCheck").Checked = true;
            }))
                Assert.True(p.Provider.GetVersion(p.Folder));
            // The folder holds both the project file and a.txt, so at least two rows are expected,
            // and every listed file is expected to start out ticked.
            Assert.True(listed >= 2);
            Assert.Equal(listed, ticked);
            Assert.Equal("one", File.ReadAllText(file));
        }

        [Fact]
        public void GetVersionByLabelBringsBackTheLabelledText()
        {
            Project p = new Project().Connected();
            string file = p.CheckedIn("a.txt", "one")[0];
            // The path is given here, so the label covers the project's whole server folder.
            Assert.True(Label(p, "$/Plant/plant1", "release1", null) > 0);
            Edit(p, file, "two", "second");

            using (Pressing<GetVersionForm>(f => User.Find<ComboBox>(f, "labelBox").SelectedItem = "release1"))
                Assert.True(p.Provider.GetVersion(file));
            Assert.Equal("one", File.ReadAllText(file));
        }

        [Fact]
        public void CreateBranchWithOnlyASourceBranchesToTheTypedTarget()
        {
            Project p = new Project().Connected();
            p.CheckedIn("a.txt", "one");
            string source = null;
            int id;

            using (Pressing<CreateBranchForm>(f =>
            {
                // The source box is read, not typed, to check that it is prefilled with the
                // folder's server path.
                source = User.Find<TextBox>(f, "sourceBox").Text;
                User.Find<ComboBox>(f, "targetBox").Text = "$/Plant/branch1";
            }))
                id = p.Provider.CreateBranch(p.Folder);
            Assert.Equal("$/Plant/plant1", source);
            Assert.True(id > 0);
            // The branch counts as made only if a.txt exists under the typed target on the server.
            Assert.Single(Server(p).GetItems("$/Plant/branch1/a.txt", RecursionType.None).Items);
        }

        [Fact]
        public void ApplyLabelCreatesALabelAndAddsToIt()
        {
            Project p = new Project().Connected();
            Directory.CreateDirectory(Path.Combine(p.Folder, "screens"));
            p.CheckedIn("screens/a.txt", "a", "screens/b.txt", "b");

            // The only server folder, screens, is picked at first.
            Assert.Equal(2, Label(p, null, "release1", null));
            p.CheckedIn("screens/c.txt", "c");
            // An empty name with release1 picked adds to that label; the count rises from 2 to 3
            // with c.txt.
            Assert.Equal(3, Label(p, null, "", "release1"));

            VersionControlLabel[] labels = Server(p).QueryLabels("release1", null, null, true);
            Assert.Single(labels);
            // The scope stays at the screens folder picked for the first label.
            Assert.Equal("$/Plant/plant1/screens", labels[0].Scope);
            Assert.Equal(3, labels[0].Items.Length);
        }

        [Fact]
        public void ViewHistoryReturnsThePickedChangesets()
        {
            Project p = new Project().Connected();
            string file = p.CheckedIn("a.txt", "one")[0];
            int first = p.Provider.GetFileChangeSet(file);
            int second = Edit(p, file, "two", "second");
            List<string> rows = new List<string>();
            List<string> picked;

            using (Pressing<HistoryForm>(f =>
            {
                ListView list = User.Find<ListView>(f, "historyList");
                foreach (ListViewItem row in list.Items)
                    rows.Add(row.Text + " " + row.SubItems[1].Text + " " + row.SubItems[3].Text);
                // Rows are newest first, so row 1 is the first changeset, and that is the one
                // ViewHistory should return.
                list.Items[1].Selected = true;
            }))
                picked = p.Provider.ViewHistory(file);
            // Both check-ins were made by the account running the tests, so it is the expected
            // owner in every row.
            string owner = Environment.UserName;
            Assert.Equal(new[] { second + " " + owner + " second", first + " " + owner + " first" }, rows);
            Assert.Equal(new List<string> { first.ToString() }, picked);
        }

        [Fact]
        public void CancelChangesNothing()
        {
            Project p = new Project().Connected();
            string file = p.CheckedIn("a.txt", "one")[0];
            p.Write("a.txt", "mine");

            // Each call reports a cancel in its own way: false, -1, 0 or an empty list.
            using (User.Cancelling())
            {
                Assert.False(p.Provider.GetVersion(file));
                Assert.Equal(-1, p.Provider.CreateBranch(p.Folder));
                Assert.Equal(0, p.Provider.ApplyLabel());
                Assert.Empty(p.Provider.ViewHistory(file));
            }
            // Cancelling must leave the local edit in place and put no label on the server.
            Assert.Equal("mine", File.ReadAllText(file));
            Assert.Empty(Server(p).QueryLabels(null, null, null, false));
        }
    }
}
