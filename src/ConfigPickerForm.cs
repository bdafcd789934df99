using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.Framework.Client;
using Microsoft.TeamFoundation.VersionControl.Client;

using Studio.Libraries;

namespace SourceControl
{
    /// <summary>
    /// Configuration dialog opened by Config: the server URI, the collection and team project
    /// listed from that server, the workspace and its server and local paths. OK sets them on the
    /// provider, connects and maps; a failure leaves the dialog open. Cancel puts back what the
    /// listing or a failed OK changed on the provider.
    /// </summary>
    public class ConfigPickerForm : Form
    {
        private readonly CTFS2010CollaborationProvider provider;

        private readonly TextBox serverUriBox = new TextBox { Name = "serverUriBox", Location = new Point(120, 12), Width = 225 };
        private readonly Button listButton = new Button { Name = "listButton", Text = "List", Location = new Point(355, 10), Width = 75 };
        private readonly ComboBox collectionBox = new ComboBox { Name = "collectionBox", DropDownStyle = ComboBoxStyle.DropDownList, DisplayMember = "Name", Location = new Point(120, 45), Width = 310 };
        private readonly ComboBox projectBox = new ComboBox { Name = "projectBox", DropDownStyle = ComboBoxStyle.DropDown, Location = new Point(120, 78), Width = 310 };
        private readonly ComboBox workspaceBox = new ComboBox { Name = "workspaceBox", DropDownStyle = ComboBoxStyle.DropDown, Location = new Point(120, 111), Width = 310 };
        private readonly TextBox serverPathBox = new TextBox { Name = "serverPathBox", Location = new Point(120, 144), Width = 310 };
        private readonly TextBox localPathBox = new TextBox { Name = "localPathBox", Location = new Point(120, 177), Width = 310 };

        // The provider as it was when the dialog opened, put back unless OK succeeds.
        private readonly string savedUri, savedCollection, savedProject, savedUser, savedWorkspaceName, savedServerPath, savedLocalPath;
        private readonly Guid savedGuid;
        private readonly int savedStatus;
        private readonly TfsConfigurationServer savedServer;
        private readonly Workspace savedWorkspace;

        public ConfigPickerForm(CTFS2010CollaborationProvider provider)
        {
            this.provider = provider;
            this.savedUri = provider.ServerURI;
            this.savedCollection = provider.Collection;
            this.savedProject = provider.Project;
            this.savedUser = provider.User;
            this.savedWorkspaceName = provider.WorkspaceName;
            this.savedServerPath = provider.WorkspaceServerPath;
            this.savedLocalPath = provider.WorkspaceLocalPath;
            this.savedGuid = provider.InstanceGUID;
            this.savedStatus = provider.StatusCode;
            this.savedServer = provider.ConfigurationServer;
            this.savedWorkspace = provider.CurrentWorkspace;

            this.Text = "Source Control Configuration";
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.ClientSize = new Size(445, 250);

            string[] captions = { "Server URI:", "Collection:", "Team project:", "Workspace:", "Server path:", "Local path:" };
            for (int i = 0; i < captions.Length; i++)
            {
                this.Controls.Add(new Label { Name = "label" + i, Text = captions[i], Location = new Point(10, 15 + 33 * i), Width = 105 });
            }
            this.Controls.AddRange(new Control[] { serverUriBox, listButton, collectionBox, projectBox, workspaceBox, serverPathBox, localPathBox });

            Button okButton = new Button { Name = "okButton", Text = "OK", Location = new Point(270, 215) };
            Button cancelButton = new Button { Name = "cancelButton", Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(355, 215) };
            this.Controls.Add(okButton);
            this.Controls.Add(cancelButton);
            this.AcceptButton = okButton;
            this.CancelButton = cancelButton;

            serverUriBox.Text = provider.ServerURI;
            projectBox.Text = String.IsNullOrEmpty(provider.Project) ? "" : "$/" + provider.Project;
            workspaceBox.Text = provider.WorkspaceName;
            serverPathBox.Text = provider.WorkspaceServerPath;
            localPathBox.Text = provider.WorkspaceLocalPath;

            listButton.Click += delegate { this.ListCollections(); };
            collectionBox.SelectedIndexChanged += delegate { this.CollectionChosen(); };
            workspaceBox.SelectedIndexChanged += delegate { this.WorkspaceChosen(); };
            okButton.Click += delegate { this.Apply(); };

            // A provider already signed in fills the lists at once; otherwise the user asks for
            // them with List, so opening the dialog never waits on an unknown server.
            if ((provider.ConfigurationServer != null) && provider.ConfigurationServer.HasAuthenticated)
            {
                this.Shown += delegate { this.ListCollections(); };
            }
        }

        /// <summary>
        /// Signs in to the typed URI and lists its collections, the current one selected.
        /// </summary>
        private void ListCollections()
        {
            collectionBox.Items.Clear();
            if (!this.SignIn())
            {
                return;
            }
            try
            {
                TfsConfigurationServer server = TfsConfigurationServerFactory.GetConfigurationServer(new Uri(provider.ServerURI));
                foreach (TeamProjectCollection collection in server.GetService<ITeamProjectCollectionService>().GetCollections())
                {
                    collectionBox.Items.Add(collection);
                    if ((collection.Id == provider.InstanceGUID) || (collectionBox.SelectedIndex < 0))
                    {
                        collectionBox.SelectedItem = collection;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, StringTable.DefaultDialogTitle);
            }
        }

        /// <summary>
        /// A server other than the one the provider holds is signed in to afresh. The provider
        /// shows its own message when that fails.
        /// </summary>
        private bool SignIn()
        {
            string uri = serverUriBox.Text.Trim();
            if ((provider.ConfigurationServer == null) || (uri != provider.ServerURI))
            {
                provider.ConfigurationServer = null;
                provider.CurrentWorkspace = null;
                provider.ServerURI = uri;
            }
            return provider.ConnectToTFS2010(true);
        }

        /// <summary>
        /// The chosen collection lists its team projects and the user's workspaces, and fills the
        /// paths still empty.
        /// </summary>
        private void CollectionChosen()
        {
            TeamProjectCollection collection = collectionBox.SelectedItem as TeamProjectCollection;
            if (collection == null)
            {
                return;
            }
            provider.InstanceGUID = collection.Id;
            provider.Collection = collection.Name;
            // Clearing the lists may clear the typed text too, so it is kept aside.
            string project = projectBox.Text;
            string workspaceName = workspaceBox.Text;
            projectBox.Items.Clear();
            workspaceBox.Items.Clear();
            projectBox.Text = project;
            workspaceBox.Text = workspaceName;
            try
            {
                foreach (string folder in provider.GetServerFolders())
                {
                    projectBox.Items.Add(folder);
                }
                if ((project.Length == 0) && (projectBox.Items.Count > 0))
                {
                    projectBox.SelectedIndex = 0;
                }
                if ((serverPathBox.Text.Length == 0) && (projectBox.Items.Count > 0))
                {
                    serverPathBox.Text = provider.CreateServerPath();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, StringTable.DefaultDialogTitle);
            }
            Workspace[] workspaces = provider.GetWorkspaceListForCurrentUser();
            if (workspaces != null)
            {
                foreach (Workspace workspace in workspaces)
                {
                    workspaceBox.Items.Add(workspace.Name);
                }
            }
            if (localPathBox.Text.Length == 0)
            {
                localPathBox.Text = provider.CreateLocalPath();
            }
        }

        /// <summary>
        /// An existing workspace brings its first mapping as the paths.
        /// </summary>
        private void WorkspaceChosen()
        {
            Workspace workspace = provider.GetWorkspaceByName(workspaceBox.Text);
            if ((workspace != null) && (workspace.Folders.Length > 0))
            {
                serverPathBox.Text = workspace.Folders[0].ServerItem;
                localPathBox.Text = workspace.Folders[0].LocalItem;
            }
        }

        /// <summary>
        /// Sets the choices on the provider, then connects and maps as Connect does. Closes with
        /// OK once the workspace is mapped.
        /// </summary>
        private void Apply()
        {
            if (!this.SignIn())
            {
                return;
            }
            TeamProjectCollection collection = collectionBox.SelectedItem as TeamProjectCollection;
            if (collection != null)
            {
                provider.InstanceGUID = collection.Id;
                provider.Collection = collection.Name;
            }
            provider.Project = projectBox.Text.Trim().TrimStart('$', '/');
            provider.WorkspaceName = workspaceBox.Text.Trim();
            provider.WorkspaceServerPath = serverPathBox.Text.Trim();
            provider.WorkspaceLocalPath = localPathBox.Text.Trim();
            // Connect keeps a current workspace, so it is found again by the chosen name.
            provider.CurrentWorkspace = null;

            int status = provider.Connect(true);
            if ((status == 3) || (status == 4))
            {
                this.DialogResult = DialogResult.OK;
                return;
            }
            MessageBox.Show("The workspace could not be connected and mapped: " + provider.StatusMessage, StringTable.DefaultDialogTitle);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            if (this.DialogResult != DialogResult.OK)
            {
                provider.ServerURI = savedUri;
                provider.Collection = savedCollection;
                provider.Project = savedProject;
                provider.User = savedUser;
                provider.WorkspaceName = savedWorkspaceName;
                provider.WorkspaceServerPath = savedServerPath;
                provider.WorkspaceLocalPath = savedLocalPath;
                provider.InstanceGUID = savedGuid;
                provider.StatusCode = savedStatus;
                provider.ConfigurationServer = savedServer;
                provider.CurrentWorkspace = savedWorkspace;
            }
            base.OnFormClosed(e);
        }
    }
}
