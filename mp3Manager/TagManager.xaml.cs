/*
 * Edits the tag table through a detached list of Id/Name rows copied from App.Mp3Ent at
 * construction and bound when the window loads. Saving maps the grid back onto the context:
 * positive Ids rename existing tags, other rows become new tags, and stored tags absent from the
 * grid are removed, all committed by one SaveChanges. Deleting unused tags bypasses the grid,
 * removes tags linked to no file after confirmation, saves at once and rebuilds the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using BBCSharp;

namespace mp3Manager
{
    public partial class TagManager
    {

        private class GridItem
        {
            public long Id { get; set; }
            public string Name { get; set; }
        }

        /// <summary>
        /// Grid edits change only these copies; the context is untouched until save.
        /// </summary>
        private readonly List<GridItem> tagList;

        public TagManager()
        {
            InitializeComponent();

            tagList = App.Mp3Ent.Tags.Select(x => new GridItem { Id = x.Id, Name = x.Name }).ToList();
        }


        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            grid.ItemsSource = tagList;
            SetTagCount(tagList.Count);
        }


        private void save_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var usedIds = new List<long>();

                foreach (GridItem item in grid.ItemsSource)
                {
                    // A row added in the grid keeps the default Id 0 and is treated as a new tag.
                    if (item.Id > 0)
                    {
                        usedIds.Add(item.Id);
                        // If no stored tag has this Id, Single throws and the catch reports it,
                        // leaving the window open.
                        App.Mp3Ent.Tags.Single(x=>x.Id == item.Id).Name = item.Name;
                    }
                    else
                    {
                        App.Mp3Ent.Tags.Add(new Tag {Name = item.Name});
                    }
                }

                // Ids collected above mark the tags still present; any stored tag whose row was
                // deleted is removed.
                foreach (var tag in App.Mp3Ent.Tags)
                {
                    if (!usedIds.Contains(tag.Id))
                        App.Mp3Ent.Tags.Remove(tag);
                }

                App.Mp3Ent.SaveChanges();
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                Alerts.Error(ex);
            }
        }

        private void cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void SetTagCount(int nr)
        {
            tagCount.Text = $"{nr} tags";
        }

        private void grid_CurrentCellChanged(object sender, EventArgs e)
        {
            SetTagCount(grid.Items.Count - 1);
        }

        private void delUnused_Click(object sender, RoutedEventArgs e)
        {
            // A tag counts as unused when no file references it.
            var unusedTags = App.Mp3Ent.Tags.Where(x => x.Files.Any() == false).ToList();
            if (unusedTags.Count > 0)
            {
                if (!Alerts.Ask("All unused tags will be deleted, do you want to continue?"))
                    return;
                foreach (var tag in unusedTags)
                {
                    App.Mp3Ent.Tags.Remove(tag);
                }
                App.Mp3Ent.SaveChanges();
                // The list is rebuilt from the context, so any unsaved grid edits are replaced.
                // The source is cleared first because the same list instance is rebound.
                grid.ItemsSource = null;
                tagList.Clear();
                tagList.AddRange(App.Mp3Ent.Tags.Select(x => new GridItem { Id = x.Id, Name = x.Name }).ToList());
                grid.ItemsSource = tagList;
                SetTagCount(tagList.Count);
                Alerts.Info($"{unusedTags.Count} tags removed");
            }
            else
            {
                Alerts.Warning("No unused tags");
            }
        }
    }
}
