/*
 * Dialog that lets the user pick one artist from the distinct, non-empty artist names of all files
 * in App.Mp3Ent, sorted alphabetically. The window binds to itself, and both the button and a
 * double-click close it with a true result once an artist is selected.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace mp3Manager
{
    public partial class ArtistList : Window
    {
        public List<string> List { get; }
        public string Current { get; set; }

        public ArtistList()
        {
            List = App.Mp3Ent.Files.Select(x => x.Artist)
                       .Distinct()
                       .Where(x => !string.IsNullOrEmpty(x))
                       .OrderBy(x => x)
                       .ToList();
            // With no artists, Current stays null, so neither close handler accepts.
            if (List.Count > 0) {
                Current = List[0];
            }
            InitializeComponent();
            DataContext = this;
        }

        void Button_Click(object sender, RoutedEventArgs e)
        {
            if (Current == null) return;

            DialogResult = true;
            this.Close();
        }

        private void ListCombo_OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (Current == null) return;

            DialogResult = true;
            this.Close();
        }
    }
}
