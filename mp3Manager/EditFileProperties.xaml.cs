using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace mp3Manager
{
    /// <summary>
    /// Interaction logic for EditFileProperties.xaml
    /// </summary>
    public partial class EditFileProperties : Window
    {
        private readonly File f;
        private readonly mp3ManagerEntities mp3Ent;

        public bool NewTagAdded { get; private set; }
        public bool NewListAdded { get; private set; }
        public bool NewGenreAdded { get; private set; }

        public EditFileProperties(mp3ManagerEntities mp3Ent, long fileId, bool ratingVisible = true)
        {
            InitializeComponent();
            this.mp3Ent = mp3Ent;
            f = mp3Ent.Files.SingleOrDefault(x => x.Id == fileId);
            if (f == null)
            {
                throw new InvalidOperationException("Invalid file id: " + fileId);
            }

            NewListAdded = NewGenreAdded = NewTagAdded = false;
            ratingPanel.Visibility = ratingVisible ? Visibility.Visible : Visibility.Collapsed;
        }

        private void cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void apply_Click(object sender, RoutedEventArgs e)
        {
            // Genres are limited to 80 characters; the user must confirm truncation, or nothing is
            // saved.
            if (genre.Text.Length > 80)
            {
                if (!BBCSharp.Alerts.Ask("Genre exceeds 80 characters, will be truncated. Continue?"))
                    return;

                genre.Text = genre.Text.Remove(80);
            }

            if (unrated.IsChecked.GetValueOrDefault())
            {
                f.Rating = 0;
            }
            else if (toDel.IsChecked.GetValueOrDefault())
            {
                // 255 marks a file for deletion, and 0 means unrated; ratings 1 to 5 are real
                // scores.
                f.Rating = 255;
            }
            else
            {
                // Before a real rating is saved, other copies with the same diacritic-free artist
                // and title that already hold a rating of 1 to 5 are listed, so the user can
                // cancel. If no rate button is checked, the rating stays unchanged.
                var ratedWith = mp3Ent.Files
                    .Where(x => x.Rating > 0 && x.Rating < 255 && x.Id != f.Id && x.Artist_no_diacritics == f.Artist_no_diacritics && x.Title_no_diacritics == f.Title_no_diacritics)
                    .Select(x => x.Rating).ToArray();
                if (ratedWith.Length > 0)
                {
                    if (!BBCSharp.Alerts.Ask($"Other copy of{Environment.NewLine}{f.Artist} - {f.Title}{Environment.NewLine}is already rated {string.Join(",", ratedWith)}{Environment.NewLine}Do you want to continue?"))
                        return;
                }

                if (rate1.IsChecked.GetValueOrDefault())
                {
                    f.Rating = 1;
                }
                else if (rate2.IsChecked.GetValueOrDefault())
                {
                    f.Rating = 2;
                }
                else if (rate3.IsChecked.GetValueOrDefault())
                {
                    f.Rating = 3;
                }
                else if (rate4.IsChecked.GetValueOrDefault())
                {
                    f.Rating = 4;
                }
                else if (rate5.IsChecked.GetValueOrDefault())
                {
                    f.Rating = 5;
                }
            }

            // Checked before f.Genre changes, so it is true only when no file, this one included,
            // already had this genre.
            NewGenreAdded = mp3Ent.Files.All(x => x.Genre != genre.Text);
            f.Genre = genre.Text;

            // Tags and list memberships are rebuilt from the selectors rather than diffed, so the
            // selectors must hold every wanted item. Single throws if a selected name has no
            // matching row.
            f.Tags.Clear();
            foreach (var tag in tagSelector.SelectedItems.Select(item => mp3Ent.Tags.Single(x => x.Name == item)).ToList())
            {
                f.Tags.Add(tag);
            }

            f.File_list_map.Clear();
            foreach (var list in listSelector.SelectedItems.Select(item => mp3Ent.Lists.Single(x => x.Name == item)).ToList())
            {
                // Memberships are added as new map rows keyed by this file and the list.
                f.File_list_map.Add(new File_list_map { File_id = f.Id, List_id = list.Id });
            }

            f.Comment = obsTxt.Text;

            mp3Ent.SaveChanges();

            DialogResult = true;
            Close();
        }
        private void addNewList_Click(object sender, RoutedEventArgs e)
        {
            if (newList.Text == "")
                throw new InvalidOperationException("A list must have a name");
            // Names are compared without regard to case, so "Rock" and "rock" count as duplicates.
            if (mp3Ent.Lists.Any(x => x.Name.ToLower() == newList.Text.ToLower()))
            {
                BBCSharp.Alerts.Error("List already defined");
                return;
            }

            // The list is saved at once, not on Apply, so it exists even if the dialog is
            // cancelled.
            mp3Ent.Lists.Add(new List() { Name = newList.Text, Created_date = DateTime.Now, Changed_date = DateTime.Now });
            mp3Ent.SaveChanges();
            NewListAdded = true;
            // Special lists are never offered; the choices are reloaded so the new name can be
            // selected.
            listSelector.AvailableItems =
                mp3Ent.Lists.Where(x => !x.Is_special).OrderBy(x => x.Name).Select(x => x.Name).ToList();
            listSelector.Add(newList.Text);
            newList.Text = "";
        }

        private void addNewTag_Click(object sender, RoutedEventArgs e)
        {
            if (newTag.Text == "")
                throw new InvalidOperationException("Can not add empty tag");
            if (mp3Ent.Tags.Any(x => x.Name.ToLower() == newTag.Text.ToLower()))
            {
                BBCSharp.Alerts.Error("Tag already defined");
                return;
            }

            // The tag is saved immediately and so survives Cancel, as with new lists.
            mp3Ent.Tags.Add(new Tag() { Name = newTag.Text });
            mp3Ent.SaveChanges();
            NewTagAdded = true;
            tagSelector.AvailableItems = mp3Ent.Tags.OrderBy(x => x.Name).Select(x => x.Name).ToList();
            tagSelector.Add(newTag.Text);
            newTag.Text = "";
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            listSelector.AvailableItems =
                mp3Ent.Lists.Where(x => !x.Is_special).OrderBy(x => x.Name).Select(x => x.Name).ToList();
            tagSelector.AvailableItems = mp3Ent.Tags.OrderBy(x => x.Name).Select(x => x.Name).ToList();
            genre.ItemsSource = mp3Ent.Files.Select(x => x.Genre).Distinct().OrderBy(x => x.ToLower()).ToList();
            // Ratings other than 0-5 and 255 leave every rate button unchecked.
            switch (f.Rating)
            {
                case 0:
                    unrated.IsChecked = true;
                    break;
                case 1:
                    rate1.IsChecked = true;
                    break;
                case 2:
                    rate2.IsChecked = true;
                    break;
                case 3:
                    rate3.IsChecked = true;
                    break;
                case 4:
                    rate4.IsChecked = true;
                    break;
                case 5:
                    rate5.IsChecked = true;
                    break;
                case 255:
                    toDel.IsChecked = true;
                    break;
            }
            genre.SelectedItem = f.Genre;
            foreach (var tag in f.Tags)
            {
                tagSelector.Add(tag.Name);
            }

            // Only non-special lists appear in the selector; a file's membership in special lists
            // is dropped when Apply rebuilds File_list_map.
            foreach (var list in mp3Ent.Lists.Where(x => x.File_list_map.Any(flm => flm.File_id == f.Id)))
            {
                listSelector.Add(list.Name);
            }

            obsTxt.Text = f.Comment;
        }
    }
}
