/*
 * Declares everything the studio calls on a source-control provider: connection and workspace
 * settings held as properties, path maps kept as dictionaries, and groups of methods for
 * connecting, workspace setup and mapping, file operations, pending changes and versions. Most
 * operations come as overload families that differ only in extra switches such as a dialog flag, a
 * lock flag or a comment. Operations report through a bool or int return value, and the interface
 * also carries StatusCode, StatusMessage and ConflictFlag.
 */
using System.Collections.Generic;
using Microsoft.TeamFoundation.VersionControl.Client;

namespace SourceControl
{
    /// <summary>
    /// The source-control provider as the studio sees it: configuration, connection, workspace and
    /// mapping, file jobs, versions and the dialogs.
    /// </summary>
    public interface ICollaborationProvider
    {
        ICollaborationProviderCallBacks CallBack { get; set; }
        /// <summary>
        /// The pending changes dialog writes here the conflict result of each check-in attempt,
        /// whether or not the check-in succeeded.
        /// </summary>
        bool ConflictFlag { get; set; }
        string ServerURI { get; set; }
        string User { get; set; }
        string Collection { get; set; }
        string Project { get; set; }
        string WorkspaceName { get; set; }
        string WorkspaceLocalPath { get; set; }
        string WorkspaceServerPath { get; set; }
        string AppPath { get; set; }
        string AppIniPath { get; set; }
        int StatusCode { get; set; }
        /// <summary>
        /// Read-only, unlike StatusCode, which callers may also set.
        /// </summary>
        string StatusMessage { get; }
        Dictionary<string, string> LocalToServerLatestVersion { get; }
        Dictionary<string, string> LocalToServer { get; }
        Dictionary<string, string> ServerToLocal { get; }

        bool IsAssemblyMissing(bool showMessage);
        bool SetConfig(string configuration);
        string GetConfig();
        bool Config();
        int Connect();
        int Connect(bool canOpenDialog);
        bool ConnectToTFS2010();
        bool ConnectToTFS2010(bool canOpenDialog);
        void Disconnect();
        bool IsConnected();
        bool IsConnected(bool onlyCheckDllMissing);
        void SetCallBack(ICollaborationProviderCallBacks callBack);

        List<string> GetServerFolders();
        string CreateLocalPath();
        string CreateServerPath();
        string GenerateWorskspaceName();
        Workspace[] GetWorkspaceListForCurrentUser();
        Workspace[] GetWorkspaceList(string workspaceName, string userName, string computer);
        Workspace GetWorkspaceByName(string workspaceName);
        string GetWorkspaceMappedFolder();
        bool CreateWorkspace();
        bool CreateWorkspace(bool forceNew);
        bool CreateWorkspace(string workspaceName, bool forceNew);
        string AutoSelectWorkspace(string selectedServerFolder, bool allowCreate);
        bool MapWorkspace();
        bool MapWorkspace(bool canOpenDialog);
        bool MapWorkspace(bool canOpenDialog, bool overWriteMapping);
        bool MapWorkspace(bool canOpenDialog, bool overWriteMapping, string serverPath, string localPath);
        bool UnMapWorkspace(string workspaceToBeUnMapped);
        bool UnMapWorkspace(string workspaceToBeUnMapped, string localPath, string serverPath);
        bool AutoMapWorkspace();
        string GetUserFriendlyFileName(string fileName);
        string GetUserFriendlyFileName(string fileName, bool reverse);

        bool Add(string localFile);
        bool Add(List<string> files);
        bool Add(List<string> files, bool autoMapping);
        bool CheckOut(string filePath, bool lockFile);
        bool CheckOut(List<string> files, bool lockFile);
        bool CheckIn();
        bool CheckIn(string filePath);
        bool CheckIn(string filePath, List<int> workItems);
        bool CheckIn(string filePath, List<int> workItems, string comment);
        bool CheckIn(List<string> files);
        bool CheckIn(List<string> files, List<int> workItems);
        /// <summary>
        /// None of these CheckIn overloads reports a conflict; the pending changes dialog calls the
        /// concrete provider's CheckIn with a ref conflict flag and copies the result into
        /// ConflictFlag.
        /// </summary>
        bool CheckIn(List<string> files, List<int> workItems, string comment);
        bool UndoPendingChange(string filePath);
        /// <summary>
        /// The pending changes dialog does not take false to mean nothing happened: it reloads its
        /// list and also closes with OK when fewer rows remain than before.
        /// </summary>
        bool UndoPendingChanges(List<string> files);
        bool Delete(string localFile);
        bool Delete(List<string> files);
        bool Rename(string oldFilePath, string newFilePath, bool lockFile, bool updateDisk, bool detectFolderAtTarget);
        List<string> GetPendingChanges();
        /// <summary>
        /// The pending changes dialog passes null to ask for every pending change, treats each
        /// entry as a local file path matched case-insensitively against the workspace's pending
        /// changes, and shows an empty list when null comes back.
        /// </summary>
        List<string> GetPendingChanges(string path);
        bool ViewPendingChanges();
        bool ViewPendingChanges(string path, bool allowCheckin, bool allowUndo);
        string GetPendingChangeOwner(string fileName);
        bool IsFileLocked(string fileName);
        void ShowLockedFiles();
        FileState GetFileState(string sLocalFile);
        void GoOnline(List<string> files);
        void GoOnline(string path);
        int GetFileChangeSet(string fileName);
        int GetFileChangeSet(string fileName, bool latestVersion);

        bool GetLatestVersion(string path);
        bool GetLatestVersion(string path, bool forceOverWrite);
        bool GetVersion(string path);
        bool GetVersion(string path, bool forceOverWrite);
        int CreateBranch(string pathSource);
        int CreateBranch(string pathSource, string pathTarget);
        int ApplyLabel();
        /// <summary>
        /// The ids are the decimal text shown in the history dialog's first column, so a caller has
        /// to parse them to get changeset numbers.
        /// </summary>
        List<string> ViewHistory(string path);
    }
}
