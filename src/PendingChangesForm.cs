/*
 * Shows a dialog listing the pending changes under a path, with a check box per file, a comment
 * box and a box for comma-separated work item ids. The file list comes from the provider's
 * GetPendingChanges and each row gets its change type from the current workspace's own pending
 * changes. Check In and Undo send only the ticked files to the provider; when the provider does
 * not succeed the form reloads the list and stays open, except that Undo also closes when fewer
 * rows remain. The conflict flag of every check-in attempt is stored on the provider for later
 * reads.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

using Microsoft.TeamFoundation.VersionControl.Client;

using Studio.Libraries;

namespace SourceControl
{
    /// <summary>
    /// Pending changes dialog opened by ViewPendingChanges and by CheckIn with no files: the
    /// workspace's pending changes under a path with check boxes, a comment and work item ids.
    /// Check In and Undo act on the ticked files through the provider and close with OK once they
    /// did something.
    /// </summary>
    public class PendingChangesForm : Form
    {
        /// <summary>
        /// The concrete provider is needed because FillList reads CurrentWorkspace and CheckIn uses
        /// an overload that reports conflicts.
        /// </summary>
        private readonly CTFS2010CollaborationProvider provider;
        /// <summary>
        /// Null when built by the check-in constructor, which asks the provider for every pending
        /// change.
        /// </summary>
        private readonly string path;

        /// <summary>
        /// Check boxes decide what Check In and Undo act on; a row that is only selected, not
        /// ticked, is ignored.
        /// </summary>
        private readonly ListView changesList = new ListView { Name = "changesList", View = View.Details, CheckBoxes = true, FullRowSelect = true, Location = new Point(10, 10), Size = new Size(520, 200) };
        private readonly TextBox commentBox = new TextBox { Name = "commentBox", Multiline = true, Location = new Point(120, 220), Size = new Size(410, 50) };
        private readonly TextBox workItemsBox = new TextBox { Name = "workItemsBox", Location = new Point(120, 280), Width = 410 };
        private readonly Button checkInButton = new Button { Name = "checkInButton", Text = "Check In", Location = new Point(280, 315) };
        private readonly Button undoButton = new Button { Name = "undoButton", Text = "Undo", Location = new Point(365, 315) };

        /// <summary>
        /// The check-in dialog of CheckIn with no files: every pending change, check-in only.
        /// </summary>
        public PendingChangesForm(CTFS2010CollaborationProvider provider)
            : this(provider, null, true, false)
        {
            // Set after the chained constructor has run, so it replaces the "Pending Changes"
            // title that constructor sets.
            this.Text = "Check In";
        }

        public PendingChangesForm(CTFS2010CollaborationProvider provider, string path, bool allowCheckin, bool allowUndo)
        {
            this.provider = provider;
            this.path = path;

            this.Text = "Pending Changes";
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.ClientSize = new Size(540, 350);

            changesList.Columns.Add("File", 150);
            changesList.Columns.Add("Change", 80);
            changesList.Columns.Add("Folder", 285);
            Label commentLabel = new Label { Name = "commentLabel", Text = "Comment:", Location = new Point(10, 223), Width = 105 };
            Label workItemsLabel = new Label { Name = "workItemsLabel", Text = "Work items (ids):", Location = new Point(10, 283), Width = 105 };
            Button cancelButton = new Button { Name = "cancelButton", Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(450, 315) };
            this.Controls.AddRange(new Control[] { changesList, commentLabel, commentBox, workItemsLabel, workItemsBox, checkInButton, undoButton, cancelButton });
            // There is no AcceptButton, so Enter does not check in; Check In and Undo carry no
            // DialogResult, so a click closes the form only when its handler sets one.
            this.CancelButton = cancelButton;

            // A disabled button never fires Click, so the handlers need no check of their own.
            checkInButton.Enabled = allowCheckin;
            undoButton.Enabled = allowUndo;
            checkInButton.Click += delegate { this.CheckIn(); };
            undoButton.Click += delegate { this.Undo(); };

            // The provider and server are queried while the form is being built, before it is
            // shown.
            this.FillList();
        }

        /// <summary>
        /// The pending changes under path, by the provider's own rule (all when path is empty).
        /// </summary>
        private void FillList()
        {
            changesList.Items.Clear();
            // A null result or a missing workspace leaves the list empty after the Clear above.
            List<string> files = provider.GetPendingChanges(path);
            if ((files == null) || (provider.CurrentWorkspace == null))
            {
                return;
            }
            // Case-insensitive so a provider path and a workspace LocalItem that differ only in
            // case still match; when two changes share a local item, the later one wins.
            Dictionary<string, PendingChange> changes = new Dictionary<string, PendingChange>(StringComparer.OrdinalIgnoreCase);
            foreach (PendingChange change in provider.CurrentWorkspace.GetPendingChanges())
            {
                changes[change.LocalItem] = change;
            }
            foreach (string file in files)
            {
                // A file with no matching workspace change gets a blank Change cell; a flag
                // combination prints as its names, such as "Edit, Lock".
                string changeType = changes.ContainsKey(file) ? changes[file].ChangeType.ToString() : "";
                ListViewItem item = new ListViewItem(new string[] { Path.GetFileName(file), changeType, Path.GetDirectoryName(file) });
                // The full path is kept in Tag because the visible columns split it into name and
                // folder.
                item.Tag = file;
                changesList.Items.Add(item);
            }
        }

        private List<string> TickedFiles()
        {
            List<string> files = new List<string>();
            foreach (ListViewItem item in changesList.CheckedItems)
            {
                files.Add((string)item.Tag);
            }
            return files;
        }

        private void CheckIn()
        {
            List<string> files = this.TickedFiles();
            // With nothing ticked the click does nothing and the form stays open.
            if (files.Count == 0)
            {
                return;
            }
            List<int> workItems = new List<int>();
            // Empty entries are dropped, so "12,,34" gives 12 and 34; a blank entry such as " "
            // survives the split, trims to "" and fails the parse like "12;34" does.
            foreach (string id in workItemsBox.Text.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int number;
                if (!Int32.TryParse(id.Trim(), out number))
                {
                    // One bad id stops the whole check-in before anything is sent to the provider.
                    MessageBox.Show("Work item ids are whole numbers separated by commas.", StringTable.DefaultDialogTitle);
                    return;
                }
                workItems.Add(number);
            }

            bool conflict = false;
            bool done = provider.CheckIn(files, workItems, commentBox.Text, ref conflict);
            // Copied whatever the outcome, so callers can still read the last attempt's conflict
            // state after the dialog closes.
            provider.ConflictFlag = conflict;
            if (done)
            {
                // Setting DialogResult closes the modal form and ShowDialog returns OK.
                this.DialogResult = DialogResult.OK;
                return;
            }
            // On a conflict no message is shown here; the list is reloaded either way so it shows
            // what is still pending.
            if (!conflict)
            {
                MessageBox.Show("The files were not checked in.", StringTable.DefaultDialogTitle);
            }
            this.FillList();
        }

        private void Undo()
        {
            List<string> files = this.TickedFiles();
            if (files.Count == 0)
            {
                return;
            }
            // Counted before the undo so a partial undo can be recognised: 5 rows, 2 undone and a
            // false result leave 3 rows, and 3 < 5 still closes with OK.
            int before = changesList.Items.Count;
            bool done = provider.UndoPendingChanges(files);
            this.FillList();
            // Some of the ticked may have been undone even when not all were.
            if (done || (changesList.Items.Count < before))
            {
                // When nothing was undone the form stays open with the reloaded list.
                this.DialogResult = DialogResult.OK;
            }
        }
    }
}
