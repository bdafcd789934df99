/*
 * Shows a resizable dialog that lists the changeset history of one path and lets several rows be
 * selected. HistoryForm hosts a HistoryControl, which queries the server through the provider's
 * current workspace while it is being built, and adds OK and Cancel buttons below it. When the
 * form closes it tells the control to freeze its pick: the selected ids on OK, an empty list
 * otherwise. After that SelectedChangeSets returns the frozen copy, so the caller can still read
 * it once the list has been disposed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

using Microsoft.TeamFoundation.VersionControl.Client;

namespace SourceControl
{
    /// <summary>
    /// History dialog opened by ViewHistory: the changesets of the path, newest first. ViewHistory
    /// returns the changesets picked; closing without OK picks none.
    /// </summary>
    public class HistoryForm : Form
    {
        /// <summary>
        /// Public so the caller can read Control.SelectedChangeSets after ShowDialog returns.
        /// </summary>
        public readonly HistoryControl Control;

        public HistoryForm(CTFS2010CollaborationProvider provider, string path)
        {
            Text = "History";
            FormBorderStyle = FormBorderStyle.Sizable;
            MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(560, 330);

            // The control is 560 by 285, so at the origin it fills the client area above the
            // buttons at y 295; anchoring all four sides makes it grow with the form.
            Control = new HistoryControl(provider, path);
            Control.Name = "historyControl";
            Control.Location = new Point(0, 0);
            Control.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            Controls.Add(Control);

            // Both buttons are anchored bottom-right so they stay in that corner when the form is
            // resized; their DialogResult makes a click close the modal form with that result.
            Button okButton = new Button { Name = "okButton", Text = "OK", DialogResult = DialogResult.OK, Location = new Point(390, 295), Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
            Button cancelButton = new Button { Name = "cancelButton", Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(475, 295), Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
            Controls.Add(okButton);
            Controls.Add(cancelButton);
            // Enter presses OK and Esc presses Cancel.
            AcceptButton = okButton;
            CancelButton = cancelButton;

            // The pick is kept while the list still exists; anything but OK picks nothing.
            FormClosing += delegate
            {
                // Closing with the title bar's close box leaves DialogResult as Cancel for a modal
                // form, so that route also freezes an empty pick.
                Control.KeepPick(DialogResult == DialogResult.OK);
            };
        }
    }

    /// <summary>
    /// The changesets of a path with id, owner, date and comment; several may be picked.
    /// </summary>
    public class HistoryControl : UserControl
    {
        /// <summary>
        /// HideSelection is false so the selected rows stay highlighted while focus is on the OK
        /// button.
        /// </summary>
        private readonly ListView historyList = new ListView
        {
            Name = "historyList",
            View = View.Details,
            FullRowSelect = true,
            MultiSelect = true,
            HideSelection = false,
            Location = new Point(10, 10),
            Size = new Size(540, 270),
            Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
        };

        /// <summary>
        /// The history is loaded synchronously here; any failure, including a missing workspace
        /// that throws on CurrentWorkspace, is swallowed by the outer catch and leaves the list
        /// empty.
        /// </summary>
        internal HistoryControl(CTFS2010CollaborationProvider provider, string path)
        {
            Size = new Size(560, 285);
            historyList.Columns.Add("Changeset", 80);
            historyList.Columns.Add("Owner", 100);
            historyList.Columns.Add("Date", 140);
            historyList.Columns.Add("Comment", 210);
            Controls.Add(historyList);

            try
            {
                VersionControlServer server = provider.CurrentWorkspace.VersionControlServer;
                string serverPath = path;
                try
                {
                    // A local path under a mapping becomes its server path; if the translation
                    // throws, the path is passed to the server unchanged.
                    serverPath = provider.CurrentWorkspace.GetServerItemForLocalItem(path);
                }
                catch (Exception)
                {
                    // Already a server path, or one the server translates itself.
                }
                // Arguments by position: at the latest version, deletion id 0, full recursion, any
                // user, no lower or upper version bound, at most int.MaxValue changesets, without
                // their changes, not in slot mode.
                IEnumerable history = server.QueryHistory(serverPath, VersionSpec.Latest, 0, RecursionType.Full, null, null, null, int.MaxValue, false, false);
                // The untyped enumerable is cast to Changeset one element at a time.
                foreach (Changeset changeset in history)
                {
                    // The first column holds the changeset number as decimal text;
                    // SelectedChangeSets returns exactly this text.
                    ListViewItem row = new ListViewItem(changeset.ChangesetId.ToString());
                    row.SubItems.Add(changeset.Owner);
                    // "g" gives the current culture's short date and short time pattern.
                    row.SubItems.Add(changeset.CreationDate.ToString("g"));
                    // A changeset without a comment shows an empty cell.
                    row.SubItems.Add(changeset.Comment ?? "");
                    historyList.Items.Add(row);
                }
            }
            catch (Exception)
            {
                // Not connected or no history: the list stays empty.
            }
        }

        /// <summary>
        /// Null while the dialog is open, so SelectedChangeSets reads the live selection; KeepPick
        /// replaces it with a frozen list when the form closes.
        /// </summary>
        private List<string> picked = null;

        /// <summary>
        /// Each read returns a new list, so a caller may change it without affecting the control or
        /// a later read.
        /// </summary>
        public List<string> SelectedChangeSets
        {
            get
            {
                if (picked != null)
                {
                    // A copy, so a caller cannot alter the stored pick.
                    return new List<string>(picked);
                }
                List<string> ids = new List<string>();
                foreach (ListViewItem row in historyList.SelectedItems)
                {
                    ids.Add(row.Text);
                }
                return ids;
            }
        }

        internal void KeepPick(bool ok)
        {
            // Clearing first makes SelectedChangeSets read the current selection rather than an
            // earlier frozen pick; without it, a second KeepPick(true) would keep the old list.
            picked = null;
            picked = ok ? SelectedChangeSets : new List<string>();
        }
    }
}
