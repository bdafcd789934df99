using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.Framework.Client;
using SourceControl;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// A lower-case project folder holding plant1.app, a server of its own on localhost and a
    /// provider configured for both, as the studio would set it up.
    /// </summary>
    public sealed class Project
    {
        public readonly string Uri;
        public readonly string Root;
        public readonly string Folder;
        public readonly string AppFile;
        public readonly string ServerPath = "$/Plant/plant1";
        public readonly CTFS2010CollaborationProvider Provider = new CTFS2010CollaborationProvider();

        /// <summary>A project of its own; given the URI of another, a second folder on that server.</summary>
        public Project(string name = "plant1", string uri = null)
        {
            Uri = uri ?? "http://localhost:8080/tfs" + Guid.NewGuid().ToString("N");
            Root = Path.Combine(Path.GetTempPath(), "tfs-tests", Guid.NewGuid().ToString("N"));
            Folder = Path.Combine(Root, name);
            Directory.CreateDirectory(Folder);
            AppFile = Path.Combine(Folder, name + ".app");
            File.WriteAllText(AppFile, "app");
            Provider.SetConfig(Config(Folder, ServerPath, "ws-" + name));
        }

        public Guid CollectionId
        {
            get { return TfsConfigurationServerFactory.GetConfigurationServer(new System.Uri(Uri)).GetService<ITeamProjectCollectionService>().GetCollections()[0].Id; }
        }

        /// <summary>The 13-field configuration string that GetConfig writes and SetConfig reads.</summary>
        public string Config(string folder, string serverPath, string workspace)
        {
            string app = Path.Combine(folder, Path.GetFileName(folder) + ".app");
            return "TFS;TFS;" + Uri + ";" + CollectionId + ";DefaultCollection;Plant;0;;" + folder + ";" + app + ";" + workspace + ";" + serverPath + ";" + folder;
        }

        /// <summary>
        /// Connects without dialogs, the project file pended for adding, and waits for the first
        /// pass of the background observer; the next comes 20 seconds later.
        /// </summary>
        public Project Connected()
        {
            Assert.Equal(3, Provider.Connect(false));
            for (int i = 0; i < 100 && Provider.FileStateCache.Count == 0; i++)
                System.Threading.Thread.Sleep(50);
            return this;
        }

        public string Write(string name, string text)
        {
            string path = Path.Combine(Folder, name);
            if (File.Exists(path))
                File.SetAttributes(path, FileAttributes.Normal);
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>Adds and checks in files with the given names and contents.</summary>
        public List<string> CheckedIn(params string[] nameAndText)
        {
            List<string> files = new List<string>();
            for (int i = 0; i < nameAndText.Length; i += 2)
                files.Add(Write(nameAndText[i], nameAndText[i + 1]));
            Assert.True(Provider.Add(files));
            Assert.True(Provider.CheckIn(new List<string>(files), null, "first"));
            return files;
        }
    }

    /// <summary>
    /// Plays the user at the dialogs: each form that opens while it runs is handed once to the
    /// handler, which fills it and presses its buttons. Forms the handler leaves open are cancelled.
    /// </summary>
    public sealed class User : IDisposable
    {
        readonly Timer _timer = new Timer { Interval = 200 };
        readonly HashSet<Form> _handled = new HashSet<Form>();
        public readonly List<string> Titles = new List<string>();

        public User(Action<Form> handler)
        {
            _timer.Tick += delegate
            {
                if (Application.OpenForms.Count == 0)
                    return;
                Form form = Application.OpenForms[Application.OpenForms.Count - 1];
                if (_handled.Add(form))
                {
                    Titles.Add(form.Text);
                    handler(form);
                }
                else if (form.Visible)
                {
                    form.DialogResult = DialogResult.Cancel;
                    form.Close();
                }
            };
            _timer.Start();
        }

        /// <summary>Closes every message box and cancels every dialog.</summary>
        public static User Cancelling()
        {
            return new User(f => { f.DialogResult = DialogResult.Cancel; f.Close(); });
        }

        /// <summary>Finds a control of the form by its name, at any depth.</summary>
        public static T Find<T>(Control parent, string name) where T : Control
        {
            return (T)parent.Controls.Find(name, true)[0];
        }

        public void Dispose()
        {
            _timer.Stop();
            _timer.Dispose();
        }
    }
}
