/*
 * Lists the library entries whose Rating is 255, lets the user check some of them, and applies one
 * of three batch actions to the checked ones. The actions are: delete the files from disk and
 * their rows from App.Mp3Ent, drop only the rows, or reset Rating to 0. Each NameSel row keeps the
 * entity Id, used to find the row again, and the disk path, used for deletion. Counter is not
 * tracked automatically, so every handler that changes the selection or the list raises its change
 * itself. After each completed action Changes becomes true, so the caller can tell the library was
 * altered.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using BBCSharp;

namespace mp3Manager
{
  /// <summary>
  /// Interaction logic for ToDelManager.xaml
  /// </summary>
  public partial class ToDelManager : INotifyPropertyChanged
  {
    /// <summary>
    /// Starts false in the constructor and is set true by each batch action; nothing here resets
    /// it.
    /// </summary>
    public bool Changes { get; set; }
    /// <summary>
    /// One list row, where Id matches the entity key, Name is the display text and Path is the file
    /// on disk. Only IsSelected raises PropertyChanged, so the other properties are set once when
    /// the row is created.
    /// </summary>
    public class NameSel : INotifyPropertyChanged
    {
      public long        Id       { get; set; }
      public string      Name     { get; set; }
      public string      Path     { get; set; }
      private   bool     isSelected;
      public bool IsSelected
      {
        get { return isSelected; }
        set
        {
          isSelected = value;
          OnPropertyChanged("IsSelected");
        }
      }
      public event PropertyChangedEventHandler PropertyChanged;
      private void OnPropertyChanged(string info)
      {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(info));
      }
    }

    public ObservableCollection<NameSel> FileList
    {
      get { return fileList; }
    }
    /// <summary>
    /// Built on each read by counting checked rows, so 3 checked out of 10 listed gives "3 / 10".
    /// The view only refreshes it when a handler raises "Counter".
    /// </summary>
    public string Counter
    {
      get { return string.Format("{0} / {1}", fileList.Count(x => x.IsSelected), fileList.Count); }
    }

    private readonly ObservableCollection<NameSel> fileList = new ObservableCollection<NameSel>();

    public ToDelManager()
    {
      InitializeComponent();
      Changes = false;

      // File here is the library entity type, which is why Delete_Click spells out System.IO.File
      // in full.
      foreach (File f in App.Mp3Ent.Files.Where(x => x.Rating ==255))
      {
        // Index 0 is the line break, so an entry shows "Artist - Title [Album]" on the first line
        // and the full path on the second.
        fileList.Add(new NameSel {Id = f.Id, Name = string.Format("{1} - {2} [{3}]{0}{4}", Environment.NewLine, f.Artist, f.Title, f.Album, f.FullPath), Path = f.FullPath});
      }
      DataContext = this;
    }

    public event PropertyChangedEventHandler PropertyChanged;

    void OnPropertyChanged(string info)
    {
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(info));
    }

    /// <summary>
    /// Wired to the row check boxes: IsSelected notifies only the row, but Counter lives on the
    /// window and must be raised separately.
    /// </summary>
    private void CheckedChanged(object sender, RoutedEventArgs e)
    {
      OnPropertyChanged("Counter");
    }

    private void All_Click(object sender, RoutedEventArgs e)
    {
      foreach (NameSel f in fileList) f.IsSelected = true;
      OnPropertyChanged("Counter");
    }

    private void None_Click(object sender, RoutedEventArgs e)
    {
      foreach (NameSel f in fileList) f.IsSelected = false;
      OnPropertyChanged("Counter");
    }

    private void Invert_Click(object sender, RoutedEventArgs e)
    {
      // Toggles each row on its own, so 3 of 10 checked becomes 7 of 10.
      foreach (NameSel f in fileList) f.IsSelected = !f.IsSelected;
      OnPropertyChanged("Counter");
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
      // Taken before the confirmation and reused in the final message.
      int n = fileList.Count(x => x.IsSelected);
      if (n == 0)
      {
        Alerts.Warning("No files are checked, nothing to do");
        return;
      }
      if (!Alerts.Ask(string.Format("Are you sure you want to delete {0} files?", n))) return;

      // A snapshot of the checked rows, needed because the loop removes rows from fileList, and
      // enumerating the live query while removing would throw.
      NameSel[] sel = fileList.Where(x => x.IsSelected).ToArray();
      try
      {
        foreach (NameSel ns in sel)
        {
          System.IO.File.Delete(ns.Path);
          // Single throws unless exactly one entity has this Id.
          App.Mp3Ent.Files.Remove(App.Mp3Ent.Files.Single(x => x.Id == ns.Id));
          fileList.Remove(ns);
        }
      }
      finally
      {
        // A single save for the batch, also when a file could not be deleted, so the rows of the
        // files already gone from disk are removed too.
        App.Mp3Ent.SaveChanges();
        OnPropertyChanged("FileList");
        OnPropertyChanged("Counter");
        Changes = true;
      }
      // Reached only when every selected file was deleted. If an exception occurs, the finally
      // block saves and refreshes, and then the exception propagates without this message.
      Alerts.Info(string.Format("{0} files deleted", n));
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
      Close();
    }

    private void RemoveFromDb_Click(object sender, RoutedEventArgs e)
    {
      int n = fileList.Count(x => x.IsSelected);
      if (n == 0)
      {
        Alerts.Warning("No files are checked, nothing to do");
        return;
      }
      if (!Alerts.Ask(string.Format("Are you sure you want to delete {0} files from the application? If files will exist will be added as new items on the next Synchronization.", n))) return;

      NameSel[] sel = fileList.Where(x => x.IsSelected).ToArray();
      // There is no try/finally here, so an exception in this loop skips SaveChanges and leaves
      // Changes unset.
      foreach (NameSel ns in sel)
      {
        App.Mp3Ent.Files.Remove(App.Mp3Ent.Files.Single(x => x.Id == ns.Id));
        fileList.Remove(ns);
      }

      App.Mp3Ent.SaveChanges();
      OnPropertyChanged("FileList");
      OnPropertyChanged("Counter");
      Changes = true;
      Alerts.Info(string.Format("{0} files deleted from application", n));
    }

    private void ClearFlag_Click(object sender, RoutedEventArgs e)
    {
      int n = fileList.Count(x => x.IsSelected);
      if (n == 0)
      {
        Alerts.Warning("No files are checked, nothing to do");
        return;
      }
      if (!Alerts.Ask(string.Format("Are you sure you want to clear the ToDel mark from {0} files?", n))) return;

      NameSel[] sel = fileList.Where(x => x.IsSelected).ToArray();
      foreach (NameSel ns in sel)
      {
        // Rating 0 no longer matches the Rating 255 filter used by the constructor, so the row is
        // also removed from the list.
        App.Mp3Ent.Files.Single(x => x.Id == ns.Id).Rating = 0;
        fileList.Remove(ns);
      }

      App.Mp3Ent.SaveChanges();
      OnPropertyChanged("FileList");
      OnPropertyChanged("Counter");
      Changes = true;
      Alerts.Info(string.Format("{0} files cleared", n));
    }

  }
}
