using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Entity;
using System.Linq;
using System.Windows;
using BBCSharp;

namespace mp3Manager
{
    /// <summary>
    /// The folder tree of the watched folders on the left, the library files of the selection on
    /// the right, and a menu that opens the other windows.
    /// </summary>
    public partial class MainWindow
    {
        private readonly DirectoryList directories = new DirectoryList();
        private readonly BackgroundWorker syncWorker = new BackgroundWorker { WorkerReportsProgress = true, WorkerSupportsCancellation = true };

        /// <summary>
        /// The query behind the files on the right, run again by Reload.
        /// </summary>
        private Func<IQueryable<File>> shownFiles = () => Enumerable.Empty<File>().AsQueryable();

        public MainWindow()
        {
            InitializeComponent();
            directories.Load();
            syncWorker.DoWork += syncWorker_DoWork;
            // BackgroundWorker raises ProgressChanged on the thread that started it, here the UI
            // thread, so the status can be set directly.
            syncWorker.ProgressChanged += (s, e) => status.Text = $"Synchronizing: new {e.UserState} found";
            syncWorker.RunWorkerCompleted += syncWorker_RunWorkerCompleted;

            // The folders must be loaded and the handlers attached before Initialize.
            tree.IncludeOnlyFolders.AddRange(directories);
            tree.VirtualFolderFilter = "*.mp3";
            tree.ExtensionsToWatch.Add(".mp3");
            tree.OnSelectedItemChanged += tree_OnSelectedItemChanged;
            // A change reported while a scan is running does not start a second scan.
            tree.OnFilesystemChanged += Synchronize;
            tree.OnError += Alerts.Error;
            tree.Initialize();
        }

        private void Synchronize()
        {
            // RunWorkerAsync throws when the worker is busy, so a request made during a scan is
            // dropped.
            if (syncWorker.IsBusy)
            {
                return;
            }
            status.Text = "Synchronizing...";
            syncWorker.RunWorkerAsync();
        }

        /// <summary>
        /// Runs on a worker thread, so it uses a context of its own.
        /// </summary>
        private void syncWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            using (var mp3Ent = new mp3ManagerEntities())
            using (var walker = new DirectoryWalker(syncWorker, mp3Ent, directories))
            {
                walker.Synchronize();
                e.Result = walker.SyncErrors;
                // Setting Cancel makes RunWorkerCompleted report Cancelled.
                e.Cancel = syncWorker.CancellationPending;
            }
        }

        private void syncWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Directories may have been deleted.
            mp3ManagerEntities.ClearDirCache();
            // The cache is cleared before this check, so a failed scan resets it as well.
            if (e.Error != null)
            {
                status.Text = "Synchronization failed";
                Alerts.Error(e.Error);
                return;
            }
            status.Text = e.Cancelled ? "Synchronization cancelled" : "Synchronized";
            // Cancelled is tested first because reading Result after a cancelled run throws.
            if (!e.Cancelled && !string.IsNullOrEmpty((string)e.Result))
            {
                Alerts.Warning("Files that could not be read:" + e.Result);
            }
            Reload();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // The scan is only asked to stop, and closing does not wait for it.
            syncWorker.CancelAsync();
        }

        private void tree_OnSelectedItemChanged()
        {
            var path = tree.SelectedPath;
            // A virtual path is a single .mp3 node, so at most one file is shown.
            if (tree.IsSelectedPathVirtual)
            {
                Show(() =>
                {
                    // The lookup runs inside the query function, so every Reload looks the file up
                    // again; a null id matches no row.
                    var id = App.Mp3Ent.FindFile(path)?.Id;
                    return App.Mp3Ent.Files.Where(x => x.Id == id);
                });
            }
            else
            {
                Show(() =>
                {
                    // An unknown folder gives null, which becomes an empty list so the query
                    // returns no files.
                    var ids = App.Mp3Ent.GetSubdirIds(path) ?? new List<long>();
                    return App.Mp3Ent.Files.Where(x => ids.Contains(x.Directory_id)).OrderBy(x => x.Directory_id).ThenBy(x => x.Name);
                });
            }
        }

        private void Show(Func<IQueryable<File>> files)
        {
            shownFiles = files;
            Reload();
        }

        /// <summary>
        /// Reads the files again, untracked, so changes saved by other contexts are shown.
        /// </summary>
        private void Reload()
        {
            // The rows are loaded with ToList before being wrapped, because LINQ to Entities
            // cannot build CheckedFile from a constructor with arguments. The check marks reset on
            // every Reload.
            fileList.ItemsSource = shownFiles().AsNoTracking().ToList().Select(x => new CheckedFile(x)).ToList();
        }

        private CheckedFile SelectedFile()
        {
            var f = fileList.SelectedItem as CheckedFile;
            if (f == null)
            {
                Alerts.Warning("No file is selected");
            }
            return f;
        }

        private List<CheckedFile> CheckedFiles()
        {
            return fileList.Items.Cast<CheckedFile>().Where(x => x.IsChecked).ToList();
        }

        private List SelectList()
        {
            var selector = new ListSelector { Owner = this };
            // ShowDialog returns a bool?, and only true counts as confirmed.
            return selector.ShowDialog() == true ? selector.CrtList : null;
        }

        private void synchronize_Click(object sender, RoutedEventArgs e)
        {
            Synchronize();
        }

        private void folders_Click(object sender, RoutedEventArgs e)
        {
            if (new EditDirectoryList(directories) { Owner = this }.ShowDialog() != true)
            {
                return;
            }
            // The scan adds the files of new folders and drops those of removed ones.
            Synchronize();
            tree.IncludeOnlyFolders.Clear();
            tree.IncludeOnlyFolders.AddRange(directories);
            tree.Refresh();
        }

        private void properties_Click(object sender, RoutedEventArgs e)
        {
            var f = SelectedFile();
            if (f != null && new EditFileProperties(App.Mp3Ent, f.Id) { Owner = this }.ShowDialog() == true)
            {
                Reload();
            }
        }

        private void id3Tags_Click(object sender, RoutedEventArgs e)
        {
            var f = SelectedFile();
            if (f == null)
            {
                return;
            }
            // The file is written by the dialog; the tree should not report that as a change.
            tree.IgnoreChangeOf = f.FullPath;
            try
            {
                if (new EditId3Tags(App.Mp3Ent, f.Id) { Owner = this }.ShowDialog() == true)
                {
                    Reload();
                }
            }
            finally
            {
                // The file is watched again even if the dialog throws.
                tree.IgnoreChangeOf = null;
            }
        }

        private void info_Click(object sender, RoutedEventArgs e)
        {
            var f = SelectedFile();
            if (f != null)
            {
                Alerts.Info(f.Info);
            }
        }

        private void editChecked_Click(object sender, RoutedEventArgs e)
        {
            var ids = CheckedFiles().Select(x => x.Id).ToList();
            if (ids.Count == 0)
            {
                Alerts.Warning("No file is checked");
                return;
            }
            if (new EditListProperties(ids) { Owner = this }.ShowDialog() == true)
            {
                Reload();
            }
        }

        private void lists_Click(object sender, RoutedEventArgs e)
        {
            var editor = new ListEditor(CheckedFiles()) { Owner = this };
            editor.ShowDialog();
            if (editor.ListChanged)
            {
                Reload();
            }
        }

        private void cloneList_Click(object sender, RoutedEventArgs e)
        {
            var list = SelectList();
            if (list != null)
            {
                // ClonePlaylist returns the name given to the copy.
                Alerts.Info($"'{list.Name}' cloned as '{App.Mp3Ent.ClonePlaylist(list.Id)}'");
            }
        }

        private void showArtist_Click(object sender, RoutedEventArgs e)
        {
            var artists = new ArtistList { Owner = this };
            if (artists.ShowDialog() == true)
            {
                // The artist is copied to a local, so later Reloads keep using the value chosen
                // here.
                var artist = artists.Current;
                Show(() => App.Mp3Ent.Files.Where(x => x.Artist == artist).OrderBy(x => x.Title));
            }
        }

        private void showList_Click(object sender, RoutedEventArgs e)
        {
            var list = SelectList();
            if (list != null)
            {
                Show(() => App.Mp3Ent.File_list_map.Where(x => x.List_id == list.Id).OrderBy(x => x.Position).Select(x => x.File));
            }
        }

        private void Play(Player player)
        {
            // Changes the player makes to file properties refresh the list.
            player.PropChanged += Reload;
            player.Show();
        }

        private void playSelected_Click(object sender, RoutedEventArgs e)
        {
            var f = SelectedFile();
            if (f != null)
            {
                // The player gets an untracked copy, so the shared App.Mp3Ent context does not
                // track it.
                Play(new Player(App.Mp3Ent.Files.AsNoTracking().Single(x => x.Id == f.Id)));
            }
        }

        private void playList_Click(object sender, RoutedEventArgs e)
        {
            var list = SelectList();
            if (list != null)
            {
                Play(new Player(list.Id));
            }
        }

        private void playLastList_Click(object sender, RoutedEventArgs e)
        {
            Play(new Player(Properties.Settings.Default.LastPlayedListId));
        }

        private void tags_Click(object sender, RoutedEventArgs e)
        {
            new TagManager { Owner = this }.ShowDialog();
        }

        private void statistics_Click(object sender, RoutedEventArgs e)
        {
            new Statistics { Owner = this }.ShowDialog();
        }

        private void toDel_Click(object sender, RoutedEventArgs e)
        {
            var toDel = new ToDelManager { Owner = this };
            toDel.ShowDialog();
            if (toDel.Changes)
            {
                Reload();
            }
        }
    }
}
