/*
 * A WPF tree control that shows drives and folders, plus files matching VirtualFolderFilter, and
 * loads each level only when it is expanded. The selected folder or file is watched with a
 * FileSystemWatcher, whose events only raise a flag; a one-second DispatcherTimer later picks up
 * that flag on the UI thread, rebuilds the selected node and raises OnFilesystemChanged. On ticks
 * with no pending change, the timer also checks for drives that were added or removed. Initialize
 * must be called before use, since it builds the drive roots and wires up the watcher and timer
 * handlers.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace FilesystemTree
{
    public partial class FilesystemTreeView : INotifyPropertyChanged
    {
        #region member variables
        /// <summary>
        /// When not empty, only watcher events whose file extension matches one of these entries,
        /// ignoring case, are reported; entries need the leading dot because they are compared with
        /// Path.GetExtension.
        /// </summary>
        private readonly List<string> extensionsToWatch = new List<string>();
        /// <summary>
        /// When not empty, drives and folders are shown only if they lie on the path to one of
        /// these folders or below one of them, as decided by SubPathComparer.
        /// </summary>
        private readonly List<string> includeOnlyFolders = new List<string>();
        private readonly FileSystemWatcher fileWatcher = new FileSystemWatcher();
        private readonly DispatcherTimer fileWatcherHelperTimer = new DispatcherTimer();
        private string selectedPath;
        /// <summary>
        /// Set while a timer tick rebuilds the tree and runs OnFilesystemChanged, so a nested tick
        /// cannot start a second rebuild.
        /// </summary>
        private bool isExecutingFilesystemChanged;
        /// <summary>
        /// Written from watcher callbacks, which run on thread-pool threads, and read and cleared
        /// by the timer on the UI thread.
        /// </summary>
        private bool watchEventOccured;
        private readonly object lockobj = new object();
        #endregion
        #region events
        public event ChangeReport OnSelectedItemChanged;
        public delegate void ChangeReport();

        public event ChangeReport OnFilesystemChanged;
        public delegate void ErrorReport(Exception xcp);
        public event ErrorReport OnError;
        #endregion

        #region properties
        public string SelectedPath
        {
            get { return selectedPath; }
            set
            {
                // SetTreePositionToPath expands the tree down to the path and stores the node's
                // path in selectedPath, which the watcher setup below reads. An empty path or a
                // failed lookup stops watching and raises no PropertyChanged.
                if (string.IsNullOrEmpty(value) || !SetTreePositionToPath(value))
                {
                    fileWatcher.EnableRaisingEvents = false;
                    return;
                }

                var pathExists = false;
                // For a file, the watcher watches its folder, filtered to that one file name.
                if (File.Exists(selectedPath))
                {
                    fileWatcher.Path = Path.GetDirectoryName(selectedPath);
                    fileWatcher.Filter = Path.GetFileName(selectedPath);
                    pathExists = true;
                }
                else if (Directory.Exists(selectedPath))
                {
                    fileWatcher.Path = selectedPath;
                    fileWatcher.Filter = FileWatchFilter;
                    pathExists = true;
                }

                fileWatcher.EnableRaisingEvents = pathExists;
                OnPropertyChanged("SelectedPath");
            }
        }

        public bool IsSelectedPathVirtual
        {
            // True for file nodes, and also when nothing is selected, because Directory.Exists is
            // false for null.
            get { return !Directory.Exists(selectedPath); }
        }

        public string IgnoreChangeOf { get; set; }
        public List<string> ExtensionsToWatch => extensionsToWatch;
        public bool EnableDriveChangeDetection { get; set; }
        public string FileWatchFilter { get; set; }
        public string VirtualFolderFilter { get; set; }

        public List<string> IncludeOnlyFolders => includeOnlyFolders;

        #endregion

        #region Constructor
        public FilesystemTreeView()
        {
            InitializeComponent();

            EnableDriveChangeDetection = true;
            FileWatchFilter = "*.*";
            VirtualFolderFilter = "";
            IgnoreChangeOf = null;
        }
        #endregion

        #region public methods
        /// <summary>
        /// Compares only the length both paths share, ignoring case, so a folder matches its
        /// ancestors and its descendants: "C:\Data" against "C:\" compares "C:\" with "C:\" and is
        /// true, while "C:\Data" against "C:\Other" compares "C:\Data" with "C:\Othe" and is false.
        /// </summary>
        private bool SubPathComparer(string a, string b)
        {
            var length = Math.Min(a.Length, b.Length);
            return string.Equals(a.Substring(0, length), b.Substring(0, length), StringComparison.OrdinalIgnoreCase);
        }
       
        public void Initialize()
        {
            try
            {
                BuildTree();
                // Events start disabled; the watcher is switched on only when SelectedPath points
                // to an existing file or folder, and the timer only when the control is loaded.
                fileWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite;
                fileWatcher.Filter = FileWatchFilter;
                fileWatcher.Created += fileWatcher_EventOccurred;
                fileWatcher.Deleted += fileWatcher_EventOccurred;
                fileWatcher.Changed += fileWatcher_EventOccurred;
                fileWatcher.Renamed += fileWatcher_EventOccurred;
                // Watcher errors go to OnError only if a handler is attached.
                fileWatcher.Error += (s, ev) => { if (OnError != null) OnError(ev.GetException()); };
                fileWatcherHelperTimer.Tick += FileWatcherHelperTimerTick;
                fileWatcherHelperTimer.Interval =  new TimeSpan(0, 0, 1);
                fileWatcher.EnableRaisingEvents = false;
                fileWatcherHelperTimer.IsEnabled = false;
            }
            catch(Exception ex)
            {
                throw new FilesystemTreeException(ex);
            }
        }

        /// <summary>
        /// Replaces the whole extension list with the given entries.
        /// </summary>
        public void SetExtensionToWatch(StringCollection el)
        {
            extensionsToWatch.Clear();
            foreach (string s in el)
                extensionsToWatch.Add(s);
        }
        #endregion

        #region private methods
        private void fileWatcher_EventOccurred(object sender, FileSystemEventArgs e)
        {
            // A change to the path in IgnoreChangeOf, compared by full path and ignoring case, is
            // dropped.
            if (!string.IsNullOrEmpty(IgnoreChangeOf) && string.Equals(e.FullPath, IgnoreChangeOf, StringComparison.OrdinalIgnoreCase))
            {
                // this change occurs only inside me
                return;
            }

            if (extensionsToWatch.Count > 0)
            {
                var ext = Path.GetExtension(e.FullPath);
                if (extensionsToWatch.All(x => !string.Equals(ext, x, StringComparison.OrdinalIgnoreCase)))
                    return;
            }

            // Only a flag is set here; the actual handling waits for the next timer tick on the UI
            // thread.
            WatchEventOccured = true;
        }

        private void BuildTree()
        {
            foreach (string s in Directory.GetLogicalDrives())
            {
                if (includeOnlyFolders.Count > 0 && !includeOnlyFolders.Any(f => SubPathComparer(f, s))  )
                    continue;

                var item = new TreeViewItem {Header = s, Tag = s, FontWeight = FontWeights.Normal};
                // A null child is a placeholder so the node shows an expand arrow; folder_Expanded
                // replaces it with real children on first expansion.
                item.Items.Add(null);
                item.Expanded += folder_Expanded;

                tree.Items.Add(item);
            }
        }

        public void Refresh()
        {
            // Setting SelectedPath to null stops the watcher while the tree is rebuilt; the timer
            // is stopped too, so no tick runs against a half-built tree.
            string path = SelectedPath;
            SelectedPath = null;
            fileWatcherHelperTimer.IsEnabled = false;
            tree.Items.Clear();
            BuildTree();
            fileWatcherHelperTimer.IsEnabled = true;
            
            // The earlier path is restored, expanding the new tree down to it again.
            if (!string.IsNullOrEmpty(path))
                SelectedPath = path;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (fileWatcherHelperTimer.Interval != null)
            {
                // raise event every second
                fileWatcherHelperTimer.IsEnabled = true;    
            }
        }

        private void folder_Expanded(object sender, RoutedEventArgs e)
        {
            var item = (TreeViewItem) sender;
            // A lone null child means the node has not been loaded yet; nodes that have already
            // been loaded are not reloaded here.
            if (item.Items.Count == 1 && item.Items[0] == null)
            {
                BuildItem(item);
            }
        }

        private void BuildItem(TreeViewItem item)
        {
            // Removes the placeholder or the old children, so this method also serves as a reload
            // of the node.
            item.Items.Clear();
            try
            {
                
                foreach (string s in Directory.GetDirectories(item.Tag.ToString()))
                {
                    if (includeOnlyFolders.Count > 0 && !includeOnlyFolders.Any(f => SubPathComparer(f, s)))
                        continue;
                    var subitem = new TreeViewItem
                    {
                        // Get the name of the directory only instead of the full path (For windows only)
                        Header = s.Substring(s.LastIndexOf(Path.DirectorySeparatorChar) + 1),
                        Tag = s,
                        FontWeight = FontWeights.Normal
                    };
                    // Each subfolder gets its own placeholder, so loading goes only one level deep
                    // per expansion.
                    subitem.Items.Add(null);
                    subitem.Expanded += folder_Expanded;

                    item.Items.Add(subitem);
                }
                
                if (!string.IsNullOrEmpty(VirtualFolderFilter))
                {

                    // File nodes get no placeholder and so never expand; their Tag holds the full
                    // file path.
                    foreach (string fileName in Directory.GetFiles(item.Tag.ToString(), VirtualFolderFilter))
                    {
                        var fileItem = new TreeViewItem
                        {
                            // Get the name of the file only instead of the full path
                            Header = Path.GetFileName(fileName),
                            Tag = fileName,
                            FontWeight = FontWeights.Normal
                        };

                        item.Items.Add(fileItem);
                    }
                    
                }
            }
            catch (Exception ex) when (ex is DirectoryNotFoundException || ex is UnauthorizedAccessException)
            {
                // Missing or inaccessible folders are reported and swallowed, leaving the node
                // with whatever children were added before the failure.
                if (OnError != null)
                    OnError(ex);
            }
            catch (Exception ex)
            {
                if(OnError != null)
                    OnError(ex);
                // Any other error is reported and then rethrown to the caller.
                throw;
            }
        }


        /// <summary>
        /// Matches the header text ignoring case. Expanding the match raises folder_Expanded, which
        /// loads its children so the next path segment can be searched.
        /// </summary>
        private static TreeViewItem FindSubItem(ItemCollection items, string h)
        {
            foreach (TreeViewItem item in items)
            {
                if (((string) item.Header).ToLower() == h.ToLower())
                {
                    item.IsExpanded = true;
                    return item;
                }
            }

            return null;
        }

        private bool SetTreePositionToPath(string path)
        {
            try
            {
                // For example "C:\Data\a.txt" gives ["C:", "Data", "a.txt"]. The first part gets
                // the separator back so it matches a drive header such as "C:\". A trailing
                // separator gives an empty last part, which ends the loop.
                string[] h = path.Split(new[] {Path.DirectorySeparatorChar });
                TreeViewItem item =
                    FindSubItem(tree.Items, string.Format("{0}{1}", h[0], Path.DirectorySeparatorChar));
                // A drive that is not in the tree, removed or filtered out, cannot be selected.
                if (item == null)
                    return false;
                
                for (int i = 1; i < h.Length; i++)
                {
                    if (string.IsNullOrEmpty(h[i]))
                        break;

                    item = FindSubItem(item.Items, h[i]);
                    // If a segment is not found, the method reports success without focusing a
                    // node or changing selectedPath, so the caller keeps the previous
                    // selectedPath.
                    if (item == null)
                        return true;
                }

                item.Focus();
                selectedPath = item.Tag.ToString();
            }
            catch (DirectoryNotFoundException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }

            return true;
        }

        private void TreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            var item = (TreeViewItem)((TreeView)sender).SelectedItem;
            if (item == null)
                return;

            // Goes through the setter, so the watcher follows the newly selected node before
            // listeners are told.
            SelectedPath = item.Tag.ToString();
            if(OnSelectedItemChanged != null)
                OnSelectedItemChanged();
        }

        private void HandleDriveLetterChanges()
        {
            try
            {
                var drives = Directory.GetLogicalDrives().ToList();
                var removeThisItem = new List<TreeViewItem>();

                foreach (TreeViewItem item in tree.Items)
                {
                    // Drives still present are crossed off the list, so only new drives remain for
                    // the loop further down; tree roots whose drive is gone are removed.
                    if (drives.Contains(item.Header))
                    {
                        drives.Remove(item.Header.ToString());
                    }
                    else
                        removeThisItem.Add(item);
                }

                foreach (TreeViewItem item in removeThisItem)
                    tree.Items.Remove(item);

                foreach (var drive in drives)
                {
                    if (includeOnlyFolders.Count > 0 && !includeOnlyFolders.Any(f => SubPathComparer(f, drive)))
                        continue;
                    var item = new TreeViewItem { Header = drive, Tag = drive, FontWeight = FontWeights.Normal };
                    item.Items.Add(null);
                    item.Expanded += folder_Expanded;

                    tree.Items.Add(item);
                }
            }
            catch (Exception ex)
            {
                if (OnError != null)
                    OnError(ex);
            }
        }

        private void FileWatcherHelperTimerTick(object sender, EventArgs e)
        {
            if (OnFilesystemChanged != null && WatchEventOccured && !isExecutingFilesystemChanged)
            {
                isExecutingFilesystemChanged = true;
                // The flag is cleared before rebuilding, so changes that happen during the rebuild
                // are handled on a later tick.
                WatchEventOccured = false;
                // Rebuilding replaces the selected node's children and collapses every expanded
                // branch below it. A selected file has no children to rebuild.
                if (!IsSelectedPathVirtual)
                    BuildItem((TreeViewItem)tree.SelectedItem);
                OnFilesystemChanged();
                isExecutingFilesystemChanged = false;
            }
            else
            {
                // Drive detection runs only on ticks that handle no file change.
                if (EnableDriveChangeDetection)
                {
                    ++driveWatchCounter;
                    // The counter starts at 1 and goes back to 1, so the check runs on every
                    // fourth such tick: 2, 3, 4, then 5, at about four seconds.
                    if (driveWatchCounter%5 == 0)
                    {
                        HandleDriveLetterChanges();
                        driveWatchCounter = 1;
                    }
                }
            }
        }

        int driveWatchCounter = 1;
        private bool WatchEventOccured
        {
            get { return watchEventOccured; }
            // Writes take the lock, since watcher callbacks set this value from other threads.
            set { lock (lockobj) { watchEventOccured = value; } }
        }
        #endregion

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // Both the watcher and the timer stop when the control unloads; the timer starts again
            // on the next Loaded event.
            fileWatcher.EnableRaisingEvents = false;
            fileWatcherHelperTimer.IsEnabled = false;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged(string info)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(info));
        }

        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            // The context-menu action rebuilds the whole tree and keeps the current selection.
            Refresh();
        }
    }
}
