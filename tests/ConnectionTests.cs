/*
 * Tests the provider's configuration string, connecting and disconnecting, and finding, creating
 * and selecting workspaces. Also covers mapping, unmapping and auto-mapping folders, and the name
 * and callback helpers the studio calls. Most tests start from a Project, connected or not, and
 * read back status codes, status messages, config fields and workspace folders. Status codes seen
 * here are 0 when disconnected, 1 after signing in, 2 after creating a workspace, 3 when connected
 * and mapped, and 4 when the project is not added.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using SourceControl;
using Studio.Libraries;
using Xunit;

namespace Tests
{
    /// <summary>Configuration, connection, workspaces and mappings (jobs 1 to 5).</summary>
    public class ConnectionTests
    {
        [Fact]
        public void GetConfigWritesTheFieldsThatSetConfigReads()
        {
            Project p = new Project().Connected();
            string config = p.Provider.GetConfig();
            // After the two leading fields come 11 fields, for 13 in all. They are URI, collection
            // id, collection name, project, status 3, the folder twice, the project file,
            // workspace name, server path and the mapped folder.
            Assert.Equal(new[] { p.Uri, p.CollectionId.ToString(), "DefaultCollection", "Plant", "3", p.Folder, p.Folder, p.AppFile, "ws-plant1", p.ServerPath, p.Folder },
                config.Split(';').Skip(2));

            CTFS2010CollaborationProvider other = new CTFS2010CollaborationProvider();
            // A provider that was never configured gives only its name as the config string.
            Assert.Equal("Team Foundation Server 2010", other.GetConfig());
            Assert.True(other.SetConfig(config));
            // Reading the config back does not carry the status or the folder that follows it. For
            // example ";3;" + folder + ";" comes back as ";0;;", so a fresh provider reports 0 and
            // an empty field there.
            Assert.Equal(config.Replace(";3;" + p.Folder + ";", ";0;;"), other.GetConfig());
        }

        [Fact]
        public void ConnectSignsInMapsTheWorkspaceAndDisconnectDropsTheServer()
        {
            Project p = new Project();
            // Signing in alone gives status 1 and sets User to the account name of the process.
            Assert.True(p.Provider.ConnectToTFS2010(false));
            Assert.Equal(1, p.Provider.StatusCode);
            Assert.Equal(Environment.UserName, p.Provider.User);

            // Connect returns the status code, here 3: connected and mapped.
            Assert.Equal(3, p.Provider.Connect(false));
            Assert.True(p.Provider.IsConnected());
            Assert.Equal(StringTable.ConnectedAndMapped, p.Provider.StatusMessage);
            Assert.True(p.Provider.CurrentWorkspace.IsLocalPathMapped(p.Folder));
            // The project file is pended for adding so the project is under source control.
            Assert.Equal(new[] { p.AppFile }, p.Provider.GetPendingChanges());

            p.Provider.Disconnect();
            Assert.Equal(0, p.Provider.StatusCode);
            Assert.False(p.Provider.IsConnected());
            // Disconnect drops the configuration server as well as setting the status to 0.
            Assert.Null(p.Provider.ConfigurationServer);
        }

        [Fact]
        public void AServerElsewhereOrAMalformedUriDoesNotConnect()
        {
            Project p = new Project();
            p.Provider.ServerURI = "http://tfs.example.invalid:8080/tfs";
            // With false no cancelling user is in place, and the call returns 0 on its own.
            Assert.Equal(0, p.Provider.Connect(false));
            using (User user = User.Cancelling())
            {
                // The default overload shows exactly one box, titled with the default dialog
                // title, and still returns 0.
                Assert.Equal(0, p.Provider.Connect());
                Assert.Equal(new[] { StringTable.DefaultDialogTitle }, user.Titles);
            }

            p.Provider.ServerURI = "not a uri";
            // A string that is not a URI fails at sign-in, before any server is asked.
            Assert.False(p.Provider.ConnectToTFS2010(false));
            using (User user = User.Cancelling())
            {
                Assert.False(p.Provider.ConnectToTFS2010());
                // Only the count of windows is checked for the malformed URI, not their titles.
                Assert.Single(user.Titles);
            }
            Assert.False(p.Provider.IsConnected());
        }

        [Fact]
        public void AGuidThatDoesNotParseKeepsTheFieldsBeforeIt()
        {
            CTFS2010CollaborationProvider provider = new CTFS2010CollaborationProvider();
            // The fourth field is not a GUID, so SetConfig reports false. The URI in the third
            // field is kept, while the id stays empty and the collection after it is not read.
            Assert.False(provider.SetConfig("TFS;TFS;http://localhost:8080/tfs;not-a-guid;Other"));
            Assert.Equal("http://localhost:8080/tfs", provider.ServerURI);
            Assert.Equal(Guid.Empty, provider.InstanceGUID);
            Assert.Equal("", provider.Collection);
        }

        [Fact]
        public void WorkspacesAreFoundCreatedAndSelected()
        {
            Project p = new Project().Connected();
            CTFS2010CollaborationProvider provider = p.Provider;
            Assert.Equal("ws-plant1", provider.GetWorkspaceByName("ws-plant1").Name);
            Assert.Equal(new[] { "ws-plant1" }, provider.GetWorkspaceListForCurrentUser().Select(w => w.Name));
            // The owner filter uses the process's user name; the third argument is left null.
            Assert.Single(provider.GetWorkspaceList("ws-plant1", Environment.UserName, null));
            Assert.Equal(p.Folder, provider.GetWorkspaceMappedFolder());

            string generated = provider.GenerateWorskspaceName();
            // The generated name must end with this suffix; only its end is checked.
            Assert.EndsWith("-Defauction-Plant-Studio", generated);
            // Creating a workspace makes it current and sets status 2.
            Assert.True(provider.CreateWorkspace());
            Assert.Equal(generated, provider.CurrentWorkspace.Name);
            Assert.Equal(2, provider.StatusCode);
            // forceNew makes a new workspace under the taken name and one more digit.
            Assert.True(provider.CreateWorkspace(generated, true));
            // The regex allows the generated name plus exactly one digit from 0 to 8.
            Assert.Matches("^" + Regex.Escape(generated) + "[0-8]$", provider.CurrentWorkspace.Name);

            // Auto-selection finds the workspace that maps the given server path and makes it
            // current again.
            Assert.Equal("ws-plant1", provider.AutoSelectWorkspace(p.ServerPath, false));
            Assert.Equal("ws-plant1", provider.CurrentWorkspace.Name);
            // No workspace maps that server path, so an empty name comes back.
            Assert.Equal("", provider.AutoSelectWorkspace("$/Plant/none", false));
        }

        [Fact]
        public void MappingsAreMadeAndRemoved()
        {
            Project p = new Project().Connected();
            CTFS2010CollaborationProvider provider = p.Provider;
            // Before anything is checked in, "-" comes back.
            Assert.Equal("-", provider.CreateServerPath());
            p.CheckedIn("a.txt", "one");
            Assert.Equal(new[] { "$/Plant" }, provider.GetServerFolders());
            // Once the server has a folder, the proposed path joins it to "SCADA Projects" with a
            // backslash, not "/".
            Assert.Equal(@"$/Plant\SCADA Projects", provider.CreateServerPath());
            Assert.Equal(p.Folder, provider.CreateLocalPath());

            string other = Path.Combine(p.Root, "plant9");
            // Mapping creates the local folder when it does not exist.
            Assert.True(provider.MapWorkspace(false, false, "$/Plant/plant9", other));
            Assert.True(Directory.Exists(other));
            Assert.True(provider.CurrentWorkspace.IsLocalPathMapped(other));
            // Removing one mapping by workspace, local and server path leaves the other mapping in
            // place.
            Assert.True(provider.UnMapWorkspace("ws-plant1", other, "$/Plant/plant9"));
            Assert.False(provider.CurrentWorkspace.IsLocalPathMapped(other));
            Assert.True(provider.CurrentWorkspace.IsLocalPathMapped(p.Folder));
            // Given only a workspace name, every mapping of that workspace is removed.
            Assert.True(provider.UnMapWorkspace("ws-plant1"));
            Assert.Empty(provider.CurrentWorkspace.Folders);
            // A workspace name that does not exist gives false.
            Assert.False(provider.UnMapWorkspace("ws-nosuch"));
        }

        [Fact]
        public void AWorkspaceIsUnmappedInWhicheverCollectionHoldsIt()
        {
            Project p = new Project().Connected();
            Project second = new Project("plant2", p.Uri);
            string config = second.Config(second.Folder, second.ServerPath, "ws-plant2");
            // The second project's config gets a freshly made collection id in place of the real
            // one. Unmapping its workspace is still expected to succeed.
            second.Provider.SetConfig(config.Replace(p.CollectionId.ToString(), Guid.NewGuid().ToString()));
            second.Connected();
            Assert.Equal(second.Folder, second.Provider.GetWorkspaceMappedFolder());

            Assert.True(second.Provider.UnMapWorkspace("ws-plant2"));
            Assert.Empty(second.Provider.CurrentWorkspace.Folders);
            Assert.True(p.Provider.UnMapWorkspace("ws-plant1"));
            Assert.Empty(p.Provider.CurrentWorkspace.Folders);
        }

        [Fact]
        public void AFolderMappedByAnotherWorkspaceIsTakenOnlyWhenOverwriting()
        {
            Project p = new Project().Connected();
            Project second = new Project("plant2", p.Uri).Connected();
            // The folder is already mapped by the first project's workspace, so with both flags
            // false the map fails and that mapping stays.
            Assert.False(second.Provider.MapWorkspace(false, false, p.ServerPath, p.Folder));
            Assert.Single(p.Provider.GetWorkspaceByName("ws-plant1").Folders);

            // With the second flag true the folder is taken: the first workspace loses its only
            // mapping and the second now maps it.
            Assert.True(second.Provider.MapWorkspace(false, true, p.ServerPath, p.Folder));
            Assert.Empty(p.Provider.GetWorkspaceByName("ws-plant1").Folders);
            Assert.Equal(p.Folder, second.Provider.GetWorkspaceMappedFolder());
        }

        [Fact]
        public void AutoMapWorkspaceMapsAProjectLyingOutsideTheMappedFolder()
        {
            Project p = new Project();
            string elsewhere = Path.Combine(p.Root, "elsewhere");
            // The pattern ";0;;" is the status 0 and the empty field after it in the helper's
            // config; the replace puts "elsewhere" into that field.
            p.Provider.SetConfig(p.Config(p.Folder, p.ServerPath, "ws-plant1").Replace(";0;;", ";0;" + elsewhere + ";"));
            // Connecting gives 4: the project lies outside the mapped folder, so it is not under
            // source control.
            Assert.Equal(4, p.Provider.Connect(false));
            Assert.Equal(StringTable.ProjectNotAdded, p.Provider.StatusMessage);

            using (User user = User.Cancelling())
            {
                // Auto-mapping raises no window, as the empty title list checks.
                Assert.True(p.Provider.AutoMapWorkspace());
                Assert.Empty(user.Titles);
            }
            Assert.Equal(3, p.Provider.StatusCode);
            // The mapping moves to a workspace other than ws-plant1, which ends up with no folders
            // at all.
            Assert.NotEqual("ws-plant1", p.Provider.CurrentWorkspace.Name);
            Assert.Equal(p.Folder, p.Provider.GetWorkspaceMappedFolder());
            Assert.Empty(p.Provider.GetWorkspaceByName("ws-plant1").Folders);
        }

        [Fact]
        public void FileNamesAndCallbacksAsTheStudioSeesThem()
        {
            CTFS2010CollaborationProvider provider = new CTFS2010CollaborationProvider();
            // Known names get fixed display names; these pairs are checked exactly as they stand.
            Assert.Equal("Security System", provider.GetUserFriendlyFileName("TAGL.BIN"));
            // With the flag true, "Classes" maps to "class.lst", but "classes" on the line below
            // comes back unchanged, so this lookup depends on case.
            Assert.Equal("class.lst", provider.GetUserFriendlyFileName("Classes", true));
            // An unknown name comes back lower-cased, for example "Other.TXT" gives "other.txt".
            Assert.Equal("other.txt", provider.GetUserFriendlyFileName("Other.TXT"));
            Assert.Equal("classes", provider.GetUserFriendlyFileName("classes", true));

            Assert.False(provider.IsAssemblyMissing(false));
            // A provider that was never connected answers true when asked with true.
            Assert.True(provider.IsConnected(true));
            Assert.IsType<CollaborationProviderCallBacksHollow>(provider.CallBack);
            // The default callback is a do-nothing kind: asking it to make XML from a config
            // returns false.
            Assert.False(provider.CallBack.GenerateXMLFromConfig("a.cfg", "a.xml"));
            CollaborationProviderCallBacksHollow studio = new CollaborationProviderCallBacksHollow();
            provider.SetCallBack(studio);
            Assert.Same(studio, provider.CallBack);
        }
    }
}
