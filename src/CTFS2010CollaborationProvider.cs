using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.IO;
using System.Reflection;
using System.Security;

using Microsoft.TeamFoundation;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.Framework;
using Microsoft.TeamFoundation.Framework.Client;
using Microsoft.TeamFoundation.Framework.Common;
using Microsoft.TeamFoundation.VersionControl;
using Microsoft.TeamFoundation.VersionControl.Client;
using Microsoft.TeamFoundation.WorkItemTracking;
using Microsoft.TeamFoundation.WorkItemTracking.Client;

using Studio.Libraries;

namespace SourceControl
{
    /// <summary>
    /// Implements ICollaborationProvider over the Team Foundation version-control and work-item
    /// client. State lives in instance fields shared between caller threads and the background
    /// refresh thread. The three path maps and the state table are the only objects the code locks
    /// on.
    /// </summary>
    public class CTFS2010CollaborationProvider : ICollaborationProvider
    {
        /// <summary>
        /// Kind of version picked in the get-version and apply-label dialogs: a numbered changeset,
        /// the latest version, or a named label. GetVersion switches on it, and ApplyLabel tests
        /// for Label to decide whether to reuse an existing label.
        /// </summary>
        public enum VersionControlType
        {
            Changeset,
            Latest,
            Label
        }

        // Parameters
        #region PropertiesControl

        // ProjectAdded Flag Property
        public System.Boolean ProjectAdded
        {
            get
            {
                try
                {
                    return _projectAddedFlag;
                }
                catch (Exception) { return false; }
            }
            set
            {
                try
                {
                    _projectAddedFlag = value;
                }
                catch (Exception) { }
            }
        }

        // ConflictFlag Property
        public System.Boolean ConflictFlag
        {
            // Cleared by ViewPendingChanges before it opens its dialog and read after the dialog
            // closes. Any code holding this provider while the dialog is open can set it, which
            // makes that call return true.
            get
            {
                try
                {
                    return _conflictFlag;
                }
                catch (Exception) { return false; }
            }
            set
            {
                try
                {
                    _conflictFlag = value;
                }
                catch (Exception) { }
            }
        }

        // CallBack Property
        public ICollaborationProviderCallBacks CallBack
        {
            // Returns the hollow callback object when none has been set, so callers can invoke
            // callbacks without a null check. Assigning null brings that fallback back.
            get
            {
                try
                {
                    if (_callBack != null)
                    {
                        return _callBack;
                    }
                    return _callBackHollow;
                }
                catch (Exception)
                {
                    return _callBackHollow;
                }
            }
            set
            {
                try
                {
                    _callBack = value;
                }
                catch (Exception)
                {
                    _callBack = null;
                }
            }
        }

        // ConfigurationServer Property
        public TfsConfigurationServer ConfigurationServer
        {
            // Null until ConnectToTFS2010 authenticates, and null again after
            // DisconnectFromTFS2010 drops an authenticated server. Most server-facing methods
            // reach the collection through it together with InstanceGUID.
            get
            {
                try
                {
                    return _configurationServer;
                }
                catch (Exception)
                {
                    return null;
                }
            }
            set
            {
                try
                {
                    _configurationServer = value;
                }
                catch (Exception) { }
            }
        }

        // InstanceGUID Property
        public Guid InstanceGUID
        {
            // Identifies the team project collection passed to GetTeamProjectCollection. It comes
            // from field 3 of the configuration string and is reset to the empty Guid when
            // SetConfig fails.
            get
            {
                try
                {
                    return _instanceGUID;
                }
                catch (Exception)
                {
                    return new Guid();
                }
            }
            set
            {
                try
                {
                    _instanceGUID = value;
                }
                catch (Exception) { }
            }
        }

        // CurrentWorkspace Property
        public Microsoft.TeamFoundation.VersionControl.Client.Workspace CurrentWorkspace
        {
            // The workspace that all pending changes, gets and mappings go through. Connect and
            // CreateWorkspace set it; it stays null until one of them succeeds.
            get
            {
                try
                {
                    return _workspace;
                }
                catch (Exception)
                {
                    return null;
                }
            }
            set
            {
                try
                {
                    _workspace = value;
                }
                catch (Exception) { }
            }
        }

        public string ServerURI
        {
            // Collection server address from field 2 of the configuration string. ConnectToTFS2010
            // and UnMapWorkspace parse it with new Uri, so an empty or malformed value makes both
            // of them fail.
            get
            {
                try
                {
                    return _serverURI;
                }
                catch (Exception)
                {
                    return null;
                }
            }

            set
            {
                try
                {
                    _serverURI = value;
                }
                catch (Exception) { }
            }
        }

        public string User
        {
            // Replaced with the authenticated identity's display name on every successful connect.
            // GenerateWorskspaceName uses the Windows user name when this is empty, and SetConfig
            // puts it into the name of the state cache file.
            get
            {
                try
                {
                    return _user;
                }
                catch (Exception)
                {
                    return null;
                }
            }

            set
            {
                try
                {
                    _user = value;
                }
                catch (Exception) { }
            }
        }

        public string Password
        {
            get
            {
                try
                {
                    return _password;
                }
                catch (Exception)
                {
                    return null;
                }
            }

            set
            {
                try
                {
                    _password = value;
                }
                catch (Exception) { }
            }
        }

        public string Domain
        {
            get
            {
                try
                {
                    return _domain;
                }
                catch (Exception)
                {
                    return null;
                }
            }

            set
            {
                try
                {
                    _domain = value;
                }
                catch (Exception) { }
            }
        }

        public string Collection
        {
            // Field 4 of the configuration string. It is used only to build workspace names and is
            // echoed back by GetConfig.
            get
            {
                return _collection;
            }
            set
            {
                _collection = value;
            }
        }

        public string Project
        {
            // Field 5 of the configuration string. Like Collection, it is used only in generated
            // workspace names and in GetConfig.
            get
            {
                return _project;
            }
            set
            {
                _project = value;
            }
        }

        public string WorkspaceName
        {
            // Name of the workspace to use or create. CreateWorkspace overwrites it with the name
            // it settles on, and DeleteWorkspace and UnMapWorkspace fall back to it when given no
            // name.
            get
            {
                try
                {
                    return _workspaceName;
                }
                catch (Exception)
                {
                    return null;
                }
            }

            set
            {
                try
                {
                    _workspaceName = value;
                }
                catch (Exception) { }
            }
        }

        public string WorkspaceLocalPath
        {
            // Local side of the mapping. AutoSelectWorkspace lowercases it for matching,
            // MapWorkspace creates the folder when it is missing, and CreateBranch and ApplyLabel
            // walk its subfolders to fill their dialogs.
            get
            {
                try
                {
                    return _workspaceLocalPath;
                }
                catch (Exception)
                {
                    return null;
                }
            }
            set
            {
                try
                {
                    _workspaceLocalPath = value;
                }
                catch (Exception) { }
            }
        }

        public string WorkspaceServerPath
        {
            // Server side of the mapping. GetFilePendingChange and ShowLockedFiles query pending
            // sets under this path, and AutoMapWorkspace aims its repair at it.
            get
            {
                try
                {
                    return _workspaceServerPath;
                }
                catch (Exception)
                {
                    return null;
                }
            }
            set
            {
                try
                {
                    _workspaceServerPath = value;
                }
                catch (Exception) { }
            }
        }

        public string AppPath
        {
            // Project folder whose files feed the path maps through BuildFileList. It also holds
            // the state cache file and the ProjectTimeStamp.txt control file that CheckIn
            // rewrites.
            get
            {
                try
                {
                    return _appPath;
                }
                catch (Exception)
                {
                    return null;
                }
            }

            set
            {
                try
                {
                    _appPath = value;
                }
                catch (Exception) { }
            }
        }

        public string AppIniPath
        {
            // Project file whose presence on the server CheckAppFileMapping tests to decide
            // whether the project has been added; status 4 means it has not.
            get
            {
                try
                {
                    return _appIniPath;
                }
                catch (Exception)
                {
                    return null;
                }
            }

            set
            {
                try
                {
                    _appIniPath = value;
                }
                catch (Exception) { }
            }
        }

        public int StatusCode
        {
            // Connection stage: -1 client assembly missing, 0 disconnected, 1 authenticated, 2
            // workspace without a mapping, 3 connected and mapped, 4 project file not on the
            // server. The connect, workspace and mapping methods write it, and IsConnected and
            // Config test it for 3.
            get
            {
                try
                {
                    return _statusCode;
                }
                catch (Exception)
                {
                    return 0;
                }
            }
            set
            {
                try
                {
                    _statusCode = value;
                }
                catch (Exception) { }
            }
        }

        public string StatusMessage
        {
            // Translates StatusCode into the matching StringTable text. Any code outside -1 to 4
            // gives the unknown-status text.
            get
            {
                try
                {
                    string strStatus = "";
                    switch (StatusCode)
                    {
                        case -1: strStatus = StringTable.AssemblyNotFoundNoParameter; break;
                        case 0: strStatus = StringTable.DisconnectedFromServer; break;
                        case 1: strStatus = StringTable.AuthenticatedToServer; break;
                        case 2: strStatus = StringTable.AuthenticatedButUnmapped; break;
                        case 3: strStatus = StringTable.ConnectedAndMapped; break;
                        case 4: strStatus = StringTable.ProjectNotAdded; break;
                        default: strStatus = StringTable.UnknownStatus; break;
                    }
                    return strStatus;
                }
                catch (Exception)
                {
                    return null;
                }
            }

        }
        #endregion

        /// <summary>
        /// Latched flag. The constructor sets it when the client assembly cannot be loaded or
        /// construction throws, and IsConnected(true) sets it too. No method clears it after
        /// construction, and while it is set almost every operation returns at once with its
        /// neutral value.
        /// </summary>
        private bool _DLLMissing;

        private bool _conflictFlag;
        private bool _projectAddedFlag;

        /// <summary>
        /// Default local folder from configuration field 7. CreateLocalPath prefers it over the
        /// Documents fallback, and CheckAppFileMapping treats AppPath as mapped when AppPath
        /// contains this path.
        /// </summary>
        private string _defaultWorkspaceLocalPath = "";
        /// <summary>
        /// Written twice at the start of GetConfig's output, and returned alone when no server
        /// address is set.
        /// </summary>
        private string _serverName = "Team Foundation Server 2010";
        private string _serverURI = "";
        private string _user = "";
        private string _password = "";
        private string _domain = "";
        private string _collection = "";
        private string _project = "";
        private string _workspaceName = "";
        private string _workspaceLocalPath = "";
        private string _workspaceServerPath = "";

        private TfsConfigurationServer _configurationServer;
        private Guid _instanceGUID;
        private Workspace _workspace;
        private int _statusCode;

        private string _appPath;
        private string _appIniPath;

        /// <summary>
        /// Maps a lowercase local file path to a temporary file holding the server's latest content
        /// of that file. Filled lazily by LocalToServerLatestVersion and emptied by RefreshList,
        /// which also deletes those temporary files.
        /// </summary>
        private Dictionary<string, string> _localToServerLatestVersion;
        /// <summary>
        /// Maps a lowercase local file path under AppPath to its server item, for files the
        /// workspace maps. The LocalToServer property fills it lazily and RefreshList empties it.
        /// </summary>
        private Dictionary<string, string> _localToServer;
        /// <summary>
        /// Maps a server item to its local path, for files and folders the server lists under the
        /// workspace local path. Keys keep the server's casing.
        /// </summary>
        private Dictionary<string, string> _serverToLocal;

        private ICollaborationProviderCallBacks _callBack;
        /// <summary>
        /// Returned by CallBack whenever no callback has been set.
        /// </summary>
        private CollaborationProviderCallBacksHollow _callBackHollow;
        /// <summary>
        /// State table shared by callers and the background thread. The thread copies new states
        /// into it under a lock, and GetFileState reads from it and adds to it.
        /// </summary>
        private FileStateDictionary _fileStateCache;
        /// <summary>
        /// Background loop created in the constructor and started by the first Connect that reaches
        /// a workspace.
        /// </summary>
        private Thread WorkingThread;

        public CTFS2010CollaborationProvider()
        {
            try
            {
                // Any exception in this block marks the client assembly as missing, which disables
                // the provider. The thread is created here but not started; Connect starts it.
                StatusCode = 0;
                _callBackHollow = new CollaborationProviderCallBacksHollow();
                this.ConnectToTFS2010(false);
                _DLLMissing = this.IsAssemblyMissing(false);
                this._localToServerLatestVersion = new Dictionary<string, string>();
                this._localToServer = new Dictionary<string, string>();
                this._serverToLocal = new Dictionary<string, string>();
                // The state table starts with an empty cache file path. SetConfig later assigns a
                // path inside AppPath once a user is known.
                this._fileStateCache = new FileStateDictionary("");
                this.WorkingThread = new Thread(new ThreadStart(this.ThreadCallbackFunction));
                // Its loop never ends, so it must not keep the studio's process alive.
                this.WorkingThread.IsBackground = true;
            }
            catch (Exception ex)
            {
                string strDebug = ex.Message;
                this._DLLMissing = true;
            }

            // Runs even after a failure above. With _DLLMissing set, it returns without touching
            // the maps.
            RefreshList();
        }

        ~CTFS2010CollaborationProvider()
        {
            // Empties the shared state table when the provider is finalized.
            this.FileStateCache.Clear();
        }

        /// <summary>
        /// Probes for the Team Foundation client assembly by partial name. LoadWithPartialName
        /// returns null when nothing is found, so reading Location then throws, and the catch
        /// reports the assembly as missing. A loaded assembly with no file location also counts as
        /// missing. Dialogs appear only when showMessage is true.
        /// </summary>
        public bool IsAssemblyMissing(bool showMessage)
        {
            string strDebug;
            string strAssembly = "Microsoft.TeamFoundation.Client";
            try
            {
                Assembly asmVerControlClient = Assembly.LoadWithPartialName(strAssembly);
                if (string.IsNullOrEmpty(asmVerControlClient.Location))
                {
                    if (showMessage)
                    {
                        MessageBox.Show(String.Format(StringTable.AssemblyNotFound, strAssembly), StringTable.DefaultDialogTitle);
                    }
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                strDebug = (String.Format(StringTable.AssemblyNotFound, strAssembly) + "\n" + ex.Message);
                if (showMessage)
                {
                    MessageBox.Show(strDebug, StringTable.DefaultDialogTitle);
                }
                return true;
            }
        }

        /// <summary>
        /// Shortens input to newLen by keeping its first and last newLen/2 characters and dropping
        /// the middle. For "ABCDEFGHIJ" and newLen 4: iLeft = 2 and iRight = 8, giving "AB" + "IJ"
        /// = "ABIJ". Strings already within the limit come back unchanged. An odd newLen yields one
        /// character fewer, so newLen 5 also gives "ABIJ".
        /// </summary>
        private string GetMiddleString(String input, int newLen)
        {
            String output = input;
            int n = input.Length;
            if (n <= newLen)
            {
                return output;
            }

            if (n > newLen)
            {
                int iLeft;
                int iRight;

                iLeft = newLen / 2;
                output = input.Substring(0, iLeft);
                iRight = n - iLeft;
                output = output + input.Substring(iRight, iLeft);
            }
            return output;
        }

        /// <summary>
        /// Lists every file under targetDirectory, recursing depth-first, with each path lowercased
        /// so the maps are keyed in one form. A failure in any subfolder makes the whole call
        /// return null: the failing level returns null, its caller's AddRange(null) throws, and
        /// that null climbs to the top.
        /// </summary>
        public static List<string> BuildFileList(string targetDirectory)
        {
            try
            {
                List<string> files = new List<string>();

                string[] fileEntries = Directory.GetFiles(targetDirectory);
                string localitem = "";
                foreach (string fileName in fileEntries)
                {
                    localitem = fileName.ToLower();
                    files.Add(localitem);
                }

                string[] subdirectoryEntries = Directory.GetDirectories(targetDirectory);
                foreach (string subdirectory in subdirectoryEntries)
                {
                    files.AddRange(BuildFileList(subdirectory));
                }
                return files;
            }
            catch (Exception )
            {
                return null;
            }
        }

        /// <summary>
        /// Lists every folder below targetDirectory in pre-order, each parent before its children,
        /// keeping the original casing. The starting folder is not included. A failure anywhere
        /// returns null for the whole call, the same way as in BuildFileList.
        /// </summary>
        public static List<String> BuildDirectoryList(String targetDirectory)
        {
            try
            {
                List<String> files = new List<String>();

                String[] subdirectoryEntries = Directory.GetDirectories(targetDirectory);
                foreach (string subdirectory in subdirectoryEntries)
                {
                    files.Add(subdirectory);
                    files.AddRange(BuildDirectoryList(subdirectory));
                }
                return files;
            }
            catch (Exception )
            {
                return null;
            }
        }

        /// <summary>
        /// Reads the team projects of the current collection from the catalog and returns their
        /// server roots; a project named X gives "$/X". ConfigurationServer must be set.
        /// </summary>
        public List<string> GetServerFolders()
        {
            List<string> retValue = new List<string>();
            TfsTeamProjectCollection tpc = this.ConfigurationServer.GetTeamProjectCollection(this.InstanceGUID);
            CatalogNode treeNode = tpc.CatalogNode;
            ReadOnlyCollection<CatalogNode> nodecollection = treeNode.QueryChildren(new Guid[] { Microsoft.TeamFoundation.Framework.Common.CatalogResourceTypes.TeamProject }, false, CatalogQueryOptions.None);
            foreach (CatalogNode node in nodecollection)
            {
                retValue.Add("$/" + node.Resource.DisplayName);
            }
            return retValue;
        }

        /// <summary>
        /// Returns the lowercased local path of every item the server lists under
        /// _workspaceLocalPath, recursively. An item whose local path cannot be resolved is
        /// recorded as a single space, so the list keeps one entry per server item.
        /// RefreshCacheFileState checks map keys against this list.
        /// </summary>
        public List<string> GetServerFiles()
        {
            List<string> retValue = new List<string>();

            string serveritem = "";
            string localitem = "";

            ItemSet items = CurrentWorkspace.VersionControlServer.GetItems(this._workspaceLocalPath, RecursionType.Full);
            foreach (Item item in items.Items)
            {
                serveritem = item.ServerItem;
                try
                {
                    localitem = CurrentWorkspace.GetLocalItemForServerItem(serveritem);
                }
                catch (Exception ex)
                {
                    string strDebug = ex.Message;
                    localitem = " ";
                }
                localitem = localitem.ToLower();
                retValue.Add(localitem);
            }
            return retValue;
        }

        public FileStateDictionary FileStateCache
        {
            get
            {
                try
                {
                    return _fileStateCache;
                }
                catch (Exception)
                {
                    return _fileStateCache;
                }
            }
            set
            {
                try
                {
                    _fileStateCache = value;
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Same lookup, with the pending set discarded.
        /// </summary>
        private PendingChange GetFilePendingChange(String fileName)
        {
            PendingSet _nonused = null;
            return this.GetFilePendingChange(fileName, ref _nonused);
        }
        /// <summary>
        /// Finds the first pending change whose server item equals the file's server item ignoring
        /// case, among the pending sets under WorkspaceServerPath, and reports its set through
        /// _pendingSet. The workspace and user filters are null, so changes pending in other
        /// workspaces are found too, which is what lets GetPendingChangeOwner report another owner.
        /// Returns null and leaves _pendingSet untouched when nothing matches.
        /// </summary>
        private PendingChange GetFilePendingChange(String fileName, ref PendingSet _pendingSet)
        {
            PendingChange returnValue = null;

            string serveritem = CurrentWorkspace.GetServerItemForLocalItem(fileName);
            serveritem = serveritem.ToLower();

            PendingSet[] pendingSets = CurrentWorkspace.VersionControlServer.QueryPendingSets(new String[] { this._workspaceServerPath }, RecursionType.Full, null, null);
            foreach (PendingSet pendingSet in pendingSets)
            {
                foreach (PendingChange change in pendingSet.PendingChanges)
                {
                    string serveritemchanged = change.ServerItem.ToLower();
                    if (serveritem.CompareTo(serveritemchanged) == 0)
                    {
                        _pendingSet = pendingSet;
                        returnValue = change;
                        return returnValue;
                    }
                }
            }
            return returnValue;
        }

        /// <summary>
        /// Diagnostic display. It shows one message box with the number of pending sets under
        /// WorkspaceServerPath, then one box for each pending change that carries a lock, naming
        /// the lock level and the set's owner.
        /// </summary>
        public void ShowLockedFiles()
        {
            PendingSet[] pendingSets = CurrentWorkspace.VersionControlServer.QueryPendingSets(new String[] { this._workspaceServerPath }, RecursionType.Full, null, null);
            string message = String.Format("Found {0} pending sets under {1}. Searching for Locks...", pendingSets.Length, this._workspaceServerPath);
            MessageBox.Show(message);

            foreach (PendingSet pendingSet in pendingSets)
            {
                foreach (PendingChange change in pendingSet.PendingChanges)
                {
                    if (change.IsLock)
                    {
                        message = String.Format("{0} : Locked for {1} by {2}", change.ServerItem, change.LockLevelName, pendingSet.OwnerName);
                        MessageBox.Show(message);
                    }
                }
            }
        }

        public String GetUserFriendlyFileName(String fileName)
        {
            return this.GetUserFriendlyFileName(fileName, false);
        }
        /// <summary>
        /// Swaps three project file names and their display names. The forward direction lowercases
        /// first, so "TAGL.BIN" becomes "Security System" and any other name comes back lowercased.
        /// The reverse direction compares exactly, so only the exact display text converts back, as
        /// "Classes" does to "class.lst".
        /// </summary>
        public String GetUserFriendlyFileName(String fileName, Boolean reverse)
        {
            if (reverse)
            {
                if (fileName.CompareTo("Security System") == 0)
                {
                    fileName = "tagl.bin";
                }
                if (fileName.CompareTo("Classes") == 0)
                {
                    fileName = "class.lst";
                }
                if (fileName.CompareTo("Project Tags") == 0)
                {
                    fileName = "tagl.txt";
                }
            }
            else
            {
                fileName = fileName.ToLower();
                if (fileName.CompareTo("tagl.bin") == 0)
                {
                    fileName = "Security System";
                }
                if (fileName.CompareTo("class.lst") == 0)
                {
                    fileName = "Classes";
                }
                if (fileName.CompareTo("tagl.txt") == 0)
                {
                    fileName = "Project Tags";
                }
            }
            return fileName;
        }

        /// <summary>
        /// Only empties the three path maps and deletes the temporary files that the latest-version
        /// map named. Their properties rebuild them lazily on the next read, so each call makes
        /// that read rescan disk and server.
        /// </summary>
        private bool RefreshList()
        {
            if (_DLLMissing)
            {
                return false;
            }

            try
            {
                string[] parked;
                // Values are copied out before the clear so the files can be deleted after every
                // lock is released. Each map is locked on its own, so a reader may briefly find
                // one map emptied and another not yet.
                lock (_localToServerLatestVersion)
                {
                    parked = this._localToServerLatestVersion.Values.ToArray();
                    this._localToServerLatestVersion.Clear();
                }
                lock (_localToServer)
                {
                    this._localToServer.Clear();
                }
                lock (_serverToLocal)
                {
                    this._serverToLocal.Clear();
                }
                // The temporary copies of the server's latest content go with their entries.
                foreach (string file in parked)
                {
                    // A failing delete ends the loop, and RefreshList returns false with the
                    // remaining temporary files still on disk.
                    File.Delete(file);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        private bool DeleteWorkspace()
        {
            return this.DeleteWorkspace(null);
        }
        /// <summary>
        /// Deletes the named workspace, or WorkspaceName when none is given, for the authorized
        /// user. Returns false without a server call when not authenticated or when no name is
        /// known, and false on any server error.
        /// </summary>
        private bool DeleteWorkspace(string workspaceToBeDeleted)
        {
            if (_DLLMissing)
            {
                return false;
            }
            try
            {
                if (String.IsNullOrEmpty(workspaceToBeDeleted))
                {
                    workspaceToBeDeleted = this.WorkspaceName;
                }

                if ((this.ConfigurationServer != null) && (this.ConfigurationServer.HasAuthenticated))
                {
                    if (String.IsNullOrEmpty(workspaceToBeDeleted))
                    {
                        return false;
                    }
                    TfsTeamProjectCollection tpc = this.ConfigurationServer.GetTeamProjectCollection(this.InstanceGUID);
                    VersionControlServer vcs = (VersionControlServer)tpc.GetService(typeof(VersionControlServer));
                    try
                    {
                        return vcs.DeleteWorkspace(workspaceToBeDeleted, vcs.AuthorizedUser);
                    }
                    catch (Exception)
                    {
                        return false;
                    }
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// Chooses the local folder for a new mapping. It takes the first working folder of
        /// CurrentWorkspace; failing that, the configured default path; failing that, a fixed
        /// subfolder of the user's Documents folder.
        /// </summary>
        public string CreateLocalPath()
        {
            string retValue = "";
            
            // Auto-discovery the local path for project under server's source control
            if ((CurrentWorkspace != null) && CurrentWorkspace.Folders.Count() > 0)
            {
                retValue = CurrentWorkspace.Folders[0].LocalItem;
            }

            // Local path does not exist
            if (retValue.Length <= 0)
            {
                // Auto-create SCADA Projects folder
                String mydocs = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                retValue = mydocs + @"\SCADA Projects";

                if (this._defaultWorkspaceLocalPath.Length > 0)
                {
                    retValue = this._defaultWorkspaceLocalPath;
                }
            }
            return retValue;
        }
        /// <summary>
        /// Returns the first team project's root joined with the fixed subfolder name, or "-" when
        /// the collection has no team projects. It throws when not connected, because
        /// GetServerFolders needs ConfigurationServer.
        /// </summary>
        public string CreateServerPath()
        {
            string retValue = "-";

            List<string> serverFolders;
            serverFolders = this.GetServerFolders();
            if (serverFolders.Count > 0)
            {
                retValue = serverFolders[0] + @"\SCADA Projects";
            }
            return retValue;
        }
        /// <summary>
        /// Builds a name of the form machine-user-collection-project-Studio. Backslashes and
        /// slashes become dashes, and the user part also loses spaces and commas. GetMiddleString
        /// clips the parts to 12, 20, 10 and 10 characters, so the result is at most 62 characters
        /// and the final clip to 64 never changes it. For example, machine "WORKSTATION-0042"
        /// becomes "WORKSTN-0042" and user "CORP\ops user" becomes "CORP-opsuser".
        /// ConfigurationServer must be set, because the collection lookup runs first.
        /// </summary>
        public string GenerateWorskspaceName()
        {
            string machineName = Environment.MachineName;
            string user = "";
            if (string.IsNullOrEmpty(this.User))
            {
                user = Environment.UserName;
            }
            else
            {
                user = this.User;
            }
            TfsTeamProjectCollection tpc = this.ConfigurationServer.GetTeamProjectCollection(this.InstanceGUID);
            string project = this.Project;
            string collection = this.Collection;

            collection = collection.Replace("\\", "-");
            collection = collection.Replace("/", "-");
            user = user.Replace("\\", "-");
            user = user.Replace("/", "-");
            user = user.Replace(" ", "");
            user = user.Replace(",", "");

            machineName = GetMiddleString(machineName, 12);
            user = GetMiddleString(user, 20);
            collection = GetMiddleString(collection, 10);
            project = GetMiddleString(project, 10);

            string retValue = machineName; // because maximum workspacename = 64
            retValue += "-" + user + "-" + collection + "-" + project + "-Studio";
            retValue = GetMiddleString(retValue, 64);
            return retValue;
        }
        /// <summary>
        /// Workspaces owned by the authorized user on any computer; name and computer are passed as
        /// null. Returns null when disconnected or on error.
        /// </summary>
        public Workspace[] GetWorkspaceListForCurrentUser()
        {
            if (_DLLMissing)
            {
                return null;
            }

            try
            {
                if (this.ConfigurationServer == null)
                {
                    return null;
                }
                TfsTeamProjectCollection tpc = this.ConfigurationServer.GetTeamProjectCollection(this.InstanceGUID);
                VersionControlServer vcs = (VersionControlServer)tpc.GetService(typeof(VersionControlServer));
                return vcs.QueryWorkspaces(null, vcs.AuthorizedUser, null);
            }
            catch (Exception ex)
            {
                string strDebug = ex.Message;
                return null;
            }
        }
        /// <summary>
        /// Passes the filters straight to QueryWorkspaces. AutoSelectWorkspace calls it with all
        /// three null to search every workspace the server returns.
        /// </summary>
        public Workspace[] GetWorkspaceList(string workspaceName, string userName, string computer)
        {
            if (_DLLMissing)
            {
                return null;
            }

            try
            {
                if (this.ConfigurationServer == null)
                {
                    return null;
                }
                TfsTeamProjectCollection tpc = this.ConfigurationServer.GetTeamProjectCollection(this.InstanceGUID);
                VersionControlServer vcs = (VersionControlServer)tpc.GetService(typeof(VersionControlServer));
                return vcs.QueryWorkspaces(workspaceName, userName, computer);
            }
            catch (Exception ex)
            {
                string strDebug = ex.Message;
                return null;
            }
        }
        /// <summary>
        /// Returns the first workspace with that name for any owner and computer, or null when none
        /// exists or the query fails.
        /// </summary>
        public Workspace GetWorkspaceByName(string workspaceName)
        {
            if (_DLLMissing)
            {
                return null;
            }

            try
            {
                TfsTeamProjectCollection tpc = this.ConfigurationServer.GetTeamProjectCollection(this.InstanceGUID);
                VersionControlServer vcs = (VersionControlServer)tpc.GetService(typeof(VersionControlServer));

                Workspace[] workspaces = vcs.QueryWorkspaces(workspaceName, null, null);
                if ((workspaces != null) && (workspaces.Count() > 0))
                {
                    foreach (Workspace workspace in workspaces)
                    {
                        return workspace;
                    }
                }
            }
            catch (Exception ex)
            {
                string strDebug = ex.Message;
                return null;
            }
            return null;
        }

        /// <summary>
        /// Local path of the first working folder of CurrentWorkspace. It returns null only when
        /// the assembly is missing, and "" when there is no workspace, no folder, or an error.
        /// </summary>
        public string GetWorkspaceMappedFolder()
        {
            if (_DLLMissing)
            {
                return null;
            }

            try
            {
                if (CurrentWorkspace == null)
                {
                    return "";
                }

                WorkingFolder[] folders = CurrentWorkspace.Folders;
                foreach (WorkingFolder folder in folders)
                {
                    return folder.LocalItem;
                }
            }
            catch (Exception ex)
            {
                string strDebug = ex.Message;
                return "";
            }
            return "";
        }

        public bool CreateWorkspace()
        {
            return this.CreateWorkspace(false);
        }

        /// <summary>
        /// The standard name is generated first, so ConfigurationServer must be set.
        /// </summary>
        public bool CreateWorkspace(bool forceNew)
        {
            string newWorkspaceName = this.GenerateWorskspaceName();
            return this.CreateWorkspace(newWorkspaceName, forceNew);
        }
        /// <summary>
        /// Makes CurrentWorkspace a workspace named workspaceName, reusing an existing one or
        /// creating it. It then sets StatusCode to -1, 2 or 3 and returns true whenever
        /// CurrentWorkspace is non-null afterwards. That can be a workspace from an earlier call
        /// when the server is not authenticated or the name is empty.
        /// </summary>
        public bool CreateWorkspace(string workspaceName, bool forceNew)
        {

            if (_DLLMissing)
            {
                return false;
            }
            TfsTeamProjectCollection tpc;
            VersionControlServer vcs;
            try
            {
                if ((ConfigurationServer != null) && (ConfigurationServer.HasAuthenticated))
                {
                    // Set as soon as the server is known to be authenticated and before any
                    // lookup, so WorkspaceName changes even if what follows fails.
                    WorkspaceName = workspaceName;
                    if (WorkspaceName.Length > 0)
                    {
                        tpc = ConfigurationServer.GetTeamProjectCollection(InstanceGUID);
                        vcs = (VersionControlServer)tpc.GetService(typeof(VersionControlServer));
                        try
                        {
                            bool lookMoreDeeply = true;
                            
                            // In the cache
                            Workspace _ws = GetWorkspaceByName(WorkspaceName);
                            // An existing workspace is adopted at once. With forceNew the method
                            // recurses with one random digit from 0 to 8 appended, repeating until
                            // the name is free, e.g. "Name", then "Name3", then "Name37".
                            if (_ws != null)
                            {
                                CurrentWorkspace = _ws;
                                if (forceNew)
                                {
                                    Random rnd = new Random();
                                    int rndNbr = rnd.Next(9);
                                    workspaceName = workspaceName + rndNbr;
                                    return CreateWorkspace(workspaceName, forceNew);
                                }
                                else
                                {
                                    lookMoreDeeply = false;
                                }
                            }

                            if (lookMoreDeeply)
                            {
                                CurrentWorkspace = vcs.CreateWorkspace(WorkspaceName, vcs.AuthorizedUser);
                            }
                            // Once a folder is mapped, it fetches the latest "*.app" items without
                            // recursion.
                            if (!String.IsNullOrEmpty(GetWorkspaceMappedFolder()))
                            {
                                string[] fileNames = { "*.app" };
                                CurrentWorkspace.Get(fileNames, VersionSpec.Latest, RecursionType.None, GetOptions.None);
                            }
                        }
                        catch (Microsoft.TeamFoundation.VersionControl.Client.WorkspaceNotFoundException)
                        {
                            // When the workspace is reported missing, a new one with the same name
                            // is created.
                            CurrentWorkspace = vcs.CreateWorkspace(WorkspaceName, vcs.AuthorizedUser);
                        }
                        catch (System.NotSupportedException ex)
                        {
                            string strDebug = ex.Message;
                            // On NotSupportedException the named workspace is deleted and
                            // recreated, and the "*.app" items are fetched again if a folder is
                            // mapped. If the delete fails, CurrentWorkspace keeps the workspace
                            // adopted above.
                            if (vcs.DeleteWorkspace(WorkspaceName, vcs.AuthorizedUser))
                            {
                                CurrentWorkspace = vcs.CreateWorkspace(WorkspaceName, vcs.AuthorizedUser);
                                if (!String.IsNullOrEmpty(GetWorkspaceMappedFolder()))
                                {
                                    string[] fileNames = { "*.app" };
                                    CurrentWorkspace.Get(fileNames, VersionSpec.Latest, RecursionType.None, GetOptions.None);
                                }
                            }
                        }
                        catch (SystemException ex)
                        {
                            String strDebug = ex.Message;
                            // Any other system exception also falls back to creating the
                            // workspace. If that call throws too, the outer handlers return false.
                            CurrentWorkspace = vcs.CreateWorkspace(WorkspaceName, vcs.AuthorizedUser);
                        }
                    }
                }
                // The status reflects the mapping: 3 when the first working folder is mapped
                // locally, 2 otherwise, and -1 if the client assembly has gone missing since
                // construction.
                if (CurrentWorkspace != null)
                {
                    if (IsAssemblyMissing(false))
                    {
                        StatusCode = -1; // Assembly missing
                    }
                    else
                    {
                        string _mappedFolder = GetWorkspaceMappedFolder();
                        if (!String.IsNullOrEmpty(_mappedFolder) && CurrentWorkspace.IsLocalPathMapped(_mappedFolder))
                        {
                            StatusCode = 3; //Connected and Mapped
                        }
                        else
                        {
                            StatusCode = 2; //Loged in and Unmapped
                        }
                    }
                    return true;
                }
                return false;
            }
            catch (ArgumentException ex)
            {
                string strMessage = ex.Message;
                // Only argument errors are shown to the user. Every other exception returns false
                // without a message.
                MessageBox.Show(strMessage, StringTable.DefaultDialogTitle);
                return false;
            }
            catch (Exception ex)
            {
                string strDebug = ex.Message;
                return false;
            }
        }


        /// <summary>
        /// Finds a workspace that already maps selectedServerFolder, makes it current and returns
        /// its name, or "" when none matches or an error occurs. Pass one looks at the user's own
        /// workspaces and needs only the server side of a mapping to match. Pass two looks at every
        /// workspace and needs both the local side (WorkspaceLocalPath) and the server side to
        /// match. Both passes skip every workspace when WorkspaceLocalPath is empty. With
        /// allowCreate, a fresh, uniquely named workspace is created when neither pass matched.
        /// </summary>
        public string AutoSelectWorkspace(string selectedServerFolder, bool allowCreate)
        {
            if (_DLLMissing)
            {
                return "";
            }
            string retValue;
            try
            {
                retValue = "";
                bool keepGoing = true;
                // keepGoing stays true until a mapping matches, and every later step tests it.
                Workspace[] workspaces = GetWorkspaceListForCurrentUser();
                if (keepGoing)
                {
                    if (workspaces != null)
                    {
                        String mapFrom = "";
                        String mapTo = "";

                        // Paths are compared lowercased, with server separators normalized:
                        // "$/Proj\Sub" and "$/proj//sub" both become "$/proj/sub".
                        String localFolder = WorkspaceLocalPath.ToLower();
                        String serverFolder = selectedServerFolder.ToLower();
                        serverFolder = serverFolder.Replace("\\", "/");
                        serverFolder = serverFolder.Replace("//", "/");

                        foreach (Workspace workspace in workspaces)
                        {
                            if (!keepGoing)
                            {
                                break;
                            }

                            if (!String.IsNullOrEmpty(localFolder) && !String.IsNullOrEmpty(serverFolder))
                            {
                                foreach (WorkingFolder folder in workspace.Folders)
                                {
                                    if (!keepGoing)
                                    {
                                        break;
                                    }

                                    if (!String.IsNullOrEmpty(folder.LocalItem) && !String.IsNullOrEmpty(folder.ServerItem))
                                    {
                                        mapFrom = folder.LocalItem.ToLower();
                                        mapTo = folder.ServerItem.ToLower();

                                        if (mapTo.CompareTo(serverFolder) == 0)
                                        {
                                            // The match is reopened through CreateWorkspace
                                            // without forceNew, which adopts the existing
                                            // workspace and refreshes StatusCode. The matching
                                            // mapping then becomes the current pair of paths, in
                                            // lowercase.
                                            retValue = workspace.Name;
                                            CreateWorkspace(retValue, false);
                                            if (CurrentWorkspace != null)
                                            {
                                                WorkspaceLocalPath = mapFrom;
                                                WorkspaceServerPath = mapTo;
                                            }
                                            keepGoing = false;
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                if (keepGoing)
                {
                    // Second pass, reached only when the first found nothing.
                    workspaces = GetWorkspaceList(null, null, null);
                    if (workspaces != null)
                    {

                        String mapFrom = "";
                        String mapTo = "";

                        String localFolder = WorkspaceLocalPath.ToLower();
                        String serverFolder = selectedServerFolder.ToLower();
                        serverFolder = serverFolder.Replace("\\", "/");
                        serverFolder = serverFolder.Replace("//", "/");

                        foreach (Workspace workspace in workspaces)
                        {
                            if (!keepGoing)
                            {
                                break;
                            }

                            if (!String.IsNullOrEmpty(localFolder) && !String.IsNullOrEmpty(serverFolder))
                            {
                                foreach (WorkingFolder folder in workspace.Folders)
                                {
                                    if (!keepGoing)
                                    {
                                        break;
                                    }

                                    if (!String.IsNullOrEmpty(folder.LocalItem) && !String.IsNullOrEmpty(folder.ServerItem))
                                    {
                                        mapFrom = folder.LocalItem.ToLower();
                                        mapTo = folder.ServerItem.ToLower();

                                        if ((mapFrom.CompareTo(localFolder) == 0) && (mapTo.CompareTo(serverFolder) == 0))
                                        {
                                            retValue = workspace.Name;
                                            CreateWorkspace(retValue, false);
                                            if (CurrentWorkspace != null)
                                            {
                                                WorkspaceLocalPath = mapFrom;
                                                WorkspaceServerPath = mapTo;
                                            }
                                            keepGoing = false;
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                //Sanity check. It might be that we found a conflict workspace, which its mappings does not belong to the targeted Solution.
                if (keepGoing && !String.IsNullOrEmpty(retValue))
                {
                    string _mappedFolder = GetWorkspaceMappedFolder();
                    if (!String.IsNullOrEmpty(_mappedFolder) && CurrentWorkspace.IsLocalPathMapped(_mappedFolder))
                    {
                        keepGoing = false; //Connected and Mapped;
                    }
                    else if (!String.IsNullOrEmpty(_mappedFolder))
                    {
                        string mapTo = CreateServerPath();
                        MapWorkspace(false, false, mapTo, _mappedFolder);
                        if (CurrentWorkspace.IsLocalPathMapped(_mappedFolder))
                        {
                            keepGoing = false; //Connected and Mapped;
                        }
                    }
                }

                if (allowCreate)
                {
                    if (keepGoing)
                    {
                        // Creates a workspace under a generated name, adding a suffix if the name
                        // is taken. It points the workspace at selectedServerFolder exactly as
                        // given, not the lowercased, normalized form, and at CreateLocalPath's
                        // folder. The mapping itself is left for MapWorkspace.
                        retValue = GenerateWorskspaceName();
                        CreateWorkspace(retValue, true);
                        if (CurrentWorkspace != null)
                        {
                            WorkspaceLocalPath = CreateLocalPath();
                            WorkspaceServerPath = selectedServerFolder;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                String strDebug = ex.Message;
                retValue = "";
            }

            return retValue;
        }

        public bool MapWorkspace()
        {
            // Maps the stored paths with dialogs allowed and existing mappings kept.
            return MapWorkspace(true, false);
        }

        public bool MapWorkspace(bool canOpenDialog)
        {
            return MapWorkspace(canOpenDialog, false);
        }

        /// <summary>
        /// Fills whichever side is empty, the server side from CreateServerPath and the local side
        /// from CreateLocalPath, then maps the pair.
        /// </summary>
        public bool MapWorkspace(bool canOpenDialog, bool overWriteMapping)
        {
            string mapTo   = WorkspaceServerPath;
            string mapFrom = WorkspaceLocalPath;

            if (String.IsNullOrEmpty(mapTo))
            {
                mapTo = CreateServerPath();
            }

            if (String.IsNullOrEmpty(mapFrom))
            {
                mapFrom = CreateLocalPath();
            }

            return MapWorkspace(canOpenDialog, overWriteMapping, mapTo, mapFrom);
        }

        /// <summary>
        /// Maps serverPath to localPath in CurrentWorkspace. When the mapping holds, it sets
        /// StatusCode 3 and checks that the project file is on the server. If both paths are
        /// already mapped, it fetches "*.app" and returns at once. Otherwise it creates the
        /// mapping, resolving a conflict only when overWriteMapping is set, fetches "*.app", and
        /// tests the mapping again. Empty arguments skip straight to that final test against the
        /// stored paths. Dialogs appear only when canOpenDialog is true.
        /// </summary>
        public bool MapWorkspace(bool canOpenDialog, bool overWriteMapping, string serverPath, string localPath)
        {
            if (_DLLMissing)
            {
                return false;
            }

            try
            {
                if (!String.IsNullOrEmpty(serverPath) && !String.IsNullOrEmpty(localPath))
                {
                    // The paths are stored before any mapping is tried, so they change even when
                    // mapping later fails.
                    WorkspaceServerPath = serverPath;
                    WorkspaceLocalPath = localPath;

                    if (!String.IsNullOrEmpty(WorkspaceLocalPath) && !Directory.Exists(WorkspaceLocalPath))
                    {
                        Directory.CreateDirectory(WorkspaceLocalPath);
                    }

                    try
                    {
                        // Errors in this check are ignored, and the method goes on to create the
                        // mapping.
                        if (CurrentWorkspace.IsLocalPathMapped(WorkspaceLocalPath) && CurrentWorkspace.IsServerPathMapped(WorkspaceServerPath, true))
                        {
                            String[] fileNames = { "*.app" };
                            CurrentWorkspace.Get(fileNames, VersionSpec.Latest, RecursionType.None, GetOptions.None);

                            if (IsAssemblyMissing(false))
                            {
                                StatusCode = -1; // Assembly missing
                            }
                            else
                            {
                                StatusCode = 3; //Connected and Mapped
                                CheckAppFileMapping();
                            }
                            return true;
                        }
                    }
                    catch (Exception ex)
                    {
                        String strDebug = ex.Message;
                    }

                    WorkingFolder folder = null;
                    try
                    {
                        // When canOpenDialog is false, an invalid path pair leaves folder null,
                        // and the mapping attempt below is made with it.
                        folder = new WorkingFolder(WorkspaceServerPath, WorkspaceLocalPath);
                    }
                    catch (Exception ex)
                    {
                        if (canOpenDialog)
                        {
                            MessageBox.Show(ex.Message, StringTable.DefaultDialogTitle);
                            return false;
                        }
                    }

                    try
                    {
                        CurrentWorkspace.CreateMapping(folder);
                    }
                    catch (MappingConflictException ex)
                    {
                        try
                        {
                            // The conflict message names the workspace that already owns the
                            // mapping. The text after the last "is already mapped in workspace ",
                            // minus its final character, is taken as that name. That workspace's
                            // mappings and all of CurrentWorkspace's mappings are removed before
                            // the mapping is retried.
                            if (overWriteMapping)
                            {
                                String strMessage = ex.Message;
                                strMessage = strMessage.ToLower();
                                String[] sep = { "is already mapped in workspace " };
                                String[] strConflicts = strMessage.Split(sep, StringSplitOptions.None);
                                foreach (String strConflict in strConflicts)
                                {
                                    strMessage = strConflict;
                                }
                                strMessage = strMessage.Remove(strMessage.Length - 1, 1);

                                //Remove the previous mapping
                                this.UnMapWorkspace(strMessage);
                                this.UnMapWorkspace(CurrentWorkspace.Name);
                            }
                            CurrentWorkspace.CreateMapping(folder);
                        }
                        catch (Microsoft.TeamFoundation.VersionControl.Client.WorkspaceDeletionException ex2)
                        {
                            // If the retry raises WorkspaceDeletionException, the status drops to
                            // 2 (or -1) and a warning may be shown. The method still goes on to
                            // the fetch and the final test.
                            if (IsAssemblyMissing(false))
                            {
                                StatusCode = -1; // Assembly missing
                            }
                            else
                            {
                                StatusCode = 2; //Loged in and Unmapped
                            }
                            if (canOpenDialog)
                            {
                                MessageBox.Show(StringTable.Warnning + " " + ex2.Message, StringTable.DefaultDialogTitle);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any other mapping failure sets status 2 (or -1) but does not end the
                        // method; the final test below decides the result.
                        if (IsAssemblyMissing(false))
                        {
                            StatusCode = -1; // Assembly missing
                        }
                        else
                        {
                            StatusCode = 2; //Loged in and Unmapped
                        }
                        if (canOpenDialog)
                        {
                            MessageBox.Show(String.Format(StringTable.CreatingMappingError, WorkspaceLocalPath, WorkspaceServerPath) + " " + ex.Message, StringTable.DefaultDialogTitle);
                        }
                    }
                    // Don't be lazy, get the files from the server!
                    String[] appFileNames = { "*.app" };
                    // Runs whether or not the mapping was created. An exception here reaches the
                    // outer handlers, which return false.
                    CurrentWorkspace.Get(appFileNames, VersionSpec.Latest, RecursionType.None, GetOptions.None);
                }

                try
                {
                    // Final test against the stored paths. It is the only way a call with empty
                    // arguments can return true.
                    if (CurrentWorkspace.IsLocalPathMapped(WorkspaceLocalPath) && CurrentWorkspace.IsServerPathMapped(WorkspaceServerPath))
                    {
                        if (IsAssemblyMissing(false))
                        {
                            StatusCode = -1; // Assembly missing
                        }
                        else
                        {
                            StatusCode = 3; //Connected and Mapped
                            CheckAppFileMapping();
                        }
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    if (canOpenDialog)
                    {
                        MessageBox.Show(ex.Message, StringTable.DefaultDialogTitle);
                    }
                    return false;
                }
                return false;
            }
            catch (MappingConflictException ex)
            {
                if (canOpenDialog)
                {
                    MessageBox.Show(ex.Message, StringTable.DefaultDialogTitle);
                }
                return false;
            }
            catch (Exception ex)
            {
                if (canOpenDialog)
                {
                    MessageBox.Show(ex.Message, StringTable.DefaultDialogTitle);
                }
                return false;
            }
        }

        public bool UnMapWorkspace(String workspaceToBeUnMapped)
        {
            // Both paths set to "*" means every mapping of the named workspace is removed.
            return UnMapWorkspace(workspaceToBeUnMapped, "*", "*");
        }

        /// <summary>
        /// Removes one mapping, or every mapping when both paths are "*", from the named workspace
        /// (WorkspaceName when none is given) for the authorized user. Every collection on the
        /// server at ServerURI is tried, and collections where the lookup throws are skipped. A
        /// null workspace ends the search at once with false. Returns true when some collection's
        /// workspace had its mappings deleted.
        /// </summary>
        public bool UnMapWorkspace(String workspaceToBeUnMapped, String localPath, String serverPath)
        {
            if (_DLLMissing)
            {
                return false;
            }

            try
            {
                if (String.IsNullOrEmpty(workspaceToBeUnMapped))
                {
                    workspaceToBeUnMapped = this.WorkspaceName;
                }

                if ((this.ConfigurationServer != null) && (this.ConfigurationServer.HasAuthenticated))
                {
                    if (String.IsNullOrEmpty(workspaceToBeUnMapped) || String.IsNullOrEmpty(localPath) || String.IsNullOrEmpty(serverPath))
                    {
                        return false;
                    }
                    // The collection list comes from a separate configuration server built from
                    // ServerURI. Each collection is then opened through the authenticated
                    // ConfigurationServer.
                    Uri urlCollectionServer = new Uri(ServerURI);
                    TfsConfigurationServer tfsCollectionServer = TfsConfigurationServerFactory.GetConfigurationServer(urlCollectionServer);
                    ITeamProjectCollectionService tpcService = tfsCollectionServer.GetService<ITeamProjectCollectionService>();
                    bool unmapped = false;
                    foreach (TeamProjectCollection pc in tpcService.GetCollections())
                    {
                        TfsTeamProjectCollection tpc = this.ConfigurationServer.GetTeamProjectCollection(pc.Id);
                        VersionControlServer vcs = (VersionControlServer)tpc.GetService(typeof(VersionControlServer));
                        Workspace ws = null;
                        try
                        {
                            ws = vcs.GetWorkspace(workspaceToBeUnMapped, vcs.AuthorizedUser);
                            if (ws == null)
                            {
                                return false;
                            }
                            if (localPath.CompareTo("*") == 0 && serverPath.CompareTo("*") == 0)
                            {
                                foreach (WorkingFolder folder in ws.Folders)
                                {
                                    ws.DeleteMapping(folder);
                                }
                            }
                            else
                            {
                                WorkingFolder folder = new WorkingFolder(serverPath, localPath);
                                ws.DeleteMapping(folder);
                            }
                            unmapped = true;
                        }
                        catch (Exception)
                        {
                            // A collection that does not hold the workspace is skipped.
                        }
                    }
                    return unmapped;
                }
                return false;
            }
            catch (Exception ex)
            {
                String strDebug = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Repairs a project whose file is not on the server (status 4) and returns whether the
        /// status ends at 3. It reselects or creates a workspace for WorkspaceServerPath and maps
        /// it. If the project file is still missing, it creates another workspace with AppPath as
        /// both the local path and the new default. It then remaps with overwrite, adds AppIniPath,
        /// and sets status 3 when that add succeeds. Any status other than 4 after the first check
        /// is returned unchanged.
        /// </summary>
        public bool AutoMapWorkspace()
        {
            if (_DLLMissing)
            {
                return false;
            }

            try
            {
                CheckAppFileMapping();
                if (StatusCode == 4)
                {
                    // Read now, because AutoSelectWorkspace and MapWorkspace may change
                    // WorkspaceServerPath.
                    string wsServerTarget = WorkspaceServerPath;
                    // Try again
                    string newWSName = AutoSelectWorkspace(wsServerTarget, true);
                    if (!String.IsNullOrEmpty(newWSName))
                    {
                        MapWorkspace();
                        CheckAppFileMapping();
                        if (StatusCode == 4)
                        {
                            // But still there's a problem? Create another workspace.
                            newWSName = GenerateWorskspaceName();
                            CreateWorkspace(newWSName, true);
                            if (CurrentWorkspace != null)
                            {
                                _defaultWorkspaceLocalPath = AppPath;
                                WorkspaceLocalPath = AppPath;
                                WorkspaceServerPath = wsServerTarget;
                            }
                        }
                        // Update the application ini file now
                        if (CurrentWorkspace != null)
                        {
                            MapWorkspace(true, true, WorkspaceServerPath, WorkspaceLocalPath);
                            if (Add(AppIniPath))
                            {
                                StatusCode = 3; //Connected and Mapped
                            }
                            CheckAppFileMapping();
                        }
                    }
                }

                return StatusCode == 3;
            }
            catch (Exception ex)
            {
                String strDebug = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// When the server has authenticated, drops the reference to it. In either case StatusCode
        /// becomes 0, or -1 if the client assembly is missing. With no server object at all, it
        /// returns true and leaves the status alone. CurrentWorkspace and the maps are kept.
        /// </summary>
        private bool DisconnectFromTFS2010()
        {
            if (this.ConfigurationServer == null)
            {
                return true;
            }
            if (this.ConfigurationServer.HasAuthenticated)
            {
                this.ConfigurationServer = null;
                if (this.ConfigurationServer == null)
                {
                    if (IsAssemblyMissing(false))
                    {
                        this.StatusCode = -1; // Assembly missing
                    }
                    else
                    {
                        this.StatusCode = 0; // Disconnected from Server
                    }

                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                if (IsAssemblyMissing(false))
                {
                    this.StatusCode = -1; // Assembly missing
                }
                else
                {
                    this.StatusCode = 0; // Disconnected from Server
                }

                return true;
            }
        }

        public bool ConnectToTFS2010()
        {
            // Connects with error dialogs enabled.
            return this.ConnectToTFS2010(true);
        }
        /// <summary>
        /// Authenticates against ServerURI. On success it stores the server, sets StatusCode 1 (or
        /// -1) and replaces User with the authenticated display name. A server that has already
        /// authenticated returns true with nothing changed. Failures return false and show a dialog
        /// only when canOpenDialog is true; a malformed address gets the invalid-configuration
        /// text.
        /// </summary>
        public bool ConnectToTFS2010(bool canOpenDialog)
        {
            if (_DLLMissing)
            {
                return false;
            }

            try
            {
                if ((this.ConfigurationServer != null) && (this.ConfigurationServer.HasAuthenticated))
                {
                    return true;
                }
                TfsConfigurationServer _tfsServer = new TfsConfigurationServer(new Uri(ServerURI), new UICredentialsProvider());
                try
                {
                    _tfsServer.EnsureAuthenticated();
                }
                catch (TeamFoundationServiceUnavailableException ex)
                {
                    if (canOpenDialog)
                    {
                        MessageBox.Show(String.Format(StringTable.ConnectingServerError, this.ServerURI.ToString()) + ex.Message, StringTable.DefaultDialogTitle);
                    }
                    return false;
                }
                catch (Exception ex)
                {
                    if (canOpenDialog)
                    {
                        MessageBox.Show(String.Format(StringTable.ConnectingServerError, this.ServerURI.ToString()) + ex.Message, StringTable.DefaultDialogTitle);
                    }
                    return false;
                }

                // Stored only after EnsureAuthenticated has returned, so a server created here
                // that failed to authenticate is never kept.
                this.ConfigurationServer = _tfsServer;
                if (this.ConfigurationServer.HasAuthenticated)
                {
                    if (IsAssemblyMissing(false))
                    {
                        this.StatusCode = -1; // Assembly missing
                    }
                    else
                    {
                        this.StatusCode = 1; // Authenticated
                    }

                    this.User = _tfsServer.AuthorizedIdentity.DisplayName;
                    return true;
                }
                return false;
            }
            catch (UriFormatException ex)
            {
                if (canOpenDialog)
                {
                    MessageBox.Show(StringTable.InvalidServerConfiguration + ex.Message, StringTable.DefaultDialogTitle);
                }
                return false;
            }
            catch (Exception ex)
            {
                if (canOpenDialog)
                {
                    MessageBox.Show(ex.Message, StringTable.DefaultDialogTitle);
                }
                return false;
            }
        }

        // File State Machine
        private FileState PerformRequestFileState(string sLocalFile)
        {
            // Works out one file's state from the workspace, without the cache. The result is
            // Unmaped when the file has no entry in LocalToServer (Deleted if it has a pending
            // delete) or the server has no record of it. It is Unchecked when nothing is pending
            // and a local version exists, and otherwise the state of the first pending change
            // whose file name occurs in the path. Every failure and every case not covered ends as
            // Unmaped.
            if (_DLLMissing)
            {
                return FileState.Unmaped;
            }

            try
            {
                string serverFile;
                if (CurrentWorkspace != null)
                {
                    bool gotsomething = false;
                    serverFile = "";
                    // Keys are compared ignoring case by scanning every key, and the last match is
                    // used as the index below. BuildFileList lowercases the keys, so any casing of
                    // the caller's path finds its entry. The map is held while it is read, so the
                    // background pass cannot clear or refill it in between.
                    lock (_localToServer)
                    {
                        // lock is re-entrant, so the LocalToServer getter taking the same lock on
                        // this thread does not block.
                        foreach (string _key in this.LocalToServer.Keys)
                        {
                            if (sLocalFile.Equals(_key, StringComparison.OrdinalIgnoreCase))
                            {
                                // The caller's path is replaced by the stored key, so later server
                                // calls use the lowercase form.
                                sLocalFile = _key;
                                gotsomething = true;
                            }
                        }
                        if (gotsomething)
                        {
                            serverFile = this.LocalToServer[sLocalFile];
                        }
                    }
                    // Step0 - Check whether mapped
                    if ((serverFile == null) || (serverFile.Length <= 0))
                    {
                        // An unmapped file may still carry a pending delete, and that wins over
                        // Unmaped.
                        List<PendingChange> changes2Check = new List<PendingChange>(CurrentWorkspace.GetPendingChanges(sLocalFile));
                        foreach (PendingChange pc in changes2Check)
                        {
                            if (pc.ChangeType == ChangeType.Delete)
                            {
                                return FileState.Deleted;
                            }
                        }
                        return FileState.Unmaped;
                    }
                    // Step1 - Check whether item is mapped on the server
                    bool isMapped = IsFileMapped(sLocalFile);
                    if (!isMapped)
                    {
                        return FileState.Unmaped;
                    }

                    List<PendingChange> changes = new List<PendingChange>(CurrentWorkspace.GetPendingChanges(sLocalFile));
                    if (changes != null)
                    {
                        // Step2 - Check whether file is changed compare to latest version
                        if (isMapped && (changes.Count == 0))
                        {
                            // GetFileVersion gives -1 when the workspace holds no local version,
                            // for example for a file never fetched.
                            int version = this.GetFileVersion(sLocalFile);
                            // Fallback default option
                            if (version < 0)
                            {
                                return FileState.Unmaped;
                            }
                            return FileState.Unchecked;
                        }
                    }

                    // Step3 - File has already been changed based on server
                    bool foundChanges = false;
                    foreach (PendingChange pc in changes)
                    {
                        // The match is a case-insensitive substring test of the change's file name
                        // in the path. The changes come from GetPendingChanges for this same path.
                        foundChanges = sLocalFile.IndexOf(pc.FileName, StringComparison.OrdinalIgnoreCase) >= 0;
                        if (foundChanges)
                        {
                            // Later tests override earlier ones, so Delete wins over Add, and Add
                            // over Edit. Edit|Lock gives CheckedOut and Add|Edit gives Added; a
                            // change with none of these flags stays Unchecked.
                            ChangeType changeType = pc.ChangeType;
                            FileState stateToReturn = FileState.Unchecked;

                            // Just to make sure
                            if ((changeType & ChangeType.Lock) == ChangeType.Lock)
                            {
                                stateToReturn = FileState.Unchecked;
                            }
                            if ((changeType & ChangeType.Edit) == ChangeType.Edit)
                            {
                                stateToReturn = FileState.CheckedOut;
                            }
                            if ((changeType & ChangeType.Add) == ChangeType.Add)
                            {
                                stateToReturn = FileState.Added;
                            }
                            if ((changeType & ChangeType.Delete) == ChangeType.Delete)
                            {
                                stateToReturn = FileState.Deleted;
                            }
                            return stateToReturn;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                String strDebug = ex.Message;
                return FileState.Unmaped;
            }
            return FileState.Unmaped;
        }

        /// <summary>
        /// Returns the workspace's local version number for the file, the last entry if several
        /// come back, or -1 when there is none. This is the version the workspace last fetched, not
        /// the server's latest.
        /// </summary>
        private int GetFileVersion(String sLocalFile)
        {
            int version = -1;
            ItemSpec[] items = { new ItemSpec(sLocalFile, RecursionType.None) };
            LocalVersion[][] versions = this.CurrentWorkspace.GetLocalVersions(items, false);
            foreach (LocalVersion[] localVersions in versions)
            {
                foreach (LocalVersion vers in localVersions)
                {
                    version = vers.Version;
                }
            }
            return version;
        }


        /// <summary>
        /// Only ever sets StatusCode to 4 and never raises it back. AppPath counts as inside the
        /// workspace when it contains the default local path, ignoring case; an empty default path
        /// is contained in every string, so AppPath then always counts. Inside the workspace, a
        /// project file the server does not know is added first. Status 4 results if AppPath is
        /// outside, or the file is still unknown. Returns at once when AppPath or AppIniPath is
        /// empty.
        /// </summary>
        private void CheckAppFileMapping()
        {
            if (String.IsNullOrEmpty(AppPath) || String.IsNullOrEmpty(AppIniPath))
            {
                return;
            }

            String _appLongPath = AppPath.ToLower();
            String _wsLocalPath = _defaultWorkspaceLocalPath.ToLower();

            bool isMapped = false;
            if (_appLongPath.Contains(_wsLocalPath))
            {
                isMapped = true;
            }

            // Need check-in?
            if ((isMapped) && !IsFileMapped(AppIniPath))
            {
                this.Add(AppIniPath);
            }

            if (!isMapped || !IsFileMapped(AppIniPath))
            {
                StatusCode = 4; // Project not added
            }
        }

        /// <summary>
        /// True when the file has a pending change in CurrentWorkspace, such as an add not yet
        /// checked in, or when the server returns an item for it with a positive id. A null item or
        /// any exception from the lookups gives false.
        /// </summary>
        private bool IsFileMapped(string file)
        {
            try
            {
                List<PendingChange> changes2Check = new List<PendingChange>(CurrentWorkspace.GetPendingChanges(file));
                if ((changes2Check != null) && (changes2Check.Count > 0))
                {
                    return true; // Non committed in the future but mapped already
                }

                Item item2Check = CurrentWorkspace.VersionControlServer.GetItem(file);
                if (item2Check == null)
                {
                    return false;
                }
                int item2CheckID = item2Check.ItemId;
                if (item2CheckID > 0)
                {
                    return true; // Has record
                }
            }
            catch (Exception ex)
            {
                String strDebug = ex.Message;
                return false;
            }
            return false;
        }


        private bool RefreshCacheFileState()
        {
            // Rebuilds directly into the shared table.
            return this.RefreshCacheFileState(this.FileStateCache);
        }

        /// <summary>
        /// Gives every key of the local-to-server map a state. A path GetServerFiles does not list
        /// is Unmaped and any other path is Unchecked; paths with a pending change are then
        /// overwritten with CheckedOut, Added or Deleted, Delete winning over Add and Add over
        /// Edit. Saves the cache file and returns true. Returns false and leaves cache alone when
        /// there is no workspace or the map is empty. The thread passes a fresh table here;
        /// GetFileState passes the shared one.
        /// </summary>
        private bool RefreshCacheFileState(FileStateDictionary cache)
        {
            if (_DLLMissing)
            {
                return false;
            }

            try
            {
                FileState stateToReturn = FileState.Unchecked; //0

                if ((CurrentWorkspace != null) && (_localToServer.Count > 0))
                {
                    List<String> serverMap = this.GetServerFiles();
                    String lcLocalPath = "";
                    foreach (String lcLocalKey in this._localToServer.Keys.ToArray())
                    {
                        lcLocalPath = lcLocalKey.ToLower();
                        // Step1a - Check whether server has the item mapped
                        if (!serverMap.Contains(lcLocalPath, StringComparer.OrdinalIgnoreCase))
                        {
                            stateToReturn = FileState.Unmaped;
                            cache[lcLocalPath] = stateToReturn;
                        }
                        else
                        {
                            stateToReturn = FileState.Unchecked;
                            cache[lcLocalPath] = stateToReturn;
                        }
                    }

                    String lcFilePath = "";
                    // One query covers every mapped path. A change whose lowercased local path is
                    // not a key is ignored.
                    List<PendingChange> changes = new List<PendingChange>(CurrentWorkspace.GetPendingChanges(this._localToServer.Keys.ToArray()));
                    foreach (var change in changes)
                    {
                        lcFilePath = change.LocalItem;
                        lcFilePath = lcFilePath.ToLower();
                        if (LocalToServer.ContainsKey(lcFilePath))
                        {
                            ChangeType changeType = change.ChangeType;
                            stateToReturn = FileState.Unchecked;  //0
                            if ((changeType & ChangeType.Edit) == ChangeType.Edit)
                            {
                                stateToReturn = FileState.CheckedOut; //1
                            }
                            if ((changeType & ChangeType.Add) == ChangeType.Add)
                            {
                                stateToReturn = FileState.Added; //2
                            }
                            if ((changeType & ChangeType.Delete) == ChangeType.Delete)
                            {
                                stateToReturn = FileState.Deleted; //3
                            }

                            if (cache.ContainsKey(lcFilePath))
                            {
                                cache[lcFilePath] = stateToReturn;
                            }
                            else
                            {
                                cache.Add(lcFilePath, stateToReturn);
                            }
                        }
                    }
                    cache.SaveCacheFile();
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                String strDebug = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Every 20 seconds, empties the path maps and deletes the latest-version temporary files,
        /// then refills the local-to-server map by reading it. It builds a new state table from
        /// that map and copies it into FileStateCache under the table's lock. The table is copied
        /// only when the rebuild succeeded, so a failed pass leaves the previous states in place.
        /// The first pass runs as soon as the thread starts.
        /// </summary>
        private void ThreadCallbackFunction()
        {
            bool keepGoing = true;

            while (keepGoing)
            {
                RefreshList();
                // Reading LocalToServer refills the map RefreshList just emptied. An empty or
                // unmapped project skips the rebuild.
                if (this.LocalToServer.Count > 0)
                {
                    FileStateDictionary _cache = new FileStateDictionary("");
                    if (RefreshCacheFileState(_cache))
                    {
                        lock (_fileStateCache)
                        {
                            this.FileStateCache.Clone(_cache);
                        }
                    }
                }
                Thread.Sleep(20000); // sleeps 20 seconds
            }
        }


        /// <summary>
        /// Reads fields of a semicolon-separated string by position: 2 server address, 3 collection
        /// Guid, 4 collection name, 5 project, 7 default local path, 8 AppPath, 9 AppIniPath, 10
        /// workspace name, 11 server path, 12 local path. Fields 0, 1 and 6 are ignored. Missing
        /// trailing fields leave their properties unchanged, so a six-field string sets only the
        /// first four of these. An invalid Guid throws: InstanceGUID is reset to empty, later
        /// fields are not read, the server address already set stays, and the result is false.
        /// </summary>
        public bool SetConfig(string configuration)
        {
            if (_DLLMissing)
            {
                return false;
            }

            try
            {
                String[] configs = configuration.Split(';');
                int n = configs.GetLength(0);

                if (n > 2)
                {
                    this.ServerURI = configs[2];
                }

                string guidtoconvert = "";
                if (n > 3)
                {
                    guidtoconvert = configs[3];
                    this.InstanceGUID = new Guid(guidtoconvert);
                }

                if (n > 4)
                {
                    this.Collection = configs[4];
                }

                if (n > 5)
                {
                    this.Project = configs[5];
                }

                if (n > 7)
                {
                    _defaultWorkspaceLocalPath = configs[7];
                }

                // Setting AppPath moves the state cache to "Collaboration.<User>.cache" inside it
                // and clears the cache, once a user is known from connecting. CheckAppFileMapping
                // here still sees the AppIniPath from before this call, because field 9 is read
                // afterwards.
                if (n > 8)
                {
                    this.AppPath = configs[8];
                    if (!String.IsNullOrEmpty(User) && !String.IsNullOrEmpty(AppPath))
                    {
                        this.FileStateCache.Clear();
                        this.FileStateCache.CacheFilePath = AppPath + "\\Collaboration." + this.User + ".cache";
                        CheckAppFileMapping();
                    }
                }

                if (n > 9)
                {
                    AppIniPath = configs[9];
                }

                if (n > 10)
                {
                    this.WorkspaceName = configs[10];
                }

                if (n > 11)
                {
                    this.WorkspaceServerPath = configs[11];
                }

                if (n > 12)
                {
                    this.WorkspaceLocalPath = configs[12];
                }
            }
            catch (Exception)
            {
                InstanceGUID = new Guid();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Writes the same positions SetConfig reads, with the server name in fields 0 and 1 and
        /// StatusCode in field 6. Field 7 is the first working folder of CurrentWorkspace, or
        /// empty, rather than the configured default. With no server address, only the server name
        /// is returned.
        /// </summary>
        public string GetConfig()
        {
            if (_DLLMissing)
            {
                return null;
            }

            try
            {
                String configuration = _serverName;

                if (String.IsNullOrEmpty(ServerURI))
                {
                    return configuration;
                }

                String workspaceLocalPath = "";
                if ((CurrentWorkspace != null) && (CurrentWorkspace.Folders != null) && (CurrentWorkspace.Folders.Length > 0))
                {
                    workspaceLocalPath = CurrentWorkspace.Folders[0].LocalItem;
                }

                configuration = _serverName + ";" +
                                _serverName + ";" +
                                ServerURI + ";" +
                                InstanceGUID.ToString() + ";" +
                                this.Collection + ";" +
                                this.Project + ";" +
                                StatusCode.ToString() + ";" +
                                workspaceLocalPath + ";" +
                                AppPath + ";" +
                                AppIniPath + ";" +
                                WorkspaceName + ";" +
                                WorkspaceServerPath + ";" +
                                WorkspaceLocalPath;

                return configuration;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Opens the configuration dialog for this provider. If the status is 3 afterwards, the
        /// maps are emptied and the state cache cleared so both rebuild under the new settings, and
        /// true is returned; any other outcome returns false.
        /// </summary>
        public bool Config()
        {
            if (_DLLMissing)
            {
                return false;
            }

            try
            {
                ConfigPickerForm cpf = new ConfigPickerForm(this);
                cpf.ShowDialog();

                //Refresh
                if (StatusCode == 3) //Connected
                {
                    RefreshList();
                    this.FileStateCache.Clear();
                    return true;
                }
            }
            catch (Exception ex)
            {
                String strDebug = ex.Message;
                return false;
            }
            return false;
        }

        public int Connect()
        {
            return this.Connect(true);
        }
        /// <summary>
        /// Returns -2 when the client assembly is missing, -1 on an unexpected error, and otherwise
        /// StatusCode, including when authentication fails. After authenticating, it looks for a
        /// current workspace three ways in turn: the one named WorkspaceName, a new one under that
        /// name, then a new one under a generated name. It then maps the workspace, empties the
        /// maps and starts the background thread.
        /// </summary>
        public int Connect(bool canOpenDialog)
        {
            if (_DLLMissing)
            {
                return -2;
            }

            try
            {
                if (this.ConnectToTFS2010(canOpenDialog))
                {
                    // Locate the specific workspace
                    if (CurrentWorkspace == null)
                    {
                        CurrentWorkspace = this.GetWorkspaceByName(this.WorkspaceName);
                    }
                    // Create the named workspace
                    if (CurrentWorkspace == null)
                    {
                        CreateWorkspace(this.WorkspaceName, false);
                    }
                    // Force to create a new workspace
                    if (CurrentWorkspace == null)
                    {
                        CreateWorkspace();
                    }
                    // Map the current workspace
                    if (CurrentWorkspace != null)
                    {
                        this.MapWorkspace(canOpenDialog);
                        RefreshList();
                        // Start the background observer
                        if (!this.WorkingThread.IsAlive)
                        {
                            // Start is called only while the thread is not alive, and the thread's
                            // loop never returns, so it is started at most once per provider.
                            this.WorkingThread.Start();
                        }
                    }
                }
            }

            catch (ThreadStateException ex)
            {
                // A ThreadStateException from Start is ignored, and the current status is returned
                // as usual.
                String strDebug = ex.Message;
            }
            catch (Exception ex)
            {
                if (canOpenDialog)
                {
                    MessageBox.Show(ex.Message, StringTable.DefaultDialogTitle);
                }
                return -1;
            }
            return this.StatusCode;
        }

        public void Disconnect()
        {
            if (_DLLMissing)
            {
                return;
            }

            try
            {
                // Errors while disconnecting are ignored.
                this.DisconnectFromTFS2010();
            }
            catch (Exception ex)
            {
                String strDebug = ex.Message;
            }
        }

        public bool IsConnected()
        {
            return this.IsConnected(false);
        }
        /// <summary>
        /// With onlyCheckDllMissing, it probes the client assembly again; if the assembly is now
        /// gone, it sets status -1 and disables the provider for good. Otherwise, connected means
        /// StatusCode 3.
        /// </summary>
        public bool IsConnected(bool onlyCheckDllMissing)
        {
            if (_DLLMissing)
            {
                return false;
            }

            try
            {
                if (onlyCheckDllMissing)
                {
                    if (IsAssemblyMissing(false))
                    {
                        StatusCode = -1; // Assembly missing
                        _DLLMissing = true;
                        return false;
                    }
                    else
                    {
                        return true;
                    }
                }

                if (this.StatusCode == 3) //Connected and Mapped
                {
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public Dictionary<string, string> LocalToServerLatestVersion
        {
            // When the map is empty, fills it for each file under AppPath that the workspace maps.
            // The local file is copied to path+"_bck" and the server's latest version is written
            // to the local path, then copied to path+"_svr". The local file is then replaced by
            // its _bck copy, and the _svr copy is moved to a new temporary file, whose path
            // becomes the value. For "c:\proj\a.xml" this briefly creates "c:\proj\a.xml_bck" and
            // "c:\proj\a.xml_svr"; afterwards the local file is unchanged and the map points at
            // the temporary file.
            get
            {
                try
                {
                    int cnt = 0;
                    lock (_localToServerLatestVersion)
                    {
                        cnt = _localToServerLatestVersion.Count;
                    }
                    if (cnt <= 0)
                    {
                        // A null list from BuildFileList makes the loop throw, and the catch below
                        // then returns the map as it stands.
                        List<String> files = CTFS2010CollaborationProvider.BuildFileList(this.AppPath);
                        string serveritem = "";
                        String bck = "_bck";
                        String temp = "_svr";
                        foreach (String localitem in files)
                        {
                            try
                            {
                                serveritem = this.CurrentWorkspace.GetServerItemForLocalItem(localitem);
                            }
                            catch (Exception ex)
                            {
                                String strDebug = ex.Message;
                                serveritem = "";
                            }
                            if (serveritem.Length > 0)
                            {
                                // Sometimes TFS does not release file when do get with version
                                if (File.Exists(localitem + bck))
                                {
                                    File.SetAttributes(localitem + bck, FileAttributes.Temporary);
                                    File.Delete(localitem + bck);
                                }
                                File.Copy(localitem, localitem + bck, true);
                                // The latest version is downloaded over the local file without a
                                // Get, so the workspace keeps its local version and any pending
                                // edit keeps its base. The user's content survives only through
                                // the "_bck" copy made on the line before, so these two steps must
                                // stay in this order.
                                foreach (Item latest in this.CurrentWorkspace.VersionControlServer.GetItems(serveritem, VersionSpec.Latest, RecursionType.None).Items)
                                {
                                    latest.DownloadFile(localitem);
                                }

                                // Sometimes TFS does not release file when do get with version
                                if (File.Exists(localitem + temp))
                                {
                                    File.SetAttributes(localitem + temp, FileAttributes.Temporary);
                                    File.Delete(localitem + temp);
                                }
                                File.Copy(localitem, localitem + temp, true);
                                if (File.Exists(localitem))
                                {
                                    File.SetAttributes(localitem, FileAttributes.Temporary);
                                    File.Delete(localitem);
                                }
                                File.Move(localitem + bck, localitem);

                                // Create Original Files (current latest version)
                                String _origLocalFile = Path.GetTempFileName();
                                if (File.Exists(_origLocalFile))
                                {
                                    File.SetAttributes(_origLocalFile, FileAttributes.Temporary);
                                    File.Delete(_origLocalFile);
                                }
                                File.Move(localitem + temp, _origLocalFile);
                                if ((_origLocalFile.Length > 0) && File.Exists(_origLocalFile))
                                {
                                    lock (this._localToServerLatestVersion)
                                    {
                                        // Add throws on a duplicate key, which ends the fill
                                        // through the catch below.
                                        this._localToServerLatestVersion.Add(localitem, _origLocalFile);
                                    }
                                }
                            }
                        }
                    }
                    return this._localToServerLatestVersion;
                }
                catch (Exception)
                {
                    return this._localToServerLatestVersion;
                }
            }
        }

        public Dictionary<string, string> LocalToServer
        {
            // Lazily maps each lowercase file path under AppPath to its server item, keeping only
            // files the workspace maps. A file whose server item lookup fails counts as unmapped
            // and is left out.
            get
            {
                try
                {
                    int cnt = 0;
                    // The map is counted and filled under one lock, so two threads that find it
                    // empty do not fill it at the same time.
                    lock (_localToServer)
                    {
                        cnt = _localToServer.Count;
                        if (cnt <= 0)
                        {
                            List<String> files = CTFS2010CollaborationProvider.BuildFileList(this.AppPath);
                            string serveritem = "";
                            foreach (String localitem in files)
                            {
                                try
                                {
                                    serveritem = this.CurrentWorkspace.GetServerItemForLocalItem(localitem);
                                }
                                catch (Exception ex)
                                {
                                    String strDebug = ex.Message;
                                    serveritem = "";
                                }
                                if (serveritem.Length > 0)
                                {
                                    this._localToServer.Add(localitem, serveritem);
                                }
                            }
                        }
                    }
                    return this._localToServer;
                }
                catch (Exception)
                {
                    return this._localToServer;
                }
            }
        }

        public Dictionary<string, string> ServerToLocal
        {
            // Lazily maps each server file and folder under the workspace local path to its local
            // path. Items whose local path cannot be resolved are left out, and keys keep the
            // server's casing, unlike the other two maps.
            get
            {
                try
                {
                    int cnt = 0;
                    lock (_serverToLocal)
                    {
                        cnt = _serverToLocal.Count;
                    }
                    if (cnt <= 0)
                    {
                        string serveritem = "";
                        string localitem = "";

                        ItemSet items = CurrentWorkspace.VersionControlServer.GetItems(this._workspaceLocalPath, RecursionType.Full);
                        foreach (Item item in items.Items)
                        {
                            if (item.ItemType == ItemType.File || item.ItemType == ItemType.Folder)
                            {
                                serveritem = item.ServerItem;
                                try
                                {
                                    localitem = CurrentWorkspace.GetLocalItemForServerItem(serveritem);
                                }
                                catch (Exception ex)
                                {
                                    String strDebug = ex.Message;
                                    localitem = "";
                                }

                                if (localitem.Length > 0)
                                {
                                    lock (_serverToLocal)
                                    {
                                        this._serverToLocal.Add(serveritem, localitem);
                                    }
                                }
                            }
                        }
                    }
                    return this._serverToLocal;
                }
                catch (Exception)
                {
                    return this._serverToLocal;
                }
            }
        }

        /// <summary>
        /// Pends an add for one file through the list overload. A null or empty name gives an empty
        /// list, which that overload answers with false. IO and version-control errors are written
        /// to standard error, then rethrown into the outer handler, which returns false, as it does
        /// for a missing check-in permission.
        /// </summary>
        public bool Add(String localFile)
        {
            if (_DLLMissing)
            {
                return false;
            }

            try
            {
                if (!CurrentWorkspace.HasCheckInPermission)
                {
                    throw new SecurityException(string.Format("{0} does not have check-in permission for workspace: {1}", CurrentWorkspace.VersionControlServer.AuthorizedUser, CurrentWorkspace.DisplayName));
                }
                try
                {
                    List<string> files = new List<string>();
                    if ((localFile != null) && (localFile.Length > 0))
                    {
                        files.Add(localFile);
                    }
                    return this.Add(files);
                }
                catch (IOException ex)
                {
                    System.Console.Error.WriteLine("Error writing {1}: {0}", ex.Message, localFile);
                    throw;
                }
                catch (VersionControlException ex)
                {
                    System.Console.Error.WriteLine("Error adding file: {0}", ex.Message);
                    throw;
                }
            }
            catch (Exception ex)
            {
                String strDebug = ex.Message;
                return false;
            }
        }

        public bool Add(List<string> files)
        {
            return this.Add(files, false);
        }
        /// <summary>
        /// Pends adds, recursing into folders, and returns true when at least one add was pended.
        /// With autoMapping, the workspace is first repaired through AutoMapWorkspace. Afterwards
        /// the maps are emptied and cached states dropped for each path that is a wildcard or holds
        /// one of the listed fragments, and for every path when anything was pended. A wildcard
        /// clears the whole table, once. An empty list returns false with no server call.
        /// </summary>
        public bool Add(List<string> files, bool autoMapping)
        {
            if (_DLLMissing)
            {
                return false;
            }

            try
            {
                // Check-In Permissions:
                if (files.Count >= 1)
                {
                    if (!CurrentWorkspace.HasCheckInPermission)
                    {
                        throw new SecurityException(string.Format("{0} does not have check-in permission for workspace: {1}", CurrentWorkspace.VersionControlServer.AuthorizedUser, CurrentWorkspace.DisplayName));
                    }
                    try
                    {
                        if(autoMapping)
                        {
                            this.AutoMapWorkspace();
                        }
                        // PendAdd returns how many adds it pended, and true asks it to recurse
                        // into folders.
                        int outcome = CurrentWorkspace.PendAdd(files.ToArray<string>(), true);
                        bool Success = outcome > 0;

                        // Refresh StatusCache of this file
                        string strFile = "";
                        bool statusFlagsChanged = false;
                        foreach (string file in files)
                        {
                            strFile = file.ToLower();
                            bool isWildCard = strFile.Contains('*');
                            // Once outcome is positive this condition holds for every file, so
                            // each file's entry is dropped and RefreshList runs once per file.
                            if (isWildCard || (outcome > 0) || strFile.Contains(@"web\sma") || strFile.Contains(@"database\tagl.bin") || strFile.Contains(@"database\tagl.txt") || strFile.Contains(@"\symbol"))
                            {
                                RefreshList();
                                if (isWildCard) // All Caches have to be refreshed
                                {
                                    if (!statusFlagsChanged)
                                    {
                                        FileStateCache.Clear();
                                        statusFlagsChanged = true;
                                    }
                                }
                                else
                                {
                                    // Removed by its lowercase path, the key form GetFileState
                                    // stores.
                                    FileStateCache.Remove(strFile);
                                }
                            }
                        }

                        return Success;
                    }

                    catch (IOException ex)
                    {
                        System.Console.Error.WriteLine("Error writing {0}", ex.Message);
                        throw;
                    }
                    catch (VersionControlException ex)
                    {
                        System.Console.Error.WriteLine("Error adding file: {0}", ex.Message);
                        throw;
                    }
                }
            }
            catch (Exception ex)
            {
                String strDebug = ex.Message;
                return false;
            }
            return false;
        }

        /// <summary>
        /// Loads the saved state table from its file, then handles each entry as GoOnline(path)
        /// does. An error ends the loop for the remaining entries.
        /// </summary>
        public void GoOnline(List<String> files)
        {
            try
            {
                this.FileStateCache.LoadCacheFile();
                foreach (String file in files)
                {
                    GoOnline(file);
                }
            }
            catch (Exception ex)
            {
                String strDebug = ex.Message;
            }
        }

        /// <summary>
        /// Pends an unlocked edit for each writable file whose state is Unchecked. The path splits
        /// at '*': the text before the first '*' is a folder, and "*" plus the text after it is a
        /// file pattern searched in that folder only; text after a second '*' is dropped.
        /// "C:\Proj\*.xml" searches "C:\Proj\" for "*.xml", and "C:\Proj\*" gives the pattern "*".
        /// A path without '*' is a folder whose top-level files are all taken, or, if no such
        /// folder exists, a single file.
        /// </summary>
        public void GoOnline(String path)
        {
            try
            {
                String[] pathparts = path.Split('*');
                String _localPath = "";
                String _fileExtensionForWildCard = "";

                if (pathparts.Length > 0)
                {
                    _localPath = pathparts[0];
                }
                if (pathparts.Length > 1)
                {
                    _fileExtensionForWildCard = "*" + pathparts[1];
                }

                String[] localFiles = new String[0];  // empty

                // File system search pattern: https://msdn.microsoft.com/en-us/library/wz42302f(v=vs.110).aspx
                if (!String.IsNullOrEmpty(_localPath) && !String.IsNullOrEmpty(_fileExtensionForWildCard) &&
                    Directory.Exists(_localPath))
                {
                    localFiles = Directory.GetFiles(_localPath, _fileExtensionForWildCard, SearchOption.TopDirectoryOnly);
                }

                if (!String.IsNullOrEmpty(_localPath) && string.IsNullOrEmpty(_fileExtensionForWildCard) &&
                    Directory.Exists(_localPath))
                {
                    localFiles = Directory.GetFiles(_localPath);
                }

                // It might be a single file
                if (!String.IsNullOrEmpty(_localPath) && string.IsNullOrEmpty(_fileExtensionForWildCard) &&
                    !Directory.Exists(_localPath))
                {
                    localFiles = new string[] { _localPath };
                }

                foreach (string file in localFiles)
                {
                    FileInfo fi = new FileInfo(file);
                    if (!fi.IsReadOnly && (GetFileState(file) == FileState.Unchecked))
                    {
                        CheckOut(file, false); // The file is writable locally, so it needs a checkout
                    }
                }
            }
            catch (Exception ex)
            {
                String strDebug = ex.Message;
            }
        }


        /// <summary>
        /// Undoes any pending change on the file, then pends a delete. Returns true only when the
        /// delete was pended, which also empties the maps and drops the file's cached state.
        /// </summary>
        public bool Delete(String localFile)
        {
            if (_DLLMissing)
            {
                return false;
            }

            try
            {
                // Check-In Permissions:
                if (!CurrentWorkspace.HasCheckInPermission)
                {
                    throw new SecurityException(string.Format("{0} does not have check-in permission for workspace: {1}", CurrentWorkspace.VersionControlServer.AuthorizedUser, CurrentWorkspace.DisplayName));
                }
                try
                {
                    String[] fileEntries = { localFile };
                    // The second argument of Undo asks for recursion below the path.
                    CurrentWorkspace.Undo(fileEntries, true);

                    int outcome = CurrentWorkspace.PendDelete(localFile);
                    if (outcome > 0)
                    {
                        RefreshList();
                        FileStateCache.Remove(localFile);
                        return true;
                    }
                }
                catch (IOException ex)
                {
                    System.Console.Error.WriteLine("Error writing {1}: {0}", ex.Message, localFile);
                    throw;
                }
                catch (VersionControlException ex)
                {
                    System.Console.Error.WriteLine("Error adding file: {0}", ex.Message);
                    throw;
                }
            }
            catch (Exception ex)
            {
                String strDebug = ex.Message;
                return false;
            }
            return false;
        }

        /// <summary>
        /// Undoes pending changes on all given paths recursively, then pends a delete for each.
        /// Returns true once these calls complete, whatever counts they report, and leaves the maps
        /// and the state table as they are. An empty list returns false.
        /// </summary>
        public bool Delete(List<String> files)
        {
            if (_DLLMissing)
            {
                return false;
            }

            try
            {
                // Check-In Permissions:
                if (files.Count >= 1)
                {
                    if (!CurrentWorkspace.HasCheckInPermission)
                    {
                        throw new SecurityException(string.Format("{0} does not have check-in permission for workspace: {1}", CurrentWorkspace.VersionControlServer.AuthorizedUser, CurrentWorkspace.DisplayName));
                    }

                    try
                    {
                        String[] fileEntries = files.ToArray();
                        CurrentWorkspace.Undo(fileEntries, true);

                        foreach (String delFile in files)
                        {
                            CurrentWorkspace.PendDelete(delFile);
                        }
                        return true;
                    }
                    catch (IOException ex)
                    {
                        System.Console.Error.WriteLine("Error writing {0}", ex.Message);
                        throw;
                    }
                    catch (VersionControlException ex)
                    {
                        System.Console.Error.WriteLine("Error adding file: {0}", ex.Message);
                        throw;
                    }
                }
            }
            catch (Exception ex)
            {
                String strDebug = ex.Message;
                return false;
            }
            return false;
        }

        /// <summary>
        /// oldFilePath must exist as a file on disk. With lockFile, the rename is pended with a
        /// check-out lock and the updateDisk and detectFolderAtTarget flags; without it, the plain
        /// overload is used and those two flags are not passed. The cached states of both paths are
        /// dropped afterwards.
        /// </summary>
        public bool Rename(String oldFilePath, String newFilePath, bool lockFile, bool updateDisk, bool detectFolderAtTarget)
        {
            if (_DLLMissing)
            {
                return false;
            }

            try
            {
                if (!System.IO.File.Exists(oldFilePath))
                {
                    return false;
                }
                if (lockFile)
                {
                    CurrentWorkspace.PendRename(oldFilePath, newFilePath, LockLevel.CheckOut, updateDisk, detectFolderAtTarget);
                }
                else
                {
                    CurrentWorkspace.PendRename(oldFilePath, newFilePath);
                }
                RefreshList();
                FileStateCache.Remove(oldFilePath);
                FileStateCache.Remove(newFilePath);

                return true;
            }
            catch (Exception ex)
            {
                String strDebug = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Pends an edit on an existing local file, with a check-out lock when lockFile is set, and
        /// returns true when at least one edit was pended. A path not on disk returns false without
        /// contacting the server. The maps are emptied and the cached state dropped whenever the
        /// edit call returns, even when nothing was pended.
        /// </summary>
        public bool CheckOut(String filePath, bool lockFile)
        {
            if (_DLLMissing)
            {
                return false;
            }

            int outcome = 0;
            try
            {
                if (System.IO.File.Exists(filePath))
                {
                    if (lockFile)
                    {
                        String[] fileEntries = { filePath };
                        outcome = CurrentWorkspace.PendEdit(fileEntries, RecursionType.OneLevel, "", LockLevel.CheckOut);
                    }
                    else
                    {
                        outcome = CurrentWorkspace.PendEdit(filePath, RecursionType.OneLevel);
                    }
                    RefreshList();
                    FileStateCache.Remove(filePath);
                }
            }
            catch (Exception ex)
            {
                String strDebug = ex.Message;
                return false;
            }
            return (outcome > 0);
        }

        /// <summary>
        /// Pends edits on all paths in one call and returns true whenever that call does not throw.
        /// The maps and state table are left untouched, and an empty list returns false.
        /// </summary>
        public bool CheckOut(List<String> files, bool lockFile)
        {
            if (_DLLMissing)
            {
                return false;
            }

            try
            {
                if (files.Count >= 1)
                {
                    if (lockFile)
                    {
                        CurrentWorkspace.PendEdit(files.ToArray(), RecursionType.OneLevel, "", LockLevel.CheckOut);
                    }
                    else
                    {
                        CurrentWorkspace.PendEdit(files.ToArray(), RecursionType.OneLevel);
                    }
                    return true;
                }
            }
            catch (Exception ex)
            {
                String strDebug = ex.Message;
                return false;
            }
            return false;
        }

        /// <summary>
        /// With no file, the check-in path opens the pending-changes dialog instead of checking
        /// anything in.
        /// </summary>
        public bool CheckIn()
        {
            String filePath = "";
            return CheckIn(filePath);
        }
        public bool CheckIn(String filePath) // Deprecated
        {
            return this.CheckIn(filePath, null, null);
        }

        public bool CheckIn(String filePath, List<int> workItems)
        {
            return this.CheckIn(filePath, workItems, null);
        }

        /// <summary>
        /// Wraps a single path in a list. A null or empty path gives an empty list, and with it the
        /// dialog.
        /// </summary>
        public bool CheckIn(String filePath, List<int> workItems, String comment)
        {
            if (_DLLMissing)
            {
                return false;
            }

            try
            {
                List<String> filesToCommit = new List<String>();
                if ((filePath != null) && (filePath.Length > 0))
                {
                    filesToCommit.Add(filePath);
                }
                return this.CheckIn(filesToCommit, workItems, comment);
            }
            catch (Exception ex)
            {
                String strDebug = ex.Message;
                return false;
            }
        }

        public bool CheckIn(List<String> files)
        {
            return this.CheckIn(files, null, null);
        }

        public bool CheckIn(List<String> files, List<int> workItems)
        {
            return this.CheckIn(files, workItems, null);
        }

        public bool CheckIn(List<String> files, List<int> workItems, String comment)
        {
            bool isConflict = false;
            return this.CheckIn(files, workItems, comment, ref isConflict);
        }

        /// <summary>
        /// Checks in the pending changes of the given files and returns true when a changeset was
        /// created. With an empty list it only shows the pending-changes dialog and returns false.
        /// Before checking in, it rewrites ProjectTimeStamp.txt in AppPath and appends that file to
        /// the caller's list, so the list grows by one entry. With work items, the check-in
        /// resolves and links each item found and carries a check-in note holding the comment; if
        /// none of the ids is found, nothing is checked in. A CheckinException opens the conflict
        /// dialog once and, on OK, retries with conflict set.
        /// </summary>
        public bool CheckIn(List<String> files, List<int> workItems, String comment, ref bool conflict)
        {
            if (_DLLMissing)
            {
                return false;
            }

            try
            {
                int outcome = -1;
                if (files.Count <= 0)
                {
                    PendingChangesForm pf = new PendingChangesForm(this);
                    pf.ShowDialog();
                }
                else
                {
                    String collabControlFile = this.AppPath + "\\ProjectTimeStamp.txt";
                    UpdateControlFile(collabControlFile);
                    files.Add(collabControlFile);

                    // Only changes for the listed paths are checked in, even when other changes
                    // are pending in the workspace.
                    List<PendingChange> changes = new List<PendingChange>(CurrentWorkspace.GetPendingChanges(files.ToArray<string>()));
                    if ((workItems != null) && (workItems.Count > 0))
                    {
                        WorkItemStore workItemStore = ConfigurationServer.GetService<WorkItemStore>();
                        if (workItemStore == null)
                        {
                            //In unit test mode GetService will return null, in this case get the service manually.
                            TfsTeamProjectCollection tpc = ConfigurationServer.GetTeamProjectCollection(InstanceGUID);
                            workItemStore = tpc.GetService<WorkItemStore>();
                        }

                        if (workItemStore != null)
                        {
                            string queryText = "SELECT [System.Id], [System.WorkItemType], [System.State], [System.AssignedTo], [System.Title] FROM WorkItems";
                            WorkItemCollection workItemsCollection = workItemStore.Query(workItems.ToArray(), queryText);

                            List<WorkItemCheckinInfo> workItemInfoCollection = new List<WorkItemCheckinInfo>();

                            foreach (WorkItem workItem in workItemsCollection)
                            {
                                WorkItemCheckinInfo workItemInfo = new WorkItemCheckinInfo(workItem, WorkItemCheckinAction.Resolve | WorkItemCheckinAction.Checkin);
                                workItemInfoCollection.Add(workItemInfo);
                            }

                            if (workItemInfoCollection.Count > 0)
                            {
                                CheckinNoteFieldValue note = new CheckinNoteFieldValue("Studio Checkin Note", comment);
                                List<CheckinNoteFieldValue> collectCheckinNote = new List<CheckinNoteFieldValue>();
                                collectCheckinNote.Add(note);
                                CheckinNote myCheckInNote = new CheckinNote(collectCheckinNote.ToArray());

                                // outcome takes the changeset number Workspace.CheckIn returns. It
                                // stays -1 when no check-in call is made.
                                outcome = CurrentWorkspace.CheckIn(changes.ToArray(), comment, myCheckInNote, workItemInfoCollection.ToArray(), null);
                            }
                        }
                    }
                    else
                    {
                        outcome = CurrentWorkspace.CheckIn(changes.ToArray(), comment);
                    }

                }

                if (outcome > 0)
                {
                    RefreshList();
                    foreach (String file in files)
                    {
                        FileStateCache.Remove(file);
                    }
                    return true;
                }

            }
            catch (CheckinException ex)
            {
                if (!conflict)
                {
                    conflict = true;
                    String file = "";
                    if (files.Count > 0)
                    {
                        file = files[0];
                    }
                    ConflictForm conflictForm = new ConflictForm(this, file);
                    DialogResult result = conflictForm.ShowDialog();
                    if (result == DialogResult.OK)
                    {
                        return CheckIn(files, workItems, comment, ref conflict);
                    }
                    // Reached when the conflict dialog is not confirmed. On the retry, conflict is
                    // already true, so a second exception skips this block and returns false.
                    MessageBox.Show(ex.Message, StringTable.DefaultDialogTitle);
                }
                return false;
            }
            catch (ArgumentException ex)
            {
                String strDebug = ex.Message;
                return false;
            }
            catch (Exception ex)
            {
                String strMessage = ex.Message;
                MessageBox.Show(strMessage, StringTable.DefaultDialogTitle);
                return false;
            }
            return false;
        }

        /// <summary>
        /// Rewrites the control file's first line as projectId|changeId|machine|time. The project
        /// id is kept from the existing line (default "0"). changeId becomes the newest changeset
        /// in the file's server history, or 0 when the file is not in the local-to-server map;
        /// machine is the local computer name and time the current local time. An old line
        /// "7|120|HOSTA|..." with history up to changeset 135 becomes "7|135|&lt;this
        /// machine&gt;|&lt;now&gt;". An existing file is checked out before being deleted and
        /// rewritten, and a new file is pended as an add.
        /// </summary>
        private void UpdateControlFile(String collabControlFile)
        {
            int scopeChangeID = this.GetFileChangeSet(collabControlFile, true);

            // Defaults
            String projectId = "0";
            String changeId = "0";
            string machineName = "localhost";
            String modifiedTime = "0";

            bool alreadyExists = false;

            if (File.Exists(collabControlFile))
            {
                using (StreamReader sr = new StreamReader(collabControlFile, true))
                {
                    String line = sr.ReadLine();
                    String[] properties = line.Split('|');
                    if (properties != null)
                    {
                        if (properties.Count() > 0)
                        {
                            projectId = properties[0];
                        }
                        if (properties.Count() > 1)
                        {
                            changeId = properties[1];
                        }
                        if (properties.Count() > 2)
                        {
                            machineName = properties[2];
                        }
                        if (properties.Count() > 3)
                        {
                            modifiedTime = properties[3];
                        }
                    }
                }

                //Prevent conflict, when refresh NOW for a check out too!
                CheckOut(collabControlFile, false);

                File.Delete(collabControlFile);
                alreadyExists = true;
            }

            // The file was just deleted, so opening it in append mode still produces a one-line
            // file.
            using (StreamWriter sw = new StreamWriter(collabControlFile, true))
            {
                changeId = scopeChangeID.ToString();
                machineName = Environment.MachineName;
                DateTime dt = DateTime.Now;
                modifiedTime = dt.ToString();
                sw.WriteLine(projectId + "|" + changeId + "|" + machineName + "|" + modifiedTime);
            }

            //Check in
            if (!alreadyExists)
            {
                Add(collabControlFile);
            }
        }

        /// <summary>
        /// True only when exactly one change was undone. The maps are then emptied and the cached
        /// state dropped.
        /// </summary>
        public bool UndoPendingChange(String filePath)
        {
            if (_DLLMissing)
            {
                return false;
            }

            try
            {
                if (CurrentWorkspace != null)
                {
                    String[] fileEntries = { filePath };
                    if (CurrentWorkspace.Undo(fileEntries, true) == 1)
                    {
                        RefreshList();
                        FileStateCache.Remove(filePath);
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                String strDebug = ex.Message;
                return false;
            }
            return false;
        }

        /// <summary>
        /// True only when the number of changes undone equals the number of paths. With three
        /// paths, one of them with nothing pending, Undo returns 2: the result is false, and the
        /// state table keeps entries for the two files that were undone.
        /// </summary>
        public bool UndoPendingChanges(List<String> files)
        {
            if (_DLLMissing)
            {
                return false;
            }

            try
            {
                if (CurrentWorkspace != null)
                {
                    if (CurrentWorkspace.Undo(files.ToArray(), true) == files.Count)
                    {
                        RefreshList();
                        foreach (String file in files)
                        {
                            FileStateCache.Remove(file);
                        }
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                String strDebug = ex.Message;
                return false;
            }
            return false;
        }

        public bool GetLatestVersion(String path)
        {
            return this.GetLatestVersion(path, false);
        }
        /// <summary>
        /// Gets the latest version of path and everything below it. Without forceOverWrite,
        /// resolvable warnings show the failure messages and return false, and a get with no
        /// conflicts empties the maps and returns true. Conflicts open the conflict dialog, and
        /// each OK runs the get again. Any exception empties the maps and returns false.
        /// </summary>
        public bool GetLatestVersion(String path, bool forceOverWrite)
        {
            if (_DLLMissing)
            {
                return false;
            }

            try
            {
                String[] paths = { path };
                GetStatus statusOnCompletedPendingGetRequest = null;
                int conflicts = -1;
                // GetAll also fetches files the workspace already records as current.
                GetOptions getOption = GetOptions.GetAll;
                if (forceOverWrite)
                {
                    getOption = GetOptions.GetAll | GetOptions.Overwrite;
                    // Overwrite replaces writable local files. If conflicts still remain, each
                    // server item is downloaded directly to its own local path, outside the
                    // workspace's records.
                    statusOnCompletedPendingGetRequest = CurrentWorkspace.Get(paths, VersionSpec.Latest, RecursionType.Full, getOption);
                    conflicts = statusOnCompletedPendingGetRequest.NumConflicts;
                    if (conflicts == 0)
                    {
                        return true;
                    }
                    ItemSet items = CurrentWorkspace.VersionControlServer.GetItems(path, VersionSpec.Latest, RecursionType.Full);
                    foreach (Item item in items.Items)
                    {
                        switch (item.ItemType)
                        {
                            case ItemType.Any:
                                // An item typed Any ends the download in the catch below, which
                                // returns false.
                                throw new ArgumentOutOfRangeException("ItemType returned was Any; expected File or Folder.");
                            case ItemType.File:
                                item.DownloadFile(CurrentWorkspace.GetLocalItemForServerItem(item.ServerItem));
                                break;
                            case ItemType.Folder:
                                Directory.CreateDirectory(CurrentWorkspace.GetLocalItemForServerItem(item.ServerItem));
                                break;
                        }
                    }
                    return true;
                }
                statusOnCompletedPendingGetRequest = CurrentWorkspace.Get(paths, VersionSpec.Latest, RecursionType.Full, GetOptions.GetAll);
                if (statusOnCompletedPendingGetRequest.HaveResolvableWarnings)
                {
                    // With warnings but no failure entries, the text switches to the success
                    // wording; the result is false either way.
                    string message = "Get failed!";
                    int cntMessages = 0;
                    Failure[] failures = statusOnCompletedPendingGetRequest.GetFailures();
                    foreach (Failure failure in failures)
                    {
                        message = message + "\n" + failure.Message;
                        cntMessages++;
                    }
                    if (cntMessages == 0)
                    {
                        message = "Get successful! You may check Team Explorer for resolvable warnings.";
                    }
                    MessageBox.Show(message, StringTable.DefaultDialogTitle);
                    return false;
                }
                conflicts = statusOnCompletedPendingGetRequest.NumConflicts;
                if (conflicts == 0)
                {
                    RefreshList();
                    return true;
                }
                else
                {
                    // The retry calls the one-argument overload, so the repeated get is never
                    // forced.
                    ConflictForm conflictForm = new ConflictForm(this, path);
                    DialogResult result = conflictForm.ShowDialog();
                    if (result == DialogResult.OK)
                    {
                        return this.GetLatestVersion(path);
                    }
                    return false;
                }
            }
            catch (Exception)
            {
                RefreshList();
                return false;
            }
        }

        public bool GetVersion(String path)
        {
            return this.GetVersion(path, false);
        }
        /// <summary>
        /// Lets the user pick a version in a dialog and gets it. Changeset and Label get the whole
        /// workspace at that version with the dialog's options, and do nothing when their field is
        /// empty. Latest runs GetLatestVersion for each selected file and, if any of them fails,
        /// gets all selected files at latest once more. Each failure is shown in its own dialog.
        /// With forceOverWrite, the result is simply whether there were no conflicts; otherwise
        /// conflicts open the conflict dialog, and OK starts again from the version dialog.
        /// Cancelling returns false.
        /// </summary>
        public bool GetVersion(String path, bool forceOverWrite)
        {
            if (_DLLMissing)
            {
                return false;
            }

            try
            {
                String label = "";
                String changeset = "";
                GetStatus statusOnCompletedPendingGetRequest = null;
                GetVersionForm gvForm = new GetVersionForm(this, path);
                DialogResult result = gvForm.ShowDialog();
                if (result == DialogResult.OK)
                {
                    label = gvForm.Control.Label;
                    changeset = gvForm.Control.Changeset;
                    String[] paths = gvForm.Control.SelectedFiles.ToArray();
                    switch (gvForm.Control.Type)
                    {
                        case VersionControlType.Changeset:
                            {
                                if (changeset.Length > 0)
                                {
                                    statusOnCompletedPendingGetRequest = CurrentWorkspace.Get(new ChangesetVersionSpec(changeset),
                                    gvForm.Control.Option);
                                }
                                break;
                            }
                        case VersionControlType.Latest:
                            bool getAnySuccess = true;
                            bool allowOverWrite = false;
                            // Overwrite is passed on only when the option equals GetAll or
                            // Overwrite alone; the combination GetAll | Overwrite matches neither
                            // test.
                            if ((gvForm.Control.Option == GetOptions.GetAll) ||
                                (gvForm.Control.Option == GetOptions.Overwrite))
                            {
                                allowOverWrite = true;
                            }
                            foreach (String pp in paths)
                            {
                                if (!GetLatestVersion(pp, allowOverWrite))
                                {
                                    getAnySuccess = false;
                                }
                            }
                            if (getAnySuccess)
                            {
                                return true;
                            }
                            // If not: get all selected files again
                            statusOnCompletedPendingGetRequest = CurrentWorkspace.Get(paths, VersionSpec.Latest, RecursionType.Full, GetOptions.GetAll);
                            break;

                        case VersionControlType.Label:
                            {
                                if (label.Length > 0)
                                {
                                    statusOnCompletedPendingGetRequest = CurrentWorkspace.Get(new LabelVersionSpec(label), gvForm.Control.Option);
                                }
                            }

                            break;
                    }
                }
                if (statusOnCompletedPendingGetRequest != null)
                {
                    int conflicts = statusOnCompletedPendingGetRequest.NumConflicts;
                    Failure[] failures = statusOnCompletedPendingGetRequest.GetFailures();
                    foreach (Failure failure in failures)
                    {
                        MessageBox.Show(failure.Message, StringTable.DefaultDialogTitle);
                    }
                    // Override mode
                    if (forceOverWrite)
                    {
                        conflicts = statusOnCompletedPendingGetRequest.NumConflicts;
                        return (conflicts == 0);
                    }
                    if (conflicts == 0)
                    {
                        RefreshList();
                        return true;
                    }
                    else
                    {
                        ConflictForm conflictForm = new ConflictForm(this, path);
                        result = conflictForm.ShowDialog();
                        if (result == DialogResult.OK)
                        {
                            return GetVersion(path);
                        }
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                String strDebug = ex.Message;
                return false;
            }
            return false;
        }


        public List<String> GetPendingChanges()
        {
            return this.GetPendingChanges(null);
        }
        /// <summary>
        /// Lists the local paths of every pending change in CurrentWorkspace, or only those inside
        /// the folder path. Returns an empty list when there is no workspace, and null on error or
        /// when the assembly is missing.
        /// </summary>
        public List<String> GetPendingChanges(String path)
        {
            if (_DLLMissing)
            {
                return null;
            }

            try
            {
                List<String> files = new List<string>();

                if (CurrentWorkspace != null)
                {
                    List<PendingChange> changes = new List<PendingChange>(CurrentWorkspace.GetPendingChanges());
                    if (path == null || path.Length == 0)
                    {
                        foreach (PendingChange pt in changes)
                        {
                            String localitem = pt.LocalItem;
                            files.Add(localitem);
                        }
                    }
                    else
                    {
                        // The path is uppercased and one trailing backslash removed. A change
                        // matches when its parent folder is that folder or lies under it:
                        // "C:\Proj\" matches "c:\proj\sub\a.xml" but not "c:\proj2\b.xml".
                        path = path.ToUpper();
                        int lastBackSlash = path.LastIndexOf('\\');
                        if (lastBackSlash == (path.Length - 1))
                        {
                            path = path.Remove(lastBackSlash, 1);
                        }

                        bool foundMatch = false;
                        foreach (PendingChange pt in changes)
                        {
                            String localitem = pt.LocalItem;
                            String parentOfLocalitem = Path.GetDirectoryName(localitem);
                            parentOfLocalitem = parentOfLocalitem.ToUpper();
                            foundMatch = parentOfLocalitem.Equals(path, StringComparison.OrdinalIgnoreCase)
                                || parentOfLocalitem.StartsWith(path + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
                            if (foundMatch)
                            {
                                files.Add(localitem);
                            }
                        }
                    }
                }
                return files;
            }
            catch (Exception ex)
            {
                String strExceptionMessage = ex.Message;
                return null;
            }
        }

        public bool ViewPendingChanges()
        {
            return this.ViewPendingChanges(null, true, true);
        }
        /// <summary>
        /// Opens the pending-changes dialog and returns true when it closes with OK or when
        /// ConflictFlag was set while it was open. The flag is cleared first, so a value left from
        /// an earlier dialog does not count.
        /// </summary>
        public bool ViewPendingChanges(String path, bool allowCheckin, bool allowUndo)
        {
            if (_DLLMissing)
            {
                return false; // Simulate a false
            }

            try
            {
                this.ConflictFlag = false;
                PendingChangesForm pf = new PendingChangesForm(this, path, allowCheckin, allowUndo);
                DialogResult result = pf.ShowDialog();
                if ((result == DialogResult.OK) || this.ConflictFlag)
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                String strDebug = ex.Message;
                return false;
            }
            return false;
        }

        /// <summary>
        /// Owner of the pending set that holds the file's first matching change, searched across
        /// all workspaces under WorkspaceServerPath. Returns "" when nothing is pending or on
        /// error.
        /// </summary>
        public String GetPendingChangeOwner(String fileName)
        {
            if (_DLLMissing)
            {
                return "";
            }

            try
            {
                PendingSet pSet = null;
                GetFilePendingChange(fileName, ref pSet);
                if (pSet != null)
                {
                    return pSet.OwnerName;
                }
            }
            catch (Exception ex)
            {
                String strDebug = ex.Message;
                return "";
            }
            return "";
        }

        /// <summary>
        /// True when the file's first matching pending change, in any workspace under
        /// WorkspaceServerPath, carries a lock.
        /// </summary>
        public bool IsFileLocked(String fileName)
        {
            if (_DLLMissing)
            {
                return false;
            }

            try
            {
                PendingChange fileChange = GetFilePendingChange(fileName);
                if (fileChange != null)
                {
                    return fileChange.IsLock;
                }
            }
            catch (Exception ex)
            {
                String strDebug = ex.Message;
                return false;
            }
            return false;
        }

        /// <summary>
        /// Answers from the state table when the lowercased path is there; "C:\Proj\A.xml" is
        /// looked up as "c:\proj\a.xml". On a miss it empties the maps and rebuilds the whole table
        /// if the table is empty. It then computes this file directly and stores the result, so a
        /// miss costs a map rebuild plus server queries. An empty path or a missing assembly gives
        /// Unmaped without any lookup.
        /// </summary>
        public FileState GetFileState(String sLocalFile)
        {
            if ((_DLLMissing) || (sLocalFile.Length <= 0))
            {
                return FileState.Unmaped;
            }

            try
            {
                sLocalFile = sLocalFile.ToLower();
                if (FileStateCache.ContainsKey(sLocalFile))
                {
                    return FileStateCache[sLocalFile];
                }

                // Last ditch effort to retrieve these records
                RefreshList();
                if (FileStateCache.Count <= 0)
                {
                    if (this.LocalToServer.Count > 0)
                    {
                        RefreshCacheFileState();
                    }
                }
                // But sometimes cache is still false. Still have to request for it!
                FileState stateToReturn = PerformRequestFileState(sLocalFile);
                FileStateCache[sLocalFile] = stateToReturn;
                return stateToReturn;
            }
            catch (Exception ex)
            {
                String strDebug = ex.Message;
                return FileState.Unmaped;
            }
        }

        public int CreateBranch(String pathSource)
        {
            return this.CreateBranch(pathSource, null);
        }
        /// <summary>
        /// Branches pathSource to pathTarget at the latest version when both are given. Otherwise
        /// it converts the local pathSource to its server item and lets the user choose source and
        /// target in a dialog listing every mapped folder below WorkspaceLocalPath. Returns the
        /// changeset number from CreateBranch. Returns -1 on cancel or error, with errors shown,
        /// and -2 when the assembly is missing.
        /// </summary>
        public int CreateBranch(String pathSource, String pathTarget)
        {
            if (_DLLMissing)
            {
                return -2;
            }

            try
            {
                if ((pathTarget != null) && (pathSource.Length > 0) && (pathTarget.Length > 0))
                {
                    return CurrentWorkspace.VersionControlServer.CreateBranch(pathSource, pathTarget, VersionSpec.Latest);
                }

                if (pathSource.Length > 0)
                {
                    String sourcePath = CurrentWorkspace.GetServerItemForLocalItem(pathSource);
                    if (sourcePath != null)
                    {
                        List<String> localFolders = CTFS2010CollaborationProvider.BuildDirectoryList(this.WorkspaceLocalPath);
                        List<String> serverFolders = new List<String>();
                        String serverfolder = "";
                        foreach (string localfolder in localFolders)
                        {
                            serverfolder = this.CurrentWorkspace.GetServerItemForLocalItem(localfolder);
                            if (serverfolder.Length > 0)
                            {
                                serverFolders.Add(serverfolder);
                            }
                        }

                        CreateBranchForm cbform = new CreateBranchForm(this, sourcePath, serverFolders);
                        DialogResult result = cbform.ShowDialog();
                        if (result == DialogResult.OK)
                        {
                            sourcePath = cbform.Control.Source;
                            String bName = cbform.Control.Target;
                            return CurrentWorkspace.VersionControlServer.CreateBranch(sourcePath, bName, VersionSpec.Latest);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                String strMessage = ex.Message;
                MessageBox.Show(strMessage, StringTable.DefaultDialogTitle);
                return -1;
            }
            return -1;
        }

        /// <summary>
        /// Lets the user pick a server folder and a label, then labels every file found on disk
        /// below that folder's local path at its latest version, merging into the label. With the
        /// existing-label choice, the label owned by the workspace owner with exactly that name is
        /// reused. Otherwise, or when it is not found, a new label is made under the given name,
        /// scoped to the chosen folder. Returns the number of files labelled, or 0 on cancel, error
        /// or missing assembly.
        /// </summary>
        public int ApplyLabel()
        {
            if (_DLLMissing)
            {
                return 0;
            }

            try
            {
                // Get all the server folders
                List<string> localFolders = CTFS2010CollaborationProvider.BuildDirectoryList(this.WorkspaceLocalPath);
                List<string> serverFolders = new List<string>();
                string serverfolder = "";
                foreach (string localfolder in localFolders)
                {
                    serverfolder = this.CurrentWorkspace.GetServerItemForLocalItem(localfolder);
                    if (serverfolder.Length > 0)
                    {
                        serverFolders.Add(serverfolder);
                    }
                }

                // Show the dialog for users to choose
                ApplyLabelForm alForm = new ApplyLabelForm(this, serverFolders);
                DialogResult result = alForm.ShowDialog();
                if (result == DialogResult.OK)
                {
                    string serverPath = alForm.Control.Path;

                    // To convert to local paths again
                    string localrootPath = CurrentWorkspace.GetLocalItemForServerItem(serverPath);
                    List<string> allFilesToBeLabelled = CTFS2010CollaborationProvider.BuildFileList(localrootPath);

                    if (CurrentWorkspace != null)
                    {
                        string labelUser = CurrentWorkspace.OwnerName;
                        string labelScope = alForm.Control.Path;
                        string labelComment = alForm.Control.Comment;
                        VersionControlLabel labelToApply = null;
                        if (alForm.Control.Type == VersionControlType.Label)
                        {
                            VersionControlLabel[] searchLabel = CurrentWorkspace.VersionControlServer.QueryLabels(alForm.Control.ExistingLabel, serverPath, labelUser, true);
                            foreach (VersionControlLabel label in searchLabel)
                            {
                                if (label.Name == alForm.Control.ExistingLabel)
                                {
                                    labelToApply = label;
                                }
                            }
                        }

                        if (labelToApply == null)
                        {
                            labelToApply = new VersionControlLabel(CurrentWorkspace.VersionControlServer, alForm.Control.LabelName, labelUser, labelScope, labelComment);
                        }

                        if (labelToApply != null)
                        {
                            // Label only files inside the folder
                            LabelItemSpec[] labelItems = new LabelItemSpec[allFilesToBeLabelled.Count];
                            int cnt = 0;
                            foreach (string localitem in allFilesToBeLabelled)
                            {
                                ItemSpec itemToLoad = new ItemSpec(localitem, RecursionType.None);
                                labelItems[cnt] = new LabelItemSpec(itemToLoad, VersionSpec.Latest, false);
                                cnt++;
                            }
                            CurrentWorkspace.VersionControlServer.CreateLabel(labelToApply, labelItems, LabelChildOption.Merge);
                            return cnt;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                String strDebug = ex.Message;
                return 0;
            }
            return 0;
        }

        public int GetFileChangeSet(string fileName)
        {
            return this.GetFileChangeSet(fileName, false);
        }
        /// <summary>
        /// Without latestVersion, returns the workspace's local version, or -1 if there is none.
        /// With it, finds the file in the local-to-server map and returns the highest changeset id
        /// in the server item's full history: -1 if there is no history, 0 when the file is not in
        /// the map. Returns -2 on error and -3 when the assembly is missing.
        /// </summary>
        public int GetFileChangeSet(string fileName, bool latestVersion)
        {
            if (_DLLMissing)
            {
                return -3;
            }

            int changeset = -1;
            try
            {
                if (!latestVersion)
                {
                    return this.GetFileVersion(fileName);
                }
                else
                {
                    string serverName = "";
                    bool fileFound = false;
                    // Keys are matched ignoring case and the first match is kept, with the map
                    // held as in PerformRequestFileState.
                    lock (_localToServer)
                    {
                        // lock is re-entrant, so the LocalToServer getter taking the same lock on
                        // this thread does not block.
                        foreach (string _key in this.LocalToServer.Keys)
                        {
                            if (!fileFound && fileName.Equals(_key, StringComparison.OrdinalIgnoreCase))
                            {
                                fileName = _key;
                                fileFound = true;
                            }
                        }
                        if (fileFound)
                        {
                            serverName = this.LocalToServer[fileName];
                        }
                        else
                        {
                            return 0;
                        }
                    }

                    TfsTeamProjectCollection tpc = this.ConfigurationServer.GetTeamProjectCollection(this.InstanceGUID);
                    VersionControlServer vcs = (VersionControlServer)tpc.GetService(typeof(VersionControlServer));
                    // A maximum count of int.MaxValue requests the whole history, and the loop
                    // keeps the largest changeset id seen.
                    IEnumerable histories = vcs.QueryHistory(serverName, VersionSpec.Latest, 0, RecursionType.OneLevel, null, null, null, int.MaxValue, true, false, true);

                    foreach (Changeset history in histories)
                    {
                        if (history.ChangesetId > changeset)
                        {
                            changeset = history.ChangesetId;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                string strDebug = ex.Message;
                return -2;
            }
            return changeset;
        }

        /// <summary>
        /// Shows the history dialog for path and returns the changesets the user selected there.
        /// Returns null on error or when the assembly is missing.
        /// </summary>
        public List<string> ViewHistory(string path)
        {
            if (_DLLMissing)
            {
                return null;
            }

            try
            {
                HistoryForm hf = new HistoryForm(this, path);
                hf.ShowDialog();
                return hf.Control.SelectedChangeSets;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public void SetCallBack(ICollaborationProviderCallBacks callBack)
        {
            this.CallBack = callBack;
        }
    }
}
