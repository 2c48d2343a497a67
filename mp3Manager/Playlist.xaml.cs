using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace mp3Manager
{
    /// <summary>
    /// Shows a collection of songs in order. Moving a song reorders that same collection, and the
    /// caller writes the order back when PlaylistChanged is set. With a player, the playing song is
    /// shown and a double-click or Enter asks the player to jump to a song.
    /// </summary>
    public partial class Playlist
    {
        private readonly ObservableCollection<File> playlist;
        private Player player;

        public bool PlaylistChanged { get; private set; }

        public event Action<File> JumpRequest;

        public Playlist(ObservableCollection<File> playlist)
        {
            InitializeComponent();
            this.playlist = playlist;
            songs.ItemsSource = playlist;
        }

        public Playlist(ObservableCollection<File> playlist, int pos, List crtPlaylist, mp3ManagerEntities mp3Ent)
            : this(playlist)
        {
            Title = crtPlaylist.Name;
            ShowCurrent(playlist[pos]);
        }

        /// <summary>
        /// The player whose current song is followed while this window is open.
        /// </summary>
        public Player Player
        {
            get { return player; }
            set
            {
                player = value;
                player.CrtSongChanged += ShowCurrent;
            }
        }

        private void ShowCurrent(File song)
        {
            // The player may hand over its own copy of the song, so it is found by id.
            var crt = playlist.FirstOrDefault(x => x.Id == song.Id);
            current.Text = crt?.ToString();
            songs.SelectedItem = crt;
            if (crt != null)
            {
                songs.ScrollIntoView(crt);
            }
        }

        private void Move(int by)
        {
            int from = songs.SelectedIndex;
            int to = from + by;
            if (from < 0 || to < 0 || to >= playlist.Count)
            {
                return;
            }
            playlist.Move(from, to);
            songs.SelectedIndex = to;
            PlaylistChanged = true;
        }

        private void up_Click(object sender, RoutedEventArgs e)
        {
            Move(-1);
        }

        private void down_Click(object sender, RoutedEventArgs e)
        {
            Move(1);
        }

        private void close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Jump()
        {
            if (songs.SelectedItem != null)
            {
                JumpRequest?.Invoke((File)songs.SelectedItem);
            }
        }

        private void songs_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            Jump();
        }

        private void songs_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                Jump();
            }
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            if (player != null)
            {
                player.CrtSongChanged -= ShowCurrent;
            }
        }
    }
}
