/*
 * Dialog that applies rating, genre, tag, list and comment changes to a set of files given by id,
 * and can create new lists and tags. apply_Click loads each file, changes each property whose keep
 * box is not checked, then saves everything with one SaveChanges. The NewTagAdded, NewListAdded
 * and NewGenreAdded flags tell the caller which new values now exist. Window_Loaded fills the
 * selectors and the genre choices from the database.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using BBCSharp;

namespace mp3Manager
{
    public partial class EditListProperties
    {
        private readonly List<long> fileIdList;

        public bool NewTagAdded { get; private set; }
        public bool NewListAdded { get; private set; }
        public bool NewGenreAdded { get; private set; }

        public EditListProperties(List<long> fl)
        {
            InitializeComponent();
            fileIdList = fl;
            NewListAdded = NewGenreAdded = NewTagAdded = false;
        }


        private void cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }


        private void apply_Click(object sender, RoutedEventArgs e)
        {
            // With no files, the dialog closes without setting DialogResult.
            if (fileIdList.Count == 0)
            {
                Alerts.Error("No files to apply to");
                Close();
                return;
            }

            if (keepGenre.IsChecked != true)
            {
                if (string.IsNullOrEmpty(genre.Text) && !Alerts.Ask("Do you really want to clear genre?"))
                    return;
                if (genre.Text.Length > 80)
                {
                    if (!Alerts.Ask("Genre exceeds 80 characters, will be truncated. Continue?"))
                        return;
                    // Example: a 95-character genre keeps its first 80 characters.
                    genre.Text = genre.Text.Remove(80);
                }
                // Checked before any file is changed, so it is true only when no stored file
                // already has this genre.
                NewGenreAdded = App.Mp3Ent.Files.All(x => x.Genre != genre.Text);
            }

            //quick exit
            if (keepRating.IsChecked == true)
                if (keepGenre.IsChecked == true)
                    if (keepDescription.IsChecked == true && tagSelector.SelectedItems.Length == 0)
                        if (addTagToExisting.IsChecked == true || removeTags.IsChecked == true)
                            if (listSelector.SelectedItems.Length == 0)
                                if (addListToExisting.IsChecked == true || removeLists.IsChecked == true)
                                {
                                    // Reached only when every keep box is checked, no tags or
                                    // lists are selected and both tag and list modes are add or
                                    // remove; replace mode with an empty selection would clear
                                    // them, so it does not exit here.
                                    Alerts.Warning("Nothing to do");
                                    return;
                                }

            Wait waitDlg = null;
            // The wait dialog appears only when the file count reaches the configured limit.
            if (fileIdList.Count >= Properties.Settings.Default.SetPropertiesWaitDlgLimit)
            {
                waitDlg = new Wait { Max = fileIdList.Count };
                waitDlg.Start();
            }

            // Selected names are resolved to entities once, before the loop; Single throws if a
            // name is missing or duplicated.
            var newTags = tagSelector.SelectedItems.Select(item => App.Mp3Ent.Tags.Single(x => x.Name == item)).ToList();

            var newLists = listSelector.SelectedItems.Select(item => App.Mp3Ent.Lists.Single(x => x.Name == item)).ToList();

            foreach (var id in fileIdList)
            {
                var f = App.Mp3Ent.Files.Single(x => x.Id == id);
                // 255 marks a file for deletion; if no rating button is checked, the rating stays
                // as it was.
                if (keepRating.IsChecked != true)
                {
                    if (unrated.IsChecked == true)
                        f.Rating = 0;
                    else if (rate1.IsChecked == true)
                        f.Rating = 1;
                    else if (rate2.IsChecked == true)
                        f.Rating = 2;
                    else if (rate3.IsChecked == true)
                        f.Rating = 3;
                    else if (rate4.IsChecked == true)
                        f.Rating = 4;
                    else if (rate5.IsChecked == true)
                        f.Rating = 5;
                    else if (toDel.IsChecked == true)
                        f.Rating = 255;
                }

                if (keepGenre.IsChecked != true)
                    f.Genre = genre.Text;

                // Add skips tags already present, remove drops matching ones, and the remaining
                // mode replaces the whole set, so replace with no tags selected clears every tag.
                if (addTagToExisting.IsChecked == true)
                {
                    foreach (var tag in newTags)
                        if (f.Tags.All(x => x.Id != tag.Id))
                            f.Tags.Add(tag);
                }
                else if (removeTags.IsChecked == true)
                {
                    foreach (var tag in newTags)
                        if (f.Tags.Any(x => x.Id == tag.Id))
                            f.Tags.Remove(tag);
                }
                else
                {
                    f.Tags.Clear();
                    foreach (var tag in newTags)
                        f.Tags.Add(tag);
                }

                // Lists follow the same three modes, but membership is stored as File_list_map
                // rows that carry the file and list ids.
                if (addListToExisting.IsChecked == true)
                {
                    foreach (var list in newLists)
                        if (f.File_list_map.All(x => x.List_id != list.Id))
                            f.File_list_map.Add(new File_list_map() {File_id = f.Id, List_id = list.Id});
                }
                else if (removeLists.IsChecked == true)
                {
                    foreach (var list in newLists)
                        if (f.File_list_map.Any(x => x.List_id == list.Id))
                            f.File_list_map.Remove(f.File_list_map.Single(x => x.List_id == list.Id));
                }
                else
                {
                    f.File_list_map.Clear();
                    foreach (var list in newLists)
                        f.File_list_map.Add(new File_list_map() { File_id = f.Id, List_id = list.Id });
                }

                if (keepDescription.IsChecked != true)
                    f.Comment = obsTxt.Text;

                if (waitDlg != null)
                    waitDlg++;
            }
            // Nothing is saved until every file has been processed.
            App.Mp3Ent.SaveChanges();
            if(waitDlg != null)
                waitDlg.Stop();
            Alerts.Info("Saved");

            DialogResult = true;
            Close();
        }


        /// <summary>
        /// An empty name throws instead of alerting; the duplicate check ignores case. The list is
        /// saved at once, independent of Apply, and then added to the selection.
        /// </summary>
        private void addNewList_Click(object sender, RoutedEventArgs e)
        {
            if (newList.Text == "")
                throw new System.InvalidOperationException("A list must have a name");
            if (App.Mp3Ent.Lists.Any(x => x.Name.ToLower() == newList.Text.ToLower()))
            {
                Alerts.Error("List already defined");
                return;
            }
            App.Mp3Ent.Lists.Add(new List { Name = newList.Text, Created_date = DateTime.Now, Changed_date = DateTime.Now });
            App.Mp3Ent.SaveChanges();
            NewListAdded = true;
            // Special lists are left out of the choices, matching Window_Loaded.
            listSelector.AvailableItems = App.Mp3Ent.Lists.Where(x => !x.Is_special).OrderBy(x => x.Name).Select(x => x.Name).ToList();
            listSelector.Add(newList.Text);
            newList.Text = "";
        }


        /// <summary>
        /// Same flow as addNewList_Click, but for tags, and no tag is excluded from the refreshed
        /// choices.
        /// </summary>
        private void addNewTag_Click(object sender, RoutedEventArgs e)
        {
            if (newTag.Text == "")
                throw new System.InvalidOperationException("Can not add empty tag");
            if (App.Mp3Ent.Tags.Any(x => x.Name.ToLower() == newTag.Text.ToLower()))
            {
                Alerts.Error("Tag already defined");
                return;
            }
            App.Mp3Ent.Tags.Add(new Tag { Name = newTag.Text });
            App.Mp3Ent.SaveChanges();
            NewTagAdded = true;
            tagSelector.AvailableItems = App.Mp3Ent.Tags.OrderBy(x => x.Name).Select(x => x.Name).ToList();
            tagSelector.Add(newTag.Text);
            newTag.Text = "";
        }


        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            listSelector.AvailableItems = App.Mp3Ent.Lists.Where(x => !x.Is_special).OrderBy(x => x.Name).Select(x => x.Name).ToList();
            tagSelector.AvailableItems = App.Mp3Ent.Tags.OrderBy(x => x.Name).Select(x => x.Name).ToList();
            // Genres are deduplicated, then sorted without regard to case.
            genre.ItemsSource = App.Mp3Ent.Files.Select(x => x.Genre).Distinct().OrderBy(x => x.ToLower()).ToList();
        }
    }
}
