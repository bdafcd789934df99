using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

using Microsoft.TeamFoundation.VersionControl.Client;

using Studio.Libraries;

namespace SourceControl
{
    /// <summary>
    /// Conflict dialog opened when a check-in throws CheckinException and when a get leaves
    /// conflicts: the workspace's unresolved conflicts with check boxes, resolved by keeping my
    /// version or taking the server's. OK, once none is left, lets the provider retry; Cancel
    /// leaves them as they are.
    /// </summary>
    public class ConflictForm : Form
    {
        private readonly CTFS2010CollaborationProvider provider;
        private readonly string path;

        private readonly ListView conflictsList = new ListView { Name = "conflictsList", View = View.Details, CheckBoxes = true, FullRowSelect = true, Location = new Point(10, 10), Size = new Size(520, 200) };
        private readonly Button okButton = new Button { Name = "okButton", Text = "OK", DialogResult = DialogResult.OK, Location = new Point(365, 255) };

        public ConflictForm(CTFS2010CollaborationProvider provider, string path)
        {
            this.provider = provider;
            this.path = path;

            this.Text = "Resolve Conflicts";
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.ClientSize = new Size(540, 290);

            conflictsList.Columns.Add("File", 300);
            conflictsList.Columns.Add("Your version", 100);
            conflictsList.Columns.Add("Server version", 100);
            Button keepMineButton = new Button { Name = "keepMineButton", Text = "Keep My Version", Location = new Point(10, 220), Width = 150 };
            Button takeServerButton = new Button { Name = "takeServerButton", Text = "Take Server's Version", Location = new Point(170, 220), Width = 150 };
            Button cancelButton = new Button { Name = "cancelButton", Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(450, 255) };
            this.Controls.AddRange(new Control[] { conflictsList, keepMineButton, takeServerButton, okButton, cancelButton });
            this.AcceptButton = okButton;
            this.CancelButton = cancelButton;

            keepMineButton.Click += delegate { this.Resolve(Resolution.AcceptYours); };
            takeServerButton.Click += delegate { this.Resolve(Resolution.AcceptTheirs); };

            this.FillList();
        }

        /// <summary>
        /// The conflicts under path, all ticked. A check-in names only its first file although it
        /// checks in more (the project time stamp file too), so for a file every conflict of the
        /// workspace is listed.
        /// </summary>
        private void FillList()
        {
            conflictsList.Items.Clear();
            try
            {
                string scope = (String.IsNullOrEmpty(path) || File.Exists(path)) ? "" : path;
                foreach (Conflict conflict in provider.CurrentWorkspace.QueryConflicts(new string[] { scope }, true))
                {
                    ListViewItem item = new ListViewItem(new string[] { conflict.LocalPath ?? conflict.ServerPath, conflict.YourVersion.ToString(), conflict.TheirVersion.ToString() });
                    item.Tag = conflict;
                    item.Checked = true;
                    conflictsList.Items.Add(item);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, StringTable.DefaultDialogTitle);
            }
            okButton.Enabled = (conflictsList.Items.Count == 0);
        }

        private void Resolve(Resolution resolution)
        {
            foreach (ListViewItem item in conflictsList.CheckedItems)
            {
                Conflict conflict = (Conflict)item.Tag;
                try
                {
                    conflict.Resolution = resolution;
                    provider.CurrentWorkspace.ResolveConflict(conflict);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, StringTable.DefaultDialogTitle);
                }
            }
            this.FillList();
        }
    }
}
