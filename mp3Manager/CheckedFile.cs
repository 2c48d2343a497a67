using System;
using System.ComponentModel;
using System.Linq;

namespace mp3Manager
{
    public class CheckedFile : File, INotifyPropertyChanged
    {
        private bool isChecked;
        public bool IsChecked
        {
            get { return this.isChecked; }
            set
            {
                this.isChecked = value;
                // The change notification is raised on every assignment, even when the value is
                // unchanged, so bound views refresh each time.
                OnPropertyChanged("IsChecked");
            }
        }

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(String info)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }
        #endregion

        private string directoryPath;
        public string DirectoryPath
        {
            get
            {
                if (string.IsNullOrEmpty(this.directoryPath))
                {
                    // The directory path is looked up once through the directory whose Id equals
                    // Directory_id and then cached. Single throws if no directory, or more than
                    // one, matches. An empty result is looked up again on the next read.
                    this.directoryPath = App.Mp3Ent.Directories.Single(x => x.Id == this.Directory_id).FullPath;
                }
                return this.directoryPath;
            }
        }
        public override string FullPath
        {
            // The full path joins the cached directory path with the file name.
            get { return System.IO.Path.Combine(this.DirectoryPath, this.Name); }            
        }

        public override string Info
        {
            get
            {
                // Placeholder 0 is the line break. The year is shown only above 1900, and the
                // track only when positive, as two digits. A rating of 0xff prints "ToDel". A
                // Length of 245 prints "04 min 5 sec". A Filesize of 5242880 bytes prints "5.00
                // MB". Placeholder 11 is the last-listened time, or "-" when null, and 12 is the
                // listen count.
                return string.Format(@"artist: {1}{0}title: {2}{0}album: {3}{4}{0}track: {5}{0}rating: {6}{0}" +
                    "genre: {7}{0}length: {8}{0}size of file: {9:.00} MB{0}bitrate: {10} kbps{0}" +
                        "listened in mp3Manager: {12} times, last: {11}{0}comments: {13}{0}" +
                            "folder: \"{14}\"{0}filename: \"{15}\"",
                        Environment.NewLine, this.Artist, this.Title, this.Album, (this.Year > 1900 ? string.Format("  ({0})", this.Year) : ""),
                            (this.Track > 0 ? this.Track.Value.ToString("00") : ""), (this.Rating != 0xff ? this.Rating.ToString("D") : "ToDel"),
                                this.Genre, (this.Length == null ? "?" : string.Format("{0:00.} min {1} sec", this.Length / 60, this.Length % 60)), (this.Filesize / (1024.0 * 1024.0))
                                    , this.Bitrate, (this.Last_listened != null ? this.Last_listened.Value.ToString(@"yyyy.MM.dd HH:mm:ss") : "-"), Listen_count, this.Comment, this.DirectoryPath, this.Name);
            }
        }

        /// <summary>
        /// This property hides the base Title rather than overriding it, so code that reads the
        /// object through a File reference gets the raw title.
        /// </summary>
        public new string Title
        {
            get 
            {
                // An empty title falls back to the bracketed file name without its extension, so
                // "song.mp3" shows as "[song]".
                if (string.IsNullOrEmpty(base.Title)) return "[" + System.IO.Path.GetFileNameWithoutExtension(this.Name) + "]";
                else return base.Title; 
            }
            set { base.Title = value; }
        }

        /// <summary>
        /// This builds a checkable copy of a File by copying each stored field. The copy starts
        /// unchecked.
        /// </summary>
        public CheckedFile(File f)
        {
            this.isChecked = false;

            this.Id = f.Id;
            this.Name = f.Name;
            this.Directory_id = f.Directory_id;
            this.Rating = f.Rating;
            this.File_date = f.File_date;
            this.Artist = f.Artist;
            // The setter writes base.Title, so the raw title is copied, not the bracketed
            // fallback.
            this.Title = f.Title;
            this.Album = f.Album;
            this.Artist_no_diacritics = f.Artist_no_diacritics;
            this.Title_no_diacritics = f.Title_no_diacritics;
            this.Album_no_diacritics = f.Album_no_diacritics;
            this.Track = f.Track;
            this.Disc = f.Disc;
            this.Year = f.Year;
            this.Length = f.Length;
            this.Filesize = f.Filesize;
            this.Bitrate = f.Bitrate;
            this.Genre = f.Genre;
            this.Crc = f.Crc;
            this.Last_listened = f.Last_listened;
            this.Listen_count = f.Listen_count;
            this.Comment = f.Comment;
        }
    }
}
