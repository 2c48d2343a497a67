/*
 * Manages the program's named song lists, which are stored through the shared Entity Framework
 * context App.Mp3Ent. The window can create, rename, delete, clear and reorder lists, add, replace
 * or remove the files checked in the caller, copy a list's files to a folder on a background task,
 * write an m3u playlist, and import files from a folder or a playlist by finding them in the
 * database. CrtList is the state that nearly every handler reads and changes. ActualizeList
 * reloads the lists and picks CrtList. SetOrder supplies the file order for copying, playlist
 * export and reordering. Settings remember the last edited list and the last used folders between
 * sessions.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data.Entity;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using BBCSharp;
using Forms = System.Windows.Forms;
using io = System.IO;

namespace mp3Manager
{
  public partial class ListEditor:INotifyPropertyChanged
  {
    /// <summary>
    /// Filled once in the constructor as an array, so the repeated Any, Count and foreach calls
    /// below never enumerate the caller's sequence again.
    /// </summary>
    private readonly IEnumerable<File> checkedFiles;
    /// <summary>
    /// Non-special lists sorted by name, replaced as a whole by ActualizeList; since it is a plain
    /// List, raising "ListList" is what makes the bound view reload it.
    /// </summary>
    private List<List> list;
    private List crtList;
    public List <List> ListList => list;

    /// <summary>
    /// Handlers also raise "CrtList" after changing the current list's file maps, so that bindings
    /// read the same object again.
    /// </summary>
    public List CrtList
    {
      get => crtList;
      set
      {
        crtList = value;
        OnPropertyChanged("CrtList");
      }
    }

    /// <summary>
    /// Set by every ActualizeList call, including the one in the constructor, and never reset here,
    /// so it is true once the window exists.
    /// </summary>
    public bool ListChanged { get; private set; }

    /// <summary>
    /// Holds every copy task started by copy_Click, so that Window_Closing can find the running
    /// ones and wait for them.
    /// </summary>
    private readonly List<Task> taskList = new List<Task>();

    /// <summary>
    /// One source shared by all copy tasks; Window_Closing cancels it and disposes it once the
    /// tasks have ended.
    /// </summary>
    private readonly CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();

    public ListEditor(IEnumerable<File> checkedFiles)
    {
      InitializeComponent();
      // An array is used as it is; any other sequence is materialized with ToArray.
      this.checkedFiles = checkedFiles as File[] ?? checkedFiles.ToArray();
      DataContext = this;
      ActualizeList();
      // The panel of operations on checked files is hidden when the caller passed no files.
      checkedOps.Visibility = this.checkedFiles.Any() ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ActualizeList(bool setCrt = true)
    {
      list = App.Mp3Ent.Lists.Where(x => !x.Is_special).OrderBy(x => x.Name).ToList();
      OnPropertyChanged("ListList");
      // Cleared first, so an entity from the earlier query is never kept; with setCrt false the
      // caller has to assign CrtList itself.
      CrtList = null;
      if (setCrt)
      {
        if (!string.IsNullOrEmpty(Properties.Settings.Default.LastEditedList))
        {
          // Restores the list whose name Window_Closing saved, comparing names without regard to
          // case.
          CrtList = list.FirstOrDefault(x => string.Equals(x.Name, Properties.Settings.Default.LastEditedList, StringComparison.CurrentCultureIgnoreCase));
        }
        // Falls back to the first list by name; with no lists at all CrtList stays null.
        if (CrtList == null && list.Count > 0 )
        {
          CrtList = list[0];
        }
      }
      ListChanged = true;
    }

    private void addNewList_Click(object sender,RoutedEventArgs e)
    {
      if (newListName.Text == "")
      {
        Alerts.Error("A list must have a name");
        newListName.Focus();
        return;
      }

      // The database check covers special lists too and ignores case, so "Rock" is refused when
      // "rock" exists.
      if (App.Mp3Ent.Lists.Any(x => x.Name.ToLower() == newListName.Text.ToLower()))
      {
        Alerts.Error("List already defined");
        newListName.Focus();
        return;
      }

      App.Mp3Ent.Lists.Add(new List
      {
        Name = newListName.Text,
        Created_date = DateTime.Now,
        Changed_date = DateTime.Now
      });
      App.Mp3Ent.SaveChanges();
      ActualizeList(false);
      OnPropertyChanged("ListList");
      // The new list is picked up again by its exact name; the duplicate check above means only
      // one list can carry that name.
      CrtList = App.Mp3Ent.Lists.Single(x => x.Name == newListName.Text);
      newListName.Text = "";
    }

    /// <summary>
    /// The save button stays disabled until a key is released in the comment box (comment_Keyup).
    /// </summary>
    private void Window_Loaded(object sender, RoutedEventArgs e) => saveComment.IsEnabled = false;

    public event PropertyChangedEventHandler PropertyChanged;
    private void OnPropertyChanged(string info) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(info));

    private void saveComment_Click(object sender, RoutedEventArgs e)
    {
      // SaveChanges commits every pending change in the shared context, not only the comment text.
      App.Mp3Ent.SaveChanges();
      saveComment.IsEnabled = false;
    }

    private void copy_Click(object sender, RoutedEventArgs e)
    {
      if (CrtList == null || !CrtList.File_list_map.Any())
      {
        Alerts.Error("Empty list");
        return;
      }
      using (var fd = new Forms.FolderBrowserDialog())
      {
        fd.ShowNewFolderButton = true;
        fd.RootFolder = Environment.SpecialFolder.MyComputer;
        if (!string.IsNullOrEmpty(Properties.Settings.Default.LastCopyDir))
        {
          fd.SelectedPath = Properties.Settings.Default.LastCopyDir;
        }
        if (fd.ShowDialog() != Forms.DialogResult.OK)
        {
          return;
        }
        Properties.Settings.Default.LastCopyDir = fd.SelectedPath;
        Properties.Settings.Default.Save();
      }
      // The ids and their order are taken on the UI thread, because SetOrder reads the radio
      // buttons and App.Mp3Ent; the task only gets plain ids.
      var fileIdList = SetOrder(CrtList.Id).Select(x => x.Id).ToArray();
      var overwrite = overwriteFiles.IsChecked.GetValueOrDefault();
      int max = CrtList.File_list_map.Count;
      var task = new Task(() =>
      {
        var cancel = false;
        var ok = 0;
        // Auto is false, so progress only moves on each wait++; the cancel button sets the local
        // flag that is checked before each file.
        var wait = new Wait{ Auto = false, CanBeCancelled = true, Max = max };
        wait.CancelRequest += () => { cancel = true; };
        wait.Start();
        // The task opens its own context instead of using App.Mp3Ent, because an Entity Framework
        // context must not be shared across threads.
        using (var db = new mp3ManagerEntities())
        {
          // The width of the number prefix follows the digit count of max; with 120 files the
          // format is "{0:D3}_{1}", which gives "007_song.mp3".
          var format = string.Format("{{0:D{0}}}_{{1}}", max.ToString().Length);
          foreach (var fid in fileIdList)
          {
            var f = db.Files.SingleOrDefault(x => x.Id == fid);
            // When a file id is no longer in the database, the copy ends here without the summary
            // message.
            if (f == null)
            {
              wait.Stop();
              return;
            }

            // Cancelling from the progress dialog and cancelling from Window_Closing both end the
            // loop between two files.
            if (cancel || cancellationTokenSource.Token.IsCancellationRequested)
            {
              wait.Stop();
              Alerts.Warning($"Operation interrupted, {ok} of {max} files was copied");
              return;
            }
            try
            {
              string source = f.FullPath;
              // The prefix uses ok+1, so numbers count copied files only: if the second file is
              // skipped, the third becomes 002.
              var filename = Properties.Settings.Default.PrefixFilenamesOnCopy
                ? string.Format(format, ok+1, f.Name)
                : f.Name;
              var target = io.Path.Combine(Properties.Settings.Default.LastCopyDir, filename);
              // With overwrite off, an existing target is left alone and is not counted in ok.
              if (overwrite || !io.File.Exists(target))
              {
                io.File.Copy(source, target, overwrite);
                ok++;
              }
            }
            catch (Exception ex)
            {
              // Answering no ends the loop, but the summary below is still shown.
              if (!Alerts.Ask($"Error copying file {f.FullPath}: {ex.Message}{Environment.NewLine}Continue?"))
              {
                break;
              }

            }
            // Progress moves for copied, skipped and failed files alike.
            wait++;
          }
        }
        wait.Stop();
        Alerts.Info($"{ok} files copied to {Properties.Settings.Default.LastCopyDir}");
      }, cancellationTokenSource.Token);
      taskList.Add(task);
      task.Start();
    }

    private void toplaylist_Click(object sender, RoutedEventArgs e)
    {
      if (CrtList == null || !CrtList.File_list_map.Any())
      {
        Alerts.Error("Empty list");
        return;
      }

      string savedfile;
      using (var sfd = new Forms.SaveFileDialog())
      {
        sfd.AddExtension = true;
        sfd.CheckPathExists = true;
        sfd.DefaultExt = "m3u";
        sfd.Filter = "Playlists|*.m3u|All files|*.*";
        sfd.OverwritePrompt = true;
        sfd.ValidateNames = true;
        if (!string.IsNullOrEmpty(Properties.Settings.Default.LastPLaylistDir))
        {
          sfd.InitialDirectory = Properties.Settings.Default.LastPLaylistDir;
        }

        if (sfd.ShowDialog() != Forms.DialogResult.OK)
        {
          return;
        }
        savedfile = sfd.FileName;
        // Only the folder is remembered; the dialog opens there next time, and the import dialog
        // does too.
        Properties.Settings.Default.LastPLaylistDir = io.Path.GetDirectoryName(sfd.FileName);
        Properties.Settings.Default.Save();
      }
      var plistfiles = SetOrder(CrtList.Id);
      try
      {
        using (var sw = new io.StreamWriter(savedfile, false, PlaylistEncoding))
        {
          foreach (var item in plistfiles)
          {
            // Writes one entry per line, either the bare name or the full path, depending on the
            // FilenameOnlyInPlaylist setting.
            sw.WriteLine(Properties.Settings.Default.FilenameOnlyInPlaylist ? item.Name : item.FullPath);
          }
        }
        Alerts.Info($"{savedfile} was written");
      }
      catch (Exception ex)
      {
        Alerts.Error(ex);
      }
    }

    /// <summary>
    /// Playlists are written, and read back, in UTF-8 or else in Windows code page 1252.
    /// </summary>
    private static Encoding PlaylistEncoding => Properties.Settings.Default.GenerateUtf8Playlist ? Encoding.UTF8 : Encoding.GetEncoding(1252);

    /// <summary>
    /// Takes the first checked ordering option in this fixed sequence and falls back to most
    /// recently listened when none of them is checked. Only the playlist option uses the stored
    /// Position. The path option loads the files with ToList and sorts them in memory. The random
    /// option orders by a new Guid each time the query runs. Every other branch returns a query
    /// that runs again each time it is enumerated.
    /// </summary>
    private IEnumerable<File> SetOrder(long listId) => orderbyplaylist.IsChecked.GetValueOrDefault()
      ? App.Mp3Ent.File_list_map.Where(x => x.List_id == listId).OrderBy(x => x.Position).Select(x => x.File)
      : orderbyname.IsChecked.GetValueOrDefault()
        ? App.Mp3Ent.File_list_map.Where(x => x.List_id == listId).Select(x => x.File).OrderBy(x => x.Name)
        : orderbypath.IsChecked.GetValueOrDefault()
          ? (IEnumerable<File>)App.Mp3Ent.File_list_map.Where(x => x.List_id == listId).Select(x => x.File).ToList().OrderBy(x => x.FullPath)
          : orderbyauthtitle.IsChecked.GetValueOrDefault()
            ? App.Mp3Ent.File_list_map.Where(x => x.List_id == listId).Select(x => x.File).OrderBy(x => x.Artist).ThenBy(x => x.Title)
            : orderbyauthalbumtrack.IsChecked.GetValueOrDefault()
              ? App.Mp3Ent.File_list_map.Where(x => x.List_id == listId).Select(x => x.File).OrderBy(x => x.Artist).ThenBy(x => x.Album).ThenBy(x => x.Track)
              : orderbyrandom.IsChecked.GetValueOrDefault()
                ? App.Mp3Ent.File_list_map.Where(x => x.List_id == listId).Select(x => x.File).OrderBy(x => Guid.NewGuid())
                : orderbyrating.IsChecked.GetValueOrDefault()
                  ? App.Mp3Ent.File_list_map.Where(x => x.List_id == listId).Select(x => x.File).OrderByDescending(x => x.Rating).ThenBy(x => x.Artist).ThenBy(x => x.Title)
                  : App.Mp3Ent.File_list_map.Where(x => x.List_id == listId).Select(x => x.File).OrderByDescending(x => x.Last_listened).ThenBy(x => x.Artist).ThenBy(x => x.Title);

    private void clear_Click(object sender, RoutedEventArgs e)
    {
      if (CrtList == null || !CrtList.File_list_map.Any())
      {
        Alerts.Error("Empty list");
        return;
      }
      if (!Alerts.Ask($"Do you really want to clear '{CrtList.Name}'?"))
        return;
      // The list no longer holds any file, so the pointer to the last played file is cleared with
      // it.
      CrtList.File_list_map.Clear();
      CrtList.Changed_date = DateTime.Now;
      CrtList.Last_played_file_id = null;
      App.Mp3Ent.SaveChanges();
      OnPropertyChanged("CrtList");
    }

    private void delete_Click(object sender, RoutedEventArgs e)
    {
      if (CrtList == null)
      {
        Alerts.Error("No list selected");
        return;
      }
      if (!Alerts.Ask($"Do you really want to delete '{CrtList.Name}'?"))
        return;
      App.Mp3Ent.Lists.Remove(CrtList);
      App.Mp3Ent.SaveChanges();
      // With setCrt left true, the selection goes back to the last edited list or to the first
      // list.
      ActualizeList();
    }

    private void addListToExisting_Click(object sender, RoutedEventArgs e)
    {
      if (CrtList == null)
      {
        Alerts.Error("No list selected");
        return;
      }
      if (!checkedFiles.Any())
      {
        Alerts.Error("No items to add");
        return;
      }
      var count = checkedFiles.Count();
      Wait wait = null;
      // The progress dialog is shown only when the count reaches the SetPropertiesWaitDlgLimit
      // setting; below that the work runs without it.
      if (count >= Properties.Settings.Default.SetPropertiesWaitDlgLimit)
      {
        wait = new Wait{ Max = count };
        wait.Start();
      }
      var added = 0;
      foreach (var f in checkedFiles)
      {
        // A file that is already mapped, or that appears twice among the checked files, is added
        // once.
        if (CrtList.File_list_map.All(x => x.File_id != f.Id))
        {
          // New entries take the current count as their Position, so a list with 3 entries gets 3,
          // 4 and so on after its 0-based positions.
          CrtList.File_list_map.Add(new File_list_map {File_id = f.Id, List_id = CrtList.Id, Position = CrtList.File_list_map.Count});
          added++;
        }
        if (wait != null)
          wait++;
      }
      CrtList.Changed_date = DateTime.Now;
      App.Mp3Ent.SaveChanges();
      OnPropertyChanged("CrtList");
      wait?.Stop();
      Alerts.Info($"{added} files added to {CrtList.Name}");
    }

    private void overwriteLists_Click(object sender, RoutedEventArgs e)
    {
      if (CrtList == null)
      {
        Alerts.Error("No list selected");
        return;
      }
      // Going on with no checked files leaves the list empty.
      if (!checkedFiles.Any() && !Alerts.Ask("List will be emptied, do you want to continue?"))
        return;
      var count = checkedFiles.Count();
      Wait wait = null;
      if (count >= Properties.Settings.Default.SetPropertiesWaitDlgLimit)
      {
        wait = new Wait{ Max = count };
        wait.Start();
      }
      var added = 0;
      // The list is emptied first, so the checked files get new positions starting at 0.
      CrtList.File_list_map.Clear();
      foreach (var f in checkedFiles)
      {
        if (CrtList.File_list_map.All(x => x.File_id != f.Id))
        {
          CrtList.File_list_map.Add(new File_list_map {File_id = f.Id, List_id = CrtList.Id, Position = CrtList.File_list_map.Count});
          added++;
        }
        if (wait != null)
          wait++;
      }
      CrtList.Changed_date = DateTime.Now;
      CrtList.Last_played_file_id = null;
      App.Mp3Ent.SaveChanges();
      OnPropertyChanged("CrtList");
      wait?.Stop();
      Alerts.Info($"{added} files in {CrtList.Name}");
    }

    private void removeLists_Click(object sender, RoutedEventArgs e)
    {
      if (CrtList == null)
      {
        Alerts.Error("No list selected");
        return;
      }
      if (!checkedFiles.Any())
      {
        Alerts.Error("No items to remove");
        return;
      }
      var count = checkedFiles.Count();
      Wait wait = null;
      if(count >= Properties.Settings.Default.SetPropertiesWaitDlgLimit)
      {
        wait = new Wait{ Max = count };
        wait.Start();
      }
      var removed = 0;
      foreach (var f in checkedFiles)
      {
        if (CrtList.File_list_map.Any(x => x.File_id == f.Id))
        {
          // Finds the mapping entity in the context by file and list; Single expects exactly one
          // mapping per file and list, which the add paths keep by skipping files already present.
          CrtList.File_list_map.Remove(App.Mp3Ent.File_list_map.Single(x => x.File_id == f.Id && x.List_id == CrtList.Id));
          removed++;
        }
        // The last played pointer is cleared when it names one of the checked files; the remaining
        // positions are not renumbered, and sorting by Position still works with gaps.
        if(CrtList.Last_played_file_id!=null && CrtList.Last_played_file_id == f.Id)
        {
          CrtList.Last_played_file_id = null;
        }
        if (wait != null)
          wait++;
      }
      CrtList.Changed_date = DateTime.Now;
      App.Mp3Ent.SaveChanges();
      OnPropertyChanged("CrtList");
      wait?.Stop();
      Alerts.Info($"{removed} files removed from {CrtList.Name}");
    }

    private void close_Click(object sender, RoutedEventArgs e) => Close();

    private void comment_Keyup(object sender, KeyEventArgs e) => saveComment.IsEnabled = true;

    private void deleteempty_Click(object sender, RoutedEventArgs e)
    {
      if (!Alerts.Ask("Do you really want to delete all empty lists?"))
      {
        return;
      }
      var deleted = 0;
      // This query has no Is_special filter, so empty special lists are removed as well.
      foreach (var l in App.Mp3Ent.Lists.Where(x => x.File_list_map.Count == 0))
      {
        App.Mp3Ent.Lists.Remove(l);
        deleted++;
      }
      // SaveChanges runs only when at least one list was removed.
      if (deleted > 0)
      {
        App.Mp3Ent.SaveChanges();
        Alerts.Info($"{deleted} list(s) deleted");
      }
      else
      {
        Alerts.Warning("No empty list found");
      }
      ActualizeList();
    }

    private void contents_Click(object sender, RoutedEventArgs e)
    {
      if(CrtList == null)
      {
        Alerts.Error("No list to view");
        return;
      }
      if(CrtList.Count==0)
      {
        Alerts.Info("Empty list");
        return;
      }
      // The files are loaded without tracking, in Position order; the dialog works on this
      // collection, and its final order is written back only when the dialog reports a change.
      var d = new ObservableCollection<File>(App.Mp3Ent.File_list_map.Where(x=>x.List_id == CrtList.Id).OrderBy(x=>x.Position).Select(x=>x.File).AsNoTracking());
      var playlist = new Playlist(d) { Owner = this };
      playlist.ShowDialog();
      if(playlist.PlaylistChanged)
      {
        App.Mp3Ent.ReorderList(CrtList.Id, d);
      }
    }

    private void Window_Closing(object sender, CancelEventArgs e)
    {
      // Tasks are asked for their state here; a copy task that has ended no longer blocks closing.
      if (taskList.Count > 0 && taskList.Any(x => x.Status == TaskStatus.Running))
      {
        if (Alerts.Ask("There is at least one background task running, do you want to cancel it?"))
        {
          // Each task checks the token between files, so each Wait returns after the file in
          // progress is done.
          cancellationTokenSource.Cancel();
          foreach (var task in taskList)
            task.Wait();
        }
        else
        {
          // Closing is refused and the tasks go on running.
          e.Cancel = true;
          return;
        }
      }
      // Stores null when no list is selected, so the next window falls back to the first list.
      Properties.Settings.Default.LastEditedList = CrtList?.Name;
      Properties.Settings.Default.Save();
      // Disposed only after every task has been waited on, or when no task was running.
      cancellationTokenSource.Dispose();
    }

    private void rename_Click(object sender, RoutedEventArgs e)
    {
      if (CrtList == null)
      {
        Alerts.Error("No list selected");
        return;
      }
      if (string.IsNullOrEmpty(newName.Text))
      {
        Alerts.Error("List name can not be empty");
        return;
      }
      if (CrtList.Name == newName.Text)
      {
        Alerts.Error("List name doesn't changed");
        return;
      }
      // This comparison is exact, unlike the check in addNewList, which ignores case.
      if (App.Mp3Ent.Lists.Count(x => x.Name == newName.Text) > 0)
      {
        Alerts.Error($"List named '{newName.Text}' already exists");
        return;
      }
      CrtList.Name = newName.Text;
      App.Mp3Ent.SaveChanges();
      ActualizeList(false);
      // Special lists are left out, so the non-special list just renamed is the one selected.
      CrtList = App.Mp3Ent.Lists.Single(x => x.Name == newName.Text && !x.Is_special);
      renameExpander.IsExpanded = false;
    }

    private void Expander_Expanded(object sender, RoutedEventArgs e)
    {
      if (CrtList == null)
      {
        return;
      }
      // The rename box starts with the current name.
      newName.Text = CrtList.Name;
      newName.Focus();
    }

    private void reorderlist_Click(object sender, RoutedEventArgs e)
    {
      if (CrtList == null || !CrtList.File_list_map.Any())
      {
        Alerts.Error("Empty list");
        return;
      }
      // Ordering by playlist would just read back the stored positions, so it is refused.
      if (orderbyplaylist.IsChecked.GetValueOrDefault())
      {
        Alerts.Error("Invalid ordering option");
        return;
      }
      if (!Alerts.Ask($"Do you really want to reorder '{CrtList.Name}'?"))
        return;
      var count = CrtList.File_list_map.Count;
      Wait wait = null;
      if (count >= Properties.Settings.Default.SetPropertiesWaitDlgLimit)
      {
        wait = new Wait{ Max = count, CanBeCancelled = false };
        wait.Start();
      }
      // The order comes from SetOrder; positions are then numbered 0, 1, 2 in that order.
      var reordered = SetOrder(CrtList.Id);
      var pos = 0;
      foreach (var item in reordered)
      {
        // Single expects exactly one mapping for each file in the list.
        CrtList.File_list_map.Single(y => y.File_id == item.Id).Position = pos++;
        if (wait != null)
          wait++;
      }
      App.Mp3Ent.SaveChanges();
      wait?.Stop();
      Alerts.Info($"'{CrtList.Name}' successfully reordered");
    }

    private void importFromDir_Click(object sender, RoutedEventArgs e)
    {
      if (CrtList == null)
      {
        Alerts.Error("No list selected");
        return;
      }
      string dir;
      using (var fd = new Forms.FolderBrowserDialog())
      {
        if (fd.ShowDialog() != Forms.DialogResult.OK)
        {
          return;
        }
        dir = fd.SelectedPath;
      }
      // EnumerateFiles is lazy, and Import both counts the sequence and walks it, so the folder is
      // read twice.
      Import(io.Directory.EnumerateFiles(dir, "*.mp3", recursiveDirImport.IsChecked.GetValueOrDefault() ? io.SearchOption.AllDirectories : io.SearchOption.TopDirectoryOnly));
    }

    private void importFromPlaylist_Click(object sender, RoutedEventArgs e)
    {
      if (CrtList == null)
      {
        Alerts.Error("No list selected");
        return;
      }

      var listFiles = new List<string>();
      using (var ofd = new Forms.OpenFileDialog{
        AddExtension = true,
        DefaultExt = "m3u",
        Filter = "Playlists|*.m3u|All files|*.*",
        CheckFileExists = true,
      })
      {
        if (!string.IsNullOrEmpty(Properties.Settings.Default.LastPLaylistDir))
        {
          ofd.InitialDirectory = Properties.Settings.Default.LastPLaylistDir;
        }

        if (ofd.ShowDialog() != Forms.DialogResult.OK)
          return;
        try
        {
          // Read in the encoding the playlists are written in; a byte order mark still wins.
          using (var sr = new io.StreamReader(ofd.FileName, PlaylistEncoding))
          {
            while (!sr.EndOfStream)
            {
              // The first empty line ends reading, so entries after a blank line are ignored.
              var s = sr.ReadLine()?.Trim();
              if (string.IsNullOrEmpty(s))
              {
                break;
              }

              if(s.StartsWith("#")) continue; //extended playlist line
              // A relative path or a bare file name is taken from the playlist's folder.
              s = io.Path.Combine(io.Path.GetDirectoryName(ofd.FileName), s);
              
              // Entries whose file does not exist are dropped here and never reach the "not found"
              // count.
              if (!io.File.Exists(s))
              {
                continue;
              }
              listFiles.Add(s);
            }
          }
        }
        catch (Exception ex)
        {
          Alerts.Error("Can not read playlist: " + ex.Message);
          return;
        }
      }
      Import(listFiles);
    }

    private void Import(IEnumerable<string> playlist)
    {
      // A count of zero covers both an empty folder and a playlist whose entries were all dropped.
      var plcnt = playlist.Count();
      if (plcnt == 0)
      {
        Alerts.Warning("Empty playlist");
        return;
      }
      var notfound = 0;
      var already = 0;
      var added = 0;
      var cancel = false;

      var wait = new Wait { Auto = false, CanBeCancelled = true, Max = plcnt };
      wait.CancelRequest += () => { cancel = true; };
      wait.Start();
      // Each file is found first by the Base64 MD5 of its content, compared with the Crc column.
      using (MD5 md5 = new MD5CryptoServiceProvider())
      {
        // Groups 1 and 2 of this pattern supply the artist and the title when the tags lack them.
        var fileNameRegex = new Regex(DirectoryWalker.FileMatchPattern, RegexOptions.Compiled | RegexOptions.IgnoreCase);
        // Import numbers with ++listpos, so a list holding 3 entries gets positions 4, 5 and so on
        // for new files.
        var listpos = CrtList.File_list_map.Count;
        foreach (var item in playlist)
        {
          if (cancel)
          {
            break;
          }
          try
          {
            string crc;
            using (var stream = new io.FileStream(item, io.FileMode.Open, io.FileAccess.Read, io.FileShare.Read))
              crc = Convert.ToBase64String(md5.ComputeHash(stream));
            // When several database files share the hash, the one with the highest rating is used.
            var file = App.Mp3Ent.Files
              .Where(x => x.Crc == crc)
              .OrderByDescending(x => x.Rating)
              .FirstOrDefault();
            if (file != null)
            {
              if (CrtList.File_list_map.Any(x => x.File_id == file.Id))
                already++;
              else
              {
                CrtList.File_list_map.Add(new File_list_map { File_id = file.Id, List_id = CrtList.Id, Position = ++listpos });
                added++;
              }
              // Skips the tag lookup; the finally block still moves the progress on.
              continue;
            }

            string artist;
            string title;
            string album;
            using (var tfile = TagLib.File.Create(item))
            {
              // The album artists stand in when the performers tag is empty.
              artist = string.IsNullOrEmpty(tfile.Tag.JoinedPerformers) ? tfile.Tag.JoinedAlbumArtists : tfile.Tag.JoinedPerformers;
              title = tfile.Tag.Title;
              album = tfile.Tag.Album;
            }

            // The file name is parsed only for the values that are missing from the tags.
            if (string.IsNullOrEmpty(artist)||string.IsNullOrEmpty(title))
            {
              var m = fileNameRegex.Match(io.Path.GetFileName(item)??"");
              if (m.Success)
              {
                if(string.IsNullOrEmpty(artist))
                {
                  artist = m.Groups[1].Value;
                }
                if(string.IsNullOrEmpty(title))
                {
                  title = m.Groups[2].Value;
                }
              }
            }

            // The reduced artist and title are compared with the no-diacritics columns; the album
            // narrows the match only when the tag has one.
            if (!string.IsNullOrEmpty(artist) && !string.IsNullOrEmpty(title))
            {
              artist = artist.ReduceText();
              title = title.ReduceText();
              var qf = App.Mp3Ent.Files.Where(x => x.Artist_no_diacritics == artist && x.Title_no_diacritics == title);
              if (!string.IsNullOrEmpty(album))
              {
                album = album.ReduceText();
                qf = qf.Where(x => x.Album_no_diacritics == album);
              }

              file = qf
                .OrderByDescending(x => x.Rating)
                .FirstOrDefault();
              if (file != null)
              {
                if (CrtList.File_list_map.Any(x => x.File_id == file.Id))
                  already++;
                else
                {
                  CrtList.File_list_map.Add(new File_list_map { File_id = file.Id, List_id = CrtList.Id, Position = ++listpos });
                  added++;
                }
                continue;
              }
            }

            // Counted when neither the hash nor the tags matched a database file.
            notfound++;
          }
          catch (Exception ex)
          {
            // Answering no ends the loop without setting cancel, so the plain summary is shown.
            if (!Alerts.Ask($"Error analyzing file {item}: {ex.Message}{Environment.NewLine}Continue?"))
              break;
          }
          finally
          {
            wait++;
          }
        }
      }
      wait.Stop();
      // Nothing is saved when no file was added.
      if (added > 0)
      {
        CrtList.Changed_date = DateTime.Now;
        App.Mp3Ent.SaveChanges();
        OnPropertyChanged("CrtList");
      }
      if (cancel)
        Alerts.Warning($"Cancelled. {added} files added to the current list, {already} already in list, {notfound} not found in database, {plcnt - added - already - notfound} not processed");
      else
        Alerts.Info($"{added} files added to the current list, {already} already in list, {notfound} not found in database");
    }

    /// <summary>
    /// The result shape for the SQL query below; the property names match the column aliases, and
    /// both are nullable because SUM over no rows gives null.
    /// </summary>
    private struct LenAndSize
    {
      public int? Len { get; set; }
      public long? Size { get; set; }

    }

    private void Info_Click(object sender, RoutedEventArgs e)
    {
      if (CrtList == null)
      {
        return;
      }
      // The list id is bound to the @p0 parameter, and the query returns a single row of totals.
      var lenAndSize = App.Mp3Ent.Database
        .SqlQuery<LenAndSize>("select sum(f.Filesize) as Size, sum(Length) as Len from Files f, File_list_map m WHERE f.Id=m.File_id and m.List_id=@p0", CrtList.Id)
        .SingleOrDefault();
      // Len is a total in seconds. For example, 90061 gives 1 day 01 hours 01 min 01 sec.
      // The sums are null for an empty list.
      var ts = new TimeSpan(0, 0, lenAndSize.Len ?? 0);
      // Size is divided by 1048576 to give MB; 5242880 bytes shows as "5.0", and under 1 MB the
      // ".0" format prints no leading zero, as in ".5".
      Alerts.Info($"{CrtList.Count} files in list: {(lenAndSize.Size ?? 0) / 1048576.0:.0} MB, {ts.Days} days {ts.Hours:00} hours {ts.Minutes:00} min {ts.Seconds:00} sec");
    }
  }
}
