/*
 * Plays either a single file or a whole stored list, taken from the database in list order, in a
 * borderless window built around a media element. Init loads the entries, restores the position of
 * the last file played from the list and starts a global key hook. media_MediaOpened_1 then fills
 * the display and updates listen statistics each time a new source opens. Next, Previous and
 * JumpTo move PlaylistPos and use FindFirstValidPlaylistEntry to skip entries missing from the
 * database or the disk. Ratings and the 255 "to delete" marker are written both to the tracked
 * database row and to the untracked playlist copy. Only the most recently opened Player still open
 * acts on global shortcuts.
 */
using BBCSharp;
using Gma.System.MouseKeyHook;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Entity;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Forms = System.Windows.Forms;
using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace mp3Manager
{
    /// <summary>
    /// Raised after the file properties dialog closes; each flag tells listeners which of tags,
    /// lists or genres gained a new entry there.
    /// </summary>
    public delegate void RefreshRequester(bool refreshTags, bool refreshLists, bool refreshGenres);

    public partial class Player : Window
    {
        /// <summary>
        /// Entries are loaded with AsNoTracking, so changes made to them are not saved by the
        /// context; every update also sets the matching tracked row from mp3Ent.
        /// </summary>
        private ObservableCollection<File> playlist;
        /// <summary>
        /// Index into playlist of the entry being played; Next and Previous briefly set it to -1 or
        /// playlist.Count before moving it back into range.
        /// </summary>
        public int PlaylistPos { get; private set; }
        private bool isPlaying;
        public bool IsPlaying => isPlaying;
        private IKeyboardMouseEvents globalHook;
        /// <summary>
        /// Counts the Player windows that are open. Init increments it and Window_Closing
        /// decrements it.
        /// </summary>
        private static int instanceCounter;
        public static int InstanceCounter => instanceCounter;
        /// <summary>
        /// 1-based order of this window among the open players; the window whose number equals
        /// instanceCounter handles the global shortcuts.
        /// </summary>
        private int privateInstanceNr;
        /// <summary>
        /// Stays null when the player was built from a single file, which turns off playlist
        /// features such as the playlist window and remembering the last file played.
        /// </summary>
        private List crtPlaylist;
        /// <summary>
        /// Last_listened value of the current entry from before this play overwrote it; info_Click
        /// passes it to BuildInfo.
        /// </summary>
        private DateTime? lastLastPlayed;
        /// <summary>
        /// Set while the user holds the position slider, so the timer does not pull the thumb back
        /// during a drag.
        /// </summary>
        private bool sliderDragged;
        private readonly mp3ManagerEntities mp3Ent = new mp3ManagerEntities();
        /// <summary>
        /// Drives the slider from the media position four times a second.
        /// </summary>
        private readonly DispatcherTimer timer = new DispatcherTimer { Interval = new TimeSpan(0, 0, 0, 0, 250) };
        /// <summary>
        /// Unrate through Rate5 must stay consecutive and in this order, because OnKeyUp turns them
        /// into ratings 0 to 5 by subtracting Unrate.
        /// </summary>
        private enum PlayerAction
        {
            None,
            PlayPause,
            PlayAgain,
            Next,
            Previous,
            Louder,
            Softer,
            Info,
            Unrate,
            Rate1,
            Rate2,
            Rate3,
            Rate4,
            Rate5
        }

        /// <summary>
        /// Each action maps to a list of alternative shortcut sets. The ActiveKbShortcuts setting
        /// chooses which set is in force, and any key in that set fires the action. Set 0 uses
        /// Ctrl+Alt and set 1 uses Shift+Ctrl. An action with only one set, such as PlayPause, uses
        /// set 0 whatever the setting is.
        /// </summary>
        private readonly Dictionary<PlayerAction, List<List<Forms::KeyEventArgs>>> shortcuts =
            new Dictionary<PlayerAction, List<List<Forms::KeyEventArgs>>>
            {
                {PlayerAction.PlayPause,
                    new List<List<Forms::KeyEventArgs>>
                    {
                        // Media keys have no modifier flags, so both Play/Pause and Pause match
                        // only when pressed without Ctrl, Shift or Alt.
                        new List<Forms::KeyEventArgs>
                        {
                            new Forms::KeyEventArgs(Forms::Keys.MediaPlayPause),
                            new Forms::KeyEventArgs(Forms::Keys.Pause)
                        }
                    }
                },
                {PlayerAction.PlayAgain,
                    new List<List<Forms::KeyEventArgs>>
                    {
                        new List<Forms::KeyEventArgs>
                        {
                            // The KeyEventArgs constructor splits the combined Keys value, so
                            // KeyCode here is Back and Control and Alt are true. OnKeyUp compares
                            // these parts.
                            new Forms::KeyEventArgs(
                                    Forms::Keys.Back |
                                    Forms::Keys.Control |
                                    Forms::Keys.Alt)
                        },
                        new List<Forms::KeyEventArgs>
                        {
                            new Forms::KeyEventArgs(
                                    Forms::Keys.Back |
                                    Forms::Keys.Shift |
                                    Forms::Keys.Control)
                        },
                    }
                },
                {PlayerAction.Next,
                    new List<List<Forms::KeyEventArgs>>
                    {
                        new List<Forms::KeyEventArgs>
                        {
                            new Forms::KeyEventArgs(Forms::Keys.MediaNextTrack),
                            new Forms::KeyEventArgs(
                                    Forms::Keys.Right |
                                    Forms::Keys.Control |
                                    Forms::Keys.Alt)
                        },
                        new List<Forms::KeyEventArgs>
                        {
                            new Forms::KeyEventArgs(Forms::Keys.MediaNextTrack),
                            new Forms::KeyEventArgs(
                                    Forms::Keys.Right |
                                    Forms::Keys.Shift |
                                    Forms::Keys.Control)
                        },
                    }
                },
                {PlayerAction.Previous,
                    new List<List<Forms::KeyEventArgs>>
                    {
                        new List<Forms::KeyEventArgs>
                        {
                            new Forms::KeyEventArgs(Forms::Keys.MediaPreviousTrack),
                            new Forms::KeyEventArgs(
                                    Forms::Keys.Left |
                                    Forms::Keys.Control |
                                    Forms::Keys.Alt)
                        },
                        new List<Forms::KeyEventArgs>
                        {
                            new Forms::KeyEventArgs(Forms::Keys.MediaPreviousTrack),
                            new Forms::KeyEventArgs(
                                    Forms::Keys.Left |
                                    Forms::Keys.Shift |
                                    Forms::Keys.Control)
                        }
                    }
                },
                {PlayerAction.Louder,
                    new List<List<Forms::KeyEventArgs>>
                {
                    new List<Forms::KeyEventArgs>
                    {
                        new Forms::KeyEventArgs(
                            Forms::Keys.Up |
                            Forms::Keys.Control |
                            Forms::Keys.Alt)
                    },
                    new List<Forms::KeyEventArgs>
                    {
                        new Forms::KeyEventArgs(
                            Forms::Keys.Up |
                            Forms::Keys.Shift |
                            Forms::Keys.Control)
                    },
                    }
                },
                {PlayerAction.Softer,
                    new List<List<Forms::KeyEventArgs>>
                    {
                        new List<Forms::KeyEventArgs>
                        {
                            new Forms::KeyEventArgs(
                                    Forms::Keys.Down |
                                    Forms::Keys.Control |
                                    Forms::Keys.Alt)
                        },
                        new List<Forms::KeyEventArgs>
                        {
                            new Forms::KeyEventArgs(
                                    Forms::Keys.Down |
                                    Forms::Keys.Shift |
                                    Forms::Keys.Control)
                        },
                    }
                },
                { PlayerAction.Info,
                    new List<List<Forms::KeyEventArgs>>
                    {
                        new List<Forms::KeyEventArgs>
                        {
                            new Forms::KeyEventArgs(
                                    Forms::Keys.OemQuestion |
                                    Forms::Keys.Control |
                                    Forms::Keys.Alt)
                        },
                        new List<Forms::KeyEventArgs>
                        {
                            new Forms::KeyEventArgs(
                                    Forms::Keys.OemQuestion |
                                    Forms::Keys.Shift |
                                    Forms::Keys.Control)
                        }
                    }
                },
                { PlayerAction.Unrate,
                    new List<List<Forms::KeyEventArgs>>
                    {
                        new List<Forms::KeyEventArgs>
                        {
                            new Forms::KeyEventArgs(
                                Forms::Keys.D0 |
                                Forms::Keys.Control |
                                Forms::Keys.Alt),
                            new Forms::KeyEventArgs(
                                Forms::Keys.NumPad0 |
                                Forms::Keys.Control |
                                Forms::Keys.Alt)
                        },
                        new List<Forms::KeyEventArgs>
                        {
                            new Forms::KeyEventArgs(
                                Forms::Keys.D0 |
                                Forms::Keys.Shift |
                                Forms::Keys.Control),
                            new Forms::KeyEventArgs(
                                Forms::Keys.NumPad0 |
                                Forms::Keys.Shift |
                                Forms::Keys.Control)
                        }
                    }
                },
                { PlayerAction.Rate1,
                    new List<List<Forms::KeyEventArgs>>
                    {
                        new List<Forms::KeyEventArgs>
                        {
                            new Forms::KeyEventArgs(
                                Forms::Keys.D1 |
                                Forms::Keys.Control |
                                Forms::Keys.Alt),
                            new Forms::KeyEventArgs(
                                Forms::Keys.NumPad1 |
                                Forms::Keys.Control |
                                Forms::Keys.Alt)
                        },
                        new List<Forms::KeyEventArgs>
                        {
                            new Forms::KeyEventArgs(
                                Forms::Keys.D1 |
                                Forms::Keys.Shift |
                                Forms::Keys.Control),
                            new Forms::KeyEventArgs(
                                Forms::Keys.NumPad1 |
                                Forms::Keys.Shift |
                                Forms::Keys.Control)
                        }
                    }
                },
                { PlayerAction.Rate2,
                    new List<List<Forms::KeyEventArgs>>
                    {
                        new List<Forms::KeyEventArgs>
                        {
                            new Forms::KeyEventArgs(
                                Forms::Keys.D2 |
                                Forms::Keys.Control |
                                Forms::Keys.Alt),
                            new Forms::KeyEventArgs(
                                Forms::Keys.NumPad2 |
                                Forms::Keys.Control |
                                Forms::Keys.Alt)
                        },
                        new List<Forms::KeyEventArgs>
                        {
                            new Forms::KeyEventArgs(
                                Forms::Keys.D2 |
                                Forms::Keys.Shift |
                                Forms::Keys.Control),
                            new Forms::KeyEventArgs(
                                Forms::Keys.NumPad2 |
                                Forms::Keys.Shift |
                                Forms::Keys.Control)
                        }
                    }
                },
                { PlayerAction.Rate3,
                    new List<List<Forms::KeyEventArgs>>
                    {
                        new List<Forms::KeyEventArgs>
                        {
                            new Forms::KeyEventArgs(
                                Forms::Keys.D3 |
                                Forms::Keys.Control |
                                Forms::Keys.Alt),
                            new Forms::KeyEventArgs(
                                Forms::Keys.NumPad3 |
                                Forms::Keys.Control |
                                Forms::Keys.Alt)
                        },
                        new List<Forms::KeyEventArgs>
                        {
                            new Forms::KeyEventArgs(
                                Forms::Keys.D3 |
                                Forms::Keys.Shift |
                                Forms::Keys.Control),
                            new Forms::KeyEventArgs(
                                Forms::Keys.NumPad3 |
                                Forms::Keys.Shift |
                                Forms::Keys.Control)
                        }
                    }
                },
                { PlayerAction.Rate4,
                    new List<List<Forms::KeyEventArgs>>
                    {
                        new List<Forms::KeyEventArgs>
                        {
                            new Forms::KeyEventArgs(
                                Forms::Keys.D4 |
                                Forms::Keys.Control |
                                Forms::Keys.Alt),
                            new Forms::KeyEventArgs(
                                Forms::Keys.NumPad4 |
                                Forms::Keys.Control |
                                Forms::Keys.Alt)
                        },
                        new List<Forms::KeyEventArgs>
                        {
                            new Forms::KeyEventArgs(
                                Forms::Keys.D4 |
                                Forms::Keys.Shift |
                                Forms::Keys.Control),
                            new Forms::KeyEventArgs(
                                Forms::Keys.NumPad4 |
                                Forms::Keys.Shift |
                                Forms::Keys.Control)
                        }
                    }
                },
                { PlayerAction.Rate5,
                    new List<List<Forms::KeyEventArgs>>
                    {
                        new List<Forms::KeyEventArgs>
                        {
                            new Forms::KeyEventArgs(
                                Forms::Keys.D5 |
                                Forms::Keys.Control |
                                Forms::Keys.Alt),
                            new Forms::KeyEventArgs(
                                Forms::Keys.NumPad5 |
                                Forms::Keys.Control |
                                Forms::Keys.Alt)
                        },
                        new List<Forms::KeyEventArgs>
                        {
                            new Forms::KeyEventArgs(
                                Forms::Keys.D5 |
                                Forms::Keys.Shift |
                                Forms::Keys.Control),
                            new Forms::KeyEventArgs(
                                Forms::Keys.NumPad5 |
                                Forms::Keys.Shift |
                                Forms::Keys.Control)
                        }
                    }
                },
            };

        /// <summary>
        /// Shared by both constructors. It throws InvalidOperationException when the playlist is
        /// empty or when no entry exists both in the database and on disk, so a constructor can
        /// fail before the window is shown.
        /// </summary>
        private void Init(IEnumerable<File> pl, List l = null)
        {
            // Comes first because the rest of Init uses the named controls.
            InitializeComponent();

            // Copies the entries into a new collection so that the Playlist window can reorder
            // them without changing the source.
            playlist = new ObservableCollection<File>(pl);
            if (playlist.Count==0)
            {
                throw new InvalidOperationException("Empty playlist");
            }
            // With one entry there is nothing to step through, so the navigation and playlist
            // buttons are hidden.
            if (playlist.Count == 1)
            {
                prev_button.Visibility =
                next_button.Visibility =
                pl_button.Visibility = Visibility.Hidden;
            }
            playlist.CollectionChanged += playlist_CollectionChanged;
            crtPlaylist = l;
            PlaylistPos = 0;
            // Resumes at the last file played from the list. For example, if Last_played_file_id
            // is the id of the third entry, PlaylistPos becomes 2. If that id is not in the list,
            // PlaylistPos stays 0.
            if (playlist.Count > 1 && crtPlaylist?.Last_played_file_id.HasValue==true)
            {
                for(int crt=0;crt<playlist.Count;++crt)
                {
                    if(playlist[crt].Id == crtPlaylist.Last_played_file_id.Value)
                    {
                        PlaylistPos = crt;
                        break;
                    }
                }
            }

            // tryFromStart makes the search start again at entry 0 if nothing valid lies between
            // the restored position and the end.
            var fn = FindFirstValidPlaylistEntry(true);
            if(string.IsNullOrEmpty(fn))
            {
                throw new InvalidOperationException("No playlist entry can be found");
            }
            media.Source = new Uri(fn);
            // Only the slider value moves here; seeking happens once the drag ends, in
            // position_LostMouseCapture.
            timer.Tick += (sender, eventArgs) =>
            {
                if (!sliderDragged)
                {
                    position.Value = media.Position.TotalMilliseconds;
                }
            };
            rating.OnRatingChanged += rating_OnRatingChanged;
            // This window takes the next number, which makes it the one that handles shortcuts
            // until a newer player opens.
            ++instanceCounter;
            privateInstanceNr = instanceCounter;
            // A global hook sees key presses while the window is not focused, which is how the
            // media keys and the Ctrl+Alt shortcuts work from any application.
            globalHook = Hook.GlobalEvents();
            globalHook.KeyUp += OnKeyUp;
        }

        /// <summary>
        /// Plays one file. crtPlaylist stays null, so no list position is stored.
        /// </summary>
        public Player(File f)
        {
            Init(new List<File> { f });
        }

        /// <summary>
        /// Loads the list entries ordered by Position, and the tracked List row so that
        /// Last_played_file_id can be saved. Single throws if the id does not exist.
        /// </summary>
        public Player(long listId)
        {
            Init(
                mp3Ent.File_list_map
                    .Where(x => x.List_id == listId)
                    .OrderBy(x => x.Position)
                    .Select(x => x.File)
                    .AsNoTracking(),
                mp3Ent.Lists.Single(x => x.Id == listId));
            // Saved so the list id can be read back from settings.
            Properties.Settings.Default.LastPlayedListId = crtPlaylist.Id;
            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Raised at the end of props_Click with the flags from the properties dialog.
        /// </summary>
        public event RefreshRequester RefreshLists;
        /// <summary>
        /// Raised after a rating, the delete marker or the file properties were changed and saved.
        /// </summary>
        public event Action PropChanged;
        /// <summary>
        /// Raised with the tracked row when a new source opens, and with the current entry when the
        /// playlist window opens.
        /// </summary>
        public event Action<File> CrtSongChanged;

        /// <summary>
        /// Runs after the Playlist window reorders or edits the shared collection. It finds the
        /// playing file again by its stored id so that PlaylistPos keeps pointing at it.
        /// </summary>
        private void playlist_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (playlist.Count > 1 && crtPlaylist?.Last_played_file_id.HasValue == true)
            {
                for (int crt = 0; crt < playlist.Count; ++crt)
                {
                    if (playlist[crt].Id == crtPlaylist.Last_played_file_id.Value)
                    {
                        PlaylistPos = crt;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Called for key releases system-wide, including when another application has focus.
        /// </summary>
        private void OnKeyUp(object sender, Forms::KeyEventArgs e)
        {
            // An older player that is still open returns here, so one key press never acts on two
            // players at once.
            if (privateInstanceNr < instanceCounter)
            {
                return;
            }

            // Checks only the active set of each action, falling back to set 0 when the index is
            // out of range. For example, with ActiveKbShortcuts 1, Next is matched against
            // MediaNextTrack or Shift+Ctrl+Right. No match gives default(PlayerAction), which is
            // None, and the switch does nothing.
            var crtAction = shortcuts
                .Where(d => d.Value[d.Value.Count > Properties.Settings.Default.ActiveKbShortcuts
                    ? Properties.Settings.Default.ActiveKbShortcuts
                    : 0].Any(x =>
                x.KeyCode == e.KeyCode &&
                x.Control == e.Control &&
                x.Shift == e.Shift &&
                x.Alt == e.Alt))
                .Select(x => x.Key)
                .SingleOrDefault();
            switch (crtAction)
            {
                case PlayerAction.PlayPause:
                    PlayPause();
                    break;
                // Restarts the current file from the beginning, but only while it is playing.
                case PlayerAction.PlayAgain:
                    if (isPlaying)
                    {
                        media.Position = new TimeSpan();
                    }
                    break;
                case PlayerAction.Next:
                    Next();
                    break;
                case PlayerAction.Previous:
                    Previous();
                    break;
                // Changes the stored volume setting in steps of 0.1, capped at 1. For example,
                // 0.95 becomes 1 and not 1.05. Softer likewise stops at 0.
                case PlayerAction.Louder:
                    Properties.Settings.Default.PlayerVolume =
                        Math.Min(Properties.Settings.Default.PlayerVolume + 0.1, 1);
                    break;
                case PlayerAction.Softer:
                    Properties.Settings.Default.PlayerVolume =
                        Math.Max(Properties.Settings.Default.PlayerVolume - 0.1, 0);
                    break;
                case PlayerAction.Unrate:
                case PlayerAction.Rate1:
                case PlayerAction.Rate2:
                case PlayerAction.Rate3:
                case PlayerAction.Rate4:
                case PlayerAction.Rate5:
                    // Converts the action to a rating. Unrate gives 0, Rate1 gives 9 - 8 = 1, and
                    // Rate5 gives 13 - 8 = 5. Setting the control fires rating_OnRatingChanged,
                    // which saves the value.
                    rating.RatingValue = (int)crtAction - (int)PlayerAction.Unrate;
                    break;
                // Activate brings the window forward before the info message is shown.
                case PlayerAction.Info:
                    Activate();
                    info_Click(null, null);
                    break;
            }
            // Leaves the key unhandled so that other applications still receive it.
            e.Handled = false;
        }

        /// <summary>
        /// Set while code writes to the rating control itself, so the change handler does not treat
        /// that write as a user rating and save it.
        /// </summary>
        private bool ignoreRatingChange = false;

        /// <summary>
        /// Saves a new rating for the playing file. The lookup throws if the file has left the
        /// database.
        /// </summary>
        private void rating_OnRatingChanged()
        {
            if (ignoreRatingChange)
            {
                return;
            }
            var crt = playlist[PlaylistPos];
            var crtFile = mp3Ent.Files.SingleOrDefault(x => x.Id == crt.Id);
            if (crtFile == null)
            {
                throw new InvalidOperationException("Can not find the playing file in database");
            }
            // Zero clears the rating, so only a positive rating needs the duplicate check.
            if (rating.RatingValue>0)
            { 
                // Finds other rows with the same artist and title, ignoring diacritics, that have
                // a real rating. Values 0 (unrated) and 255 (delete marker) are left out.
                var existingRatings = mp3Ent.Files
                    .Where(x => x.Rating > 0 && x.Rating < 255 &&
                        x.Id != crt.Id &&
                        x.Artist_no_diacritics == crt.Artist_no_diacritics &&
                        x.Title_no_diacritics == crt.Title_no_diacritics)
                    .Select(x => x.Rating)
                    .ToList();
                if (existingRatings.Count > 0)
                {
                    // If the user declines, the control is set back to the stored rating, with
                    // ignoreRatingChange guarding the write so the handler does not run again.
                    if (!Alerts.Ask(
                        $"Other copy of{Environment.NewLine}" +
                        $"{crt.Artist} - {crt.Title}{Environment.NewLine}" +
                        $"is already rated {string.Join(",", existingRatings)}{Environment.NewLine}" +
                        $"Do you want to rate this too?"))
                    {
                        ignoreRatingChange = true;
                        rating.RatingValue = crtFile.Rating;
                        ignoreRatingChange = false;
                        return;
                    }
                }
            }
            // Saving only when the value differs avoids a database write and a PropChanged event
            // when the control is set to the same value.
            if (crtFile.Rating != (byte)rating.RatingValue)
            {
                // Sets both copies: the tracked row, which SaveChanges writes, and the untracked
                // playlist entry used for display.
                playlist[PlaylistPos].Rating = crtFile.Rating = (byte)rating.RatingValue;
                mp3Ent.SaveChanges();
                PropChanged?.Invoke();
            }
            // Any rating replaces the 255 marker in the database, so the delete toggle is cleared
            // to match.
            ToDelButton.IsChecked = false;
        }

        /// <summary>
        /// Places the window at its saved position and starts playback of the source set in Init.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // When other players are already open, the new window is made fully opaque and the
            // control named opacity is disabled and dimmed.
            if (instanceCounter > 1)
            {
                Opacity = 1;
                opacity.IsEnabled = false;
                opacity.Opacity = 0.2;
            }
            // A saved position is used only if it falls inside the virtual screen, so the window
            // cannot open off-screen after a monitor change. Outside that range the position from
            // the XAML is kept.
            if (Properties.Settings.Default.PlayerX>=0 && Properties.Settings.Default.PlayerX<SystemParameters.VirtualScreenWidth)
            {
                Left=Properties.Settings.Default.PlayerX;
            }
            if (Properties.Settings.Default.PlayerY >= 0 && Properties.Settings.Default.PlayerY < SystemParameters.VirtualScreenHeight)
            {
                Top = Properties.Settings.Default.PlayerY;
            }
            media.Play();
        }

        /// <summary>
        /// Runs each time a new source finishes opening, whether from Init, Next, Previous or
        /// JumpTo. Every play therefore updates the display, the counters and the stored last file
        /// in one place.
        /// </summary>
        private void media_MediaOpened_1(object sender, RoutedEventArgs e)
        {
            // Kept on until the rating control and delete toggle show the stored values, so
            // loading them does not count as a user rating.
            ignoreRatingChange = true;
            var crt = playlist[PlaylistPos];
            var crtFile = mp3Ent.Files.SingleOrDefault(x => x.Id == crt.Id);
            if (crtFile == null)
            {
                throw new InvalidOperationException("Can not find the playing file in database");
            }
            // Some files report no duration. Those use zero, so the slider maximum is 0 and the
            // time shows as 00:00.
            TimeSpan ts = media.NaturalDuration.HasTimeSpan ? media.NaturalDuration.TimeSpan : new TimeSpan();
            position.Maximum = ts.TotalMilliseconds;
            string tooltip = "";
            if (!string.IsNullOrEmpty(crtFile.Album))
            {
                tooltip = crtFile.Album;
            }
            // Only years above 1900 are shown, so 0 or other small placeholder years do not show
            // up in the text.
            if (crtFile.Year.HasValue)
            {
                if (crtFile.Year.Value > 1900)
                {
                    tooltip = $"{tooltip} ({crtFile.Year})";
                }
            }
            if (!string.IsNullOrEmpty(tooltip))
            {
                tooltip = $"{tooltip}{Environment.NewLine}";
            }
            // Builds for example "Artist - [3] Title", then the album line, then "03:07 192kbps"
            // for a 187-second file. The minutes are truncated, not rounded, and the track number
            // appears only when it is positive.
            descr.Text =
                $"{crtFile.Artist} - " +
                $"{(crtFile.Track.HasValue && crtFile.Track.Value > 0 ? $"[{crtFile.Track}] " : "")}" +
                $"{crtFile.Title}{Environment.NewLine}" +
                $"{tooltip}" +
                $"{Math.Truncate(ts.TotalMinutes):00.}:{ts.Seconds:00} " +
                $"{crtFile.Bitrate}kbps";
            // A rating of 255 marks a file for deletion. It is shown as no stars with the delete
            // toggle checked.
            if (crtFile.Rating < 255)
            {
                rating.RatingValue = crtFile.Rating;
                ToDelButton.IsChecked = false;
            }
            else
            {
                rating.RatingValue = 0;
                ToDelButton.IsChecked = true;
            }
            if (!timer.IsEnabled)
            {
                timer.Start();
            }
            media.Play();
            isPlaying = true;
            // Saved for lists only. Init and playlist_CollectionChanged use this value to find the
            // position again.
            if(playlist.Count>1 && crtPlaylist!=null)
            { 
                crtPlaylist.Last_played_file_id = crtFile.Id;
            }
            // Keeps the previous Last_listened for the info box before it is overwritten with now.
            lastLastPlayed = crt.Last_listened;
            crt.Last_listened = crtFile.Last_listened = DateTime.Now;
            // The count comes from the tracked row, plus one, and is copied to the playlist entry.
            // Both copies stay equal even if the untracked copy was stale.
            crt.Listen_count = ++crtFile.Listen_count;
            mp3Ent.SaveChanges();
            pl_button.ToolTip = $"Playlist ({PlaylistPos + 1} / {playlist.Count})";
            infoButton.ToolTip = crtFile.FullPath;
            propsButton.ToolTip =
                $"Lists: {string.Join(", ", mp3Ent.Lists.Where(x => x.File_list_map.Any(y => y.File_id == crtFile.Id)).OrderBy(x => x.Name).Select(x => x.Name))}{Environment.NewLine}" +
                $"Tags: {string.Join(", ", crtFile.Tags.OrderBy(x => x.Name).Select(x => x.Name))}";
            // Turned off before the remaining queries, so the rating control is already in step
            // with the stored value.
            ignoreRatingChange = false;
            // Shows a marker when another copy of the same song, with the same artist and title
            // ignoring diacritics, holds a real rating. It uses the same filter as
            // rating_OnRatingChanged.
            otherRated.Visibility = mp3Ent.Files
                .Any(x => x.Rating > 0 && x.Rating < 255 &&
                    x.Id != crt.Id &&
                    x.Artist_no_diacritics == crt.Artist_no_diacritics &&
                    x.Title_no_diacritics == crt.Title_no_diacritics)
                    ?Visibility.Visible:Visibility.Collapsed;
            CrtSongChanged?.Invoke(crtFile);
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Unhooking before Dispose ensures a closing player does not get a late key event
            // after its context is disposed.
            globalHook.KeyUp -= OnKeyUp;
            globalHook.Dispose();
            timer.Stop();
            Properties.Settings.Default.Save();
            media.Stop();
            playlist.CollectionChanged -= playlist_CollectionChanged;
            Properties.Settings.Default.PlayerX = (int)Left;
            Properties.Settings.Default.PlayerY = (int)Top;
            Properties.Settings.Default.Save();
            // The players opened after this one move down a number, so the numbers stay 1 to
            // instanceCounter, and the decrement lets the newest player left take over the shortcuts.
            foreach (var p in Application.Current.Windows.OfType<Player>().Where(x => x.privateInstanceNr > privateInstanceNr))
                --p.privateInstanceNr;
            --instanceCounter;
            mp3Ent.Dispose();
        }

        /// <summary>
        /// Returns the full path of the entry at PlaylistPos, or null if the entry is missing from
        /// the database or its file is missing from disk. Each failure shows an error only when
        /// PlayerReportMissingFile is set.
        /// </summary>
        private string CheckPlaylistEntry()
        {
            var crt = playlist[PlaylistPos];
            // Checks the database and not only the playlist copy, because the file row may have
            // been deleted since the list was loaded.
            if (mp3Ent.Files.All(x => x.Id != crt.Id))
            {
                if (Properties.Settings.Default.PlayerReportMissingFile)
                {
                    Alerts.Error("File missing from database: " + crt.Name);
                }
                return null;
            }
            string fn = crt.FullPath;
            if (!System.IO.File.Exists(fn))
            {
                if (Properties.Settings.Default.PlayerReportMissingFile)
                {
                    Alerts.Error("File not found: " + fn);
                }
                return null;
            }
            return fn;
        }

        /// <summary>
        /// Moves PlaylistPos forward to the first valid entry at or after it and returns its path,
        /// or null. On failure PlaylistPos is left on the last entry checked. The search never
        /// moves backwards.
        /// </summary>
        private string FindFirstValidPlaylistEntry(bool tryFromStart=false)
        {
            int oldPos = PlaylistPos;
            var fn = CheckPlaylistEntry();
            // Stops at the last entry; wrapping past the end happens only through the tryFromStart
            // retry below.
            while(string.IsNullOrEmpty(fn))
            {
                if(playlist.Count > 1 && PlaylistPos != playlist.Count - 1)
                {
                    ++PlaylistPos;
                }
                else
                {
                    break;
                }
                fn = CheckPlaylistEntry();
            }
            // A single retry from 0 without tryFromStart, so the recursion ends. For example, with
            // 5 entries, a start at 3 and entries 3 and 4 missing, it scans 3 to 4 and then 0 to
            // 4.
            if (tryFromStart && oldPos>0 && string.IsNullOrEmpty(fn))
            {
                PlaylistPos = 0;
                return FindFirstValidPlaylistEntry();
            }
            return fn;
        }

        /// <summary>
        /// Advances to the next valid entry and sets it as the source; media_MediaOpened_1 then
        /// starts playback. With ask false, as at the end of a file, playback stops at the end of
        /// the list without a prompt.
        /// </summary>
        private void Next(bool ask = true)
        {
            media.Stop();
            isPlaying = false;
            // A single-file player simply stops.
            if (playlist.Count == 1)
            {
                return;
            }
            if (PlaylistPos == playlist.Count - 1)
            {
                if (ask && Alerts.Ask("This is the last entry in the playlist, jump to the first?"))
                {
                    // Set to -1 so that the increment below lands on 0.
                    PlaylistPos = -1;
                }
                else
                {
                    return;
                }
            }
            PlaylistPos++;
            // An invalid next entry is skipped forward. If nothing valid remains, playback stays
            // stopped with PlaylistPos on the last entry checked.
            var fn = FindFirstValidPlaylistEntry();
            if (string.IsNullOrEmpty(fn))
            {
                return;
            }
            media.Source = new Uri(fn);
            isPlaying = true;
        }

        /// <summary>
        /// Moves to the next file automatically when one ends. While the properties dialog is open,
        /// the move is put off and props_Click makes it when the dialog closes.
        /// </summary>
        private void media_MediaEnded_1(object sender, RoutedEventArgs e)
        {
            if (isPropWndOpen)
            {
                continueOnClose = true;
                return;
            }
            Next(false);
        }

        /// <summary>
        /// Stops playback and shows the media error text; the playlist position does not change.
        /// </summary>
        private void media_MediaFailed_1(object sender, ExceptionRoutedEventArgs e)
        {
            media.Stop();
            isPlaying = false;
            MessageBox.Show(e.ErrorException.Message);
        }

        private void prev_Click_1(object sender, RoutedEventArgs e)
        {
            Previous();
        }

        /// <summary>
        /// Steps back one entry, offering to wrap to the last one from the first. An invalid entry
        /// is skipped by searching forward from the new position, not by searching further back.
        /// </summary>
        private void Previous()
        {
            media.Stop();
            isPlaying = false;
            if (PlaylistPos == 0)
            {
                if (Alerts.Ask("This is the first entry in the playlist, jump to the last?"))
                {
                    // Set to playlist.Count so that the decrement below lands on the last index.
                    PlaylistPos = playlist.Count;
                }
                else
                {
                    return;
                }
            }
            PlaylistPos--;
            var fn = FindFirstValidPlaylistEntry();
            if (string.IsNullOrEmpty(fn))
            {
                return;
            }
            media.Source = new Uri(fn);
        }

        /// <summary>
        /// While playing, Play restarts the current file from the start; otherwise it resumes.
        /// </summary>
        private void play_Click_1(object sender, RoutedEventArgs e)
        {
            if(isPlaying)
            {
                media.Position = new TimeSpan();
            }
            else
            {
                media.Play();
                isPlaying = true;
            }
        }

        /// <summary>
        /// Behaves as a toggle, the same as PlayPause.
        /// </summary>
        private void pause_Click_1(object sender, RoutedEventArgs e)
        {
            if (isPlaying)
            {
                media.Pause();
                isPlaying = false;
            }
            else
            {
                media.Play();
                isPlaying = true;
            }
        }

        private void stop_Click_1(object sender, RoutedEventArgs e)
        {
            media.Stop();
            isPlaying = false;
        }

        private void next_Click_1(object sender, RoutedEventArgs e)
        {
            Next();
        }

        private void Window_MouseDown_1(object sender, MouseButtonEventArgs e)
        {
            if(e.ChangedButton==MouseButton.Left)
            { 
                DragMove();
            }
        }

        private void close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void unrate_Click(object sender, RoutedEventArgs e)
        {
            rating.RatingValue = 0;
        }

        /// <summary>
        /// Toggles between pause and play and returns the new playing state.
        /// </summary>
        public bool PlayPause()
        {
            if (isPlaying)
            {
                media.Pause();
                isPlaying = false;
            }
            else
            {
                media.Play();
                isPlaying = true;
            }
            return isPlaying;
        }

        /// <summary>
        /// Plays the entry with the id of f. If no entry has that id, nothing changes. If the entry
        /// is no longer valid, the next valid one after it is played.
        /// </summary>
        public void JumpTo(File f)
        {
            bool jumped = false;
            for (int crt = 0; crt < playlist.Count; ++crt)
            {
                if (playlist[crt].Id == f.Id)
                {
                    PlaylistPos = crt;
                    jumped = true;
                    break;
                }
            }
            if (jumped)
            {
                media.Stop();
                isPlaying = false;
                var fn = FindFirstValidPlaylistEntry();
                if (string.IsNullOrEmpty(fn))
                {
                    return;
                }
                media.Source = new Uri(fn);
                media.Play();
            }
        }

        /// <summary>
        /// Opens the playlist editor modally on the same collection. Its changes reach this window
        /// through CollectionChanged, and a changed order is saved afterwards.
        /// </summary>
        private void pl_Click_1(object sender, RoutedEventArgs e)
        {
            if(crtPlaylist == null)
            {
                Alerts.Warning("No playlist available");
                return;
            }
            // The editor gets mp3Ent and this player, so jumps it requests act on this window.
            // JumpTo is subscribed only while the dialog is open.
            var wnd = new Playlist(playlist, PlaylistPos, crtPlaylist, mp3Ent) { Topmost = this.Topmost, Player = this };
            wnd.JumpRequest += JumpTo;
            // Lets listeners know the current song as the editor opens.
            CrtSongChanged?.Invoke(playlist[PlaylistPos]);
            wnd.ShowDialog();
            wnd.JumpRequest -= JumpTo;
            // Reordering is saved only when the editor reports a change.
            if (wnd.PlaylistChanged)
            {
                // The reorder runs off the UI thread, so every control access goes through
                // Dispatcher. The PL button stays disabled meanwhile to stop a second reorder from
                // overlapping. The task opens its own context, because the player's context is
                // used on the UI thread meanwhile.
                Task.Factory.StartNew(() =>
                {
                    Dispatcher.Invoke(() => pl_button.IsEnabled = false);
                    using (var db = new mp3ManagerEntities())
                        db.ReorderList(crtPlaylist.Id, playlist);
                    Dispatcher.Invoke(() => pl_button.ToolTip = $"Playlist ({PlaylistPos + 1} / {playlist.Count})");
                    Dispatcher.Invoke(() => pl_button.IsEnabled = true);
                });
            }
        }

        /// <summary>
        /// Shows the built info of the current entry, with the last-listened time from before this
        /// play.
        /// </summary>
        private void info_Click(object sender, RoutedEventArgs e)
        {
            Alerts.Info(playlist[PlaylistPos].BuildInfo(lastLastPlayed));
        }

        /// <summary>
        /// True while the properties dialog is open; media_MediaEnded_1 checks it before moving to
        /// the next file.
        /// </summary>
        private bool isPropWndOpen = false;
        /// <summary>
        /// Set when a file ended while the dialog was open, so props_Click moves to the next file
        /// once the dialog closes.
        /// </summary>
        private bool continueOnClose = false;

        /// <summary>
        /// Edits the current file's properties through the shared context. If the dialog returns
        /// true, the tooltip, the rating display and the playlist copy are refreshed from the
        /// database.
        /// </summary>
        private void props_Click(object sender, RoutedEventArgs e)
        {
            var crt = playlist[PlaylistPos];
            var wnd = new EditFileProperties(mp3Ent, crt.Id, true) { Owner = this };
            // Set before ShowDialog, because the file may end while the modal dialog is open.
            isPropWndOpen = true;
            if (wnd.ShowDialog()==true)
            {
                propsButton.ToolTip =
                    $"Tags: {string.Join(", ", mp3Ent.Files.Single(x => x.Id == crt.Id).Tags.OrderBy(x => x.Name).Select(x => x.Name))}{Environment.NewLine}" +
                    $"Lists: {string.Join(", ", mp3Ent.Lists.Where(x => x.File_list_map.Any(y => y.File_id == crt.Id)).OrderBy(x => x.Name).Select(x => x.Name))}";
                // The dialog may have changed the rating. The control is updated with
                // ignoreRatingChange on so the new value is not saved a second time.
                var crtFileRating = mp3Ent.Files.Single(x => x.Id == crt.Id).Rating;
                if (crtFileRating != crt.Rating)
                {
                    ignoreRatingChange = true;
                    if (crtFileRating == 255)
                    {
                        rating.RatingValue = 0;
                        ToDelButton.IsChecked = true;
                    }
                    else
                    {
                        rating.RatingValue = crtFileRating;
                        ToDelButton.IsChecked = false;
                    }
                    crt.Rating = crtFileRating;
                    ignoreRatingChange = false;
                }
                PropChanged?.Invoke();
            }
            isPropWndOpen = false;
            // Plays the next file if the current one ended while the dialog was open.
            if(continueOnClose)
            {
                Next(false);
                continueOnClose = false;
            }
            // Raised whether the dialog was confirmed or cancelled.
            RefreshLists?.Invoke(wnd.NewTagAdded, wnd.NewListAdded, wnd.NewGenreAdded);
        }

        /// <summary>
        /// Checking the toggle stores 255 as the delete marker. Unchecking stores 0, so any earlier
        /// star rating is lost.
        /// </summary>
        private void toDel_Click(object sender, RoutedEventArgs e)
        {
            var crt = playlist[PlaylistPos];
            var crtFile = mp3Ent.Files.SingleOrDefault(x => x.Id == crt.Id);
            if (crtFile == null)
            {
                throw new InvalidOperationException("Can not find the playing file in database");
            }
            // Both the tracked row and the playlist copy are set, as in rating_OnRatingChanged.
            crt.Rating = crtFile.Rating = ToDelButton.IsChecked == true ? (byte)255 : (byte)0;
            mp3Ent.SaveChanges();
            PropChanged?.Invoke();
        }

        /// <summary>
        /// Stops the timer from moving the thumb while the user drags it.
        /// </summary>
        private void position_GotMouseCapture(object sender, MouseEventArgs e)
        {
            sliderDragged = true;
        }

        /// <summary>
        /// Seeks to where the slider was released. A failed seek is only logged, and the drag flag
        /// is cleared in either case so the timer resumes.
        /// </summary>
        private void position_LostMouseCapture(object sender, MouseEventArgs e)
        {
            try
            {
                media.Position = TimeSpan.FromMilliseconds(position.Value);
            }
            catch (Exception ex)
            {
                Alerts.Debug(ex);
            }
            sliderDragged = false;
        }
    }
}
