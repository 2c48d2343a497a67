/*
 * Dialog that offers the non-special lists of App.Mp3Ent, sorted by name, and preselects the first
 * one. By default only lists with at least one file mapping are shown. The window binds to itself,
 * and the button closes it with a true result, leaving CrtList as the choice.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace mp3Manager
{
    /// <summary>
    /// Interaction logic for ListSelector.xaml
    /// </summary>
    public partial class ListSelector : Window
    {
        readonly List<List> list;
        public List<List> ListList => list;
        public List CrtList { get; set; }

        public ListSelector(bool skipEmptyLists = true)
        {
            // Passing false also keeps lists that have no File_list_map entries.
            list = skipEmptyLists ?
                       App.Mp3Ent.Lists.Where(x => !x.Is_special && x.File_list_map.Any())
                          .OrderBy(x => x.Name)
                          .ToList() :
                       App.Mp3Ent.Lists.Where(x => !x.Is_special)
                          .OrderBy(x => x.Name)
                          .ToList();
            if (list.Count > 0) {
                CrtList = list[0];
            }
            InitializeComponent();
            DataContext = this;
        }

        void Button_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }
    }
}
