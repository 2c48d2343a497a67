using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;

namespace mp3Manager
{
    /// <summary>
    /// The watched folders. Changes show at once in a list bound to it; Save keeps them in the user
    /// settings and Load goes back to what was kept.
    /// </summary>
    public class DirectoryList : ObservableCollection<string>
    {
        public void Load()
        {
            Clear();
            foreach (var dir in Properties.Settings.Default.Directories ?? new StringCollection())
            {
                Add(dir);
            }
        }

        public void Save()
        {
            var dirs = new StringCollection();
            dirs.AddRange(this.ToArray());
            Properties.Settings.Default.Directories = dirs;
            Properties.Settings.Default.Save();
        }
    }
}
