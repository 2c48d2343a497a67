using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace mp3Manager
{
    /// <summary>
    /// Interaction logic for EditId3Tags.xaml
    /// </summary>
    public partial class EditId3Tags : Window
    {
        private readonly string path;
        private readonly File f;
        private readonly mp3ManagerEntities mp3Ent;

        /// <summary>
        /// Throws InvalidOperationException when fileId matches no file; TagLib opens the file at
        /// its resolved full path.
        /// </summary>
        public EditId3Tags(mp3ManagerEntities mp3Ent, long fileId)
        {
            InitializeComponent();
            this.mp3Ent = mp3Ent;
            f = mp3Ent.Files.SingleOrDefault(x => x.Id == fileId);
            if (f == null)
            {
                throw new InvalidOperationException("Invalid file id: " + fileId);
            }
            path = f.FullPath;
            mp3Path.Text = path;
            using (var tagFile = TagLib.File.Create(path))
            {
                mp3Album.Text = tagFile.Tag.Album ?? "";
                // Performers are preferred; album artists fill in only when no performer is set.
                mp3Artist.Text = string.IsNullOrEmpty(tagFile.Tag.JoinedPerformers)
                    ? tagFile.Tag.JoinedAlbumArtists
                    : tagFile.Tag.JoinedPerformers;
                mp3Comment.Text = tagFile.Tag.Comment;
                mp3Title.Text = tagFile.Tag.Title;
                mp3Track.Text = tagFile.Tag.Track == 0 ? "" : tagFile.Tag.Track.ToString();
                mp3Year.Text = tagFile.Tag.Year == 0 ? "" : tagFile.Tag.Year.ToString();
            }
        }

        private void cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void apply_Click(object sender, RoutedEventArgs e)
        {
            uint year = 0;
            // An empty field is allowed and leaves year at 0; any other non-numeric text aborts
            // before anything is written.
            if (!string.IsNullOrEmpty(mp3Year.Text) && !uint.TryParse(mp3Year.Text, out year))
            {
                BBCSharp.Alerts.Error($"Invalid year {mp3Year.Text}");
                return;
            }
            uint track = 0;
            if (!string.IsNullOrEmpty(mp3Track.Text) && !uint.TryParse(mp3Track.Text, out track))
            {
                BBCSharp.Alerts.Error($"Invalid track number {mp3Track.Text}");
                return;
            }

            using (var tagFile = TagLib.File.Create(path))
            {
                // Each field is written both to the embedded tag and to the database entity, so
                // the two stay in step after Save and SaveChanges.
                f.Album = tagFile.Tag.Album = mp3Album.Text;
                f.Artist = mp3Artist.Text;
                // Album artists are cleared only when Performers is empty, because the artist box
                // was then filled from them; keeping both would leave a stale value.
                if (string.IsNullOrEmpty(tagFile.Tag.JoinedPerformers))
                    tagFile.Tag.AlbumArtists = null;
                tagFile.Tag.Performers = new[] { mp3Artist.Text };
                f.Title = tagFile.Tag.Title = mp3Title.Text;
                f.Comment = tagFile.Tag.Comment = mp3Comment.Text;
                // Zero or empty means "leave unchanged": the old track and year stay in the file
                // and the database. The short cast wraps values above 32767, for example 40000
                // becomes -25536.
                if (track > 0)
                {
                    tagFile.Tag.Track = track;
                    f.Track = (short)track;
                }

                if (year > 0)
                {
                    tagFile.Tag.Year = year;
                    f.Year = (short)year;
                }

                // The tag file is saved before the database, so a failure in tagFile.Save leaves
                // the database untouched.
                tagFile.Save();
            }

            mp3Ent.SaveChanges();

            DialogResult = true;
            Close();
        }
    }
}
