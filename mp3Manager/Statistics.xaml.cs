/*
 * Shows collection statistics from the shared App.Mp3Ent context. The constructor builds the
 * summary text before InitializeComponent and before setting DataContext, so the GeneralStats
 * binding reads a filled value even though the plain field raises no change notification.
 * LoadTopAsync runs LoadTop on a worker task to fill ds with the top artists at or above
 * minRating, then rebinds the list. The rating radio buttons update minRating and request a
 * reload. The isLoading flag, together with a recheck after the await, keeps only the latest
 * choice on screen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using BBCSharp;

namespace mp3Manager
{
    public partial class Statistics
    {
        public string GeneralStats => genStats;
        public List<ArtistCnt> GridDs => ds;


        private string genStats;
        private int minRating = 1;
        private bool isLoading;
        private readonly List<ArtistCnt> ds = new List<ArtistCnt>();

        public Statistics()
        {
            SetGenStats();

            InitializeComponent();
            DataContext = this;

            LoadTopAsync(minRating);
        }


        private void SetGenStats()
        {
            // Length is treated as seconds. The cast to int? lets an empty Files table sum to null
            // and fall back to 0. For example, 90061 seconds prints as 1 days 01 hours 01 min 01
            // sec.
            var length =
                new TimeSpan(0, 0, App.Mp3Ent.Files.Sum(x => (int?)x.Length) ?? 0);

            var sb = new StringBuilder();
            // Property names in RatingCount must match the column aliases. A rating with no files
            // has no entry and prints 0.
            var ratingCounts = App.Mp3Ent.Database.SqlQuery<RatingCount>("select rating, count(*) as cnt from files group by rating")
                .ToDictionary(g => g.rating, g => g.cnt);
            // Rating 0 is shown as unrated and 255 as ToDel. Other ratings outside 1 to 5 are
            // counted in the dictionary but never printed.
            sb.AppendFormat("unrated: {0}{1}", (ratingCounts.ContainsKey(0) ? ratingCounts[0] : 0), Environment.NewLine);
            sb.AppendFormat("R1: {0}, ", (ratingCounts.ContainsKey(1) ? ratingCounts[1] : 0));
            sb.AppendFormat("R2: {0}, ", (ratingCounts.ContainsKey(2) ? ratingCounts[2] : 0));
            sb.AppendFormat("R3: {0}, ", (ratingCounts.ContainsKey(3) ? ratingCounts[3] : 0));
            sb.AppendFormat("R4: {0}, ", (ratingCounts.ContainsKey(4) ? ratingCounts[4] : 0));
            sb.AppendFormat("R5: {0}{1}", (ratingCounts.ContainsKey(5) ? ratingCounts[5] : 0), Environment.NewLine);
            sb.AppendFormat("ToDel: {0}{1}", (ratingCounts.ContainsKey(255) ? ratingCounts[255] : 0), Environment.NewLine);


            // Distinct artists are counted on Artist, so spellings that differ only in diacritics
            // count separately here, unlike the top list. Files whose Last_listened is null count
            // as never listened.
            genStats = $"Your music collection has:{Environment.NewLine}{App.Mp3Ent.Directories.Count()} directories{Environment.NewLine}{App.Mp3Ent.Files.Count()} mp3 files{Environment.NewLine}from {App.Mp3Ent.Files.Select(x => x.Artist).Distinct().Count()} artists{Environment.NewLine}total length: {length.Days} days {length.Hours:00} hours {length.Minutes:00} min {length.Seconds:00} sec{Environment.NewLine}{sb}never listened in mp3Manager: {App.Mp3Ent.Files.Count(x => x.Last_listened == null)}";
        }


        private async void LoadTopAsync(int r)
        {
            // One load runs at a time, because LoadTop fills ds and uses the shared context. A
            // rating chosen meanwhile is loaded when the running load ends.
            if (isLoading)
                return;
            isLoading = true;
            Tuple<int, int> result;
            try
            {
                // The query runs on a thread-pool task. The continuation resumes on the UI thread,
                // so resetting the flag and touching the controls below happen there.
                result = await System.Threading.Tasks.Task<Tuple<int, int>>.Factory.StartNew(() => LoadTop(r));
            }
            finally
            {
                isLoading = false;
            }
            // A result for an outdated rating is dropped and the current one is loaded. For
            // example, while rating 1 loads the user picks 3; when it ends, r is 1 and minRating
            // is 3, so 3 is loaded instead.
            if (r != minRating)
            {
                LoadTopAsync(minRating);
                return;
            }

            // ds is the same list instance and raises no change notification, so the source is
            // cleared first to force the grid to refresh.
            list.ItemsSource = null;
            list.ItemsSource = ds;
            totalArtTop.Text = $"{result.Item1} artists, {result.Item2} songs";
        }


        private Tuple<int, int> LoadTop(int r)
        {
            int resArt = 0, resSongs = 0;
            var limit = Properties.Settings.Default.ArtistTopCount;

            ds.Clear();

            // Files marked 255 are excluded and artists are grouped by the no-diacritics key. At
            // most ArtistTopCount groups are kept, with the largest song counts first.
            var top = App.Mp3Ent.Files.Where(x => x.Rating >= r && x.Rating < 255).GroupBy(x => x.Artist_no_diacritics).Select(g => new { artistNd = g.Key, count = g.Count() }).OrderByDescending(x => x.count).Take(limit);
            foreach (var t in top)
            {
                // The displayed name comes from the first file matching the key, which costs one
                // extra query per artist.
                ds.Add(new ArtistCnt { Artist = App.Mp3Ent.Files.First(x => x.Artist_no_diacritics == t.artistNd).Artist, ArtistND = t.artistNd, Count = t.count });
                resArt++;
                resSongs += t.count;
            }

            return new Tuple<int, int>(resArt, resSongs);
        }


        private void close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }


        private void RateLimitChanged(object sender, RoutedEventArgs e)
        {
            // TryParse sets minRating to 0 when the content is not a number, so it is reset to 1.
            if (!int.TryParse(((RadioButton)sender).Content.ToString(), out minRating))
            {
                minRating = 1;
            }
            LoadTopAsync(minRating);
        }


        private void DG_Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            var link = (Hyperlink)e.OriginalSource;

            // The link's NavigateUri string is matched as the no-diacritics artist key, with the
            // same rating filter as the top list. AsNoTracking keeps these files out of the shared
            // context's tracking.
            var pl = new Playlist(new System.Collections.ObjectModel.ObservableCollection<File>(App.Mp3Ent.Files.AsNoTracking().Where(x => x.Artist_no_diacritics == link.NavigateUri.OriginalString && x.Rating >= minRating && x.Rating < 255).OrderByDescending(x => x.Rating).ThenByDescending(x => x.Title))) {Owner = this};
            pl.ShowDialog();
        }


        private class RatingCount
        {
            public byte rating { get; set; }
            public int cnt { get; set; }
        }

		/// <summary>
		/// One row of the top list: the display name, the grouping key and the number of qualifying
		/// songs.
		/// </summary>
		public class ArtistCnt
		{
			public string Artist { get; set; }
			public string ArtistND { get; set; }
			public int Count { get; set; }
		}
	}
}
