using System.Collections.Generic;
using System.Linq;

namespace BBCSharp
{
    /// <summary>
    /// Names shown with check boxes. The ticked names stay ticked when AvailableItems is set again.
    /// </summary>
    public partial class ListSelector
    {
        private List<string> availableItems = new List<string>();

        public ListSelector()
        {
            InitializeComponent();
        }

        public List<string> AvailableItems
        {
            get { return availableItems; }
            set
            {
                // The ticked names are copied into an array first, and the selection is rebuilt
                // from that copy once the new items are in place.
                var ticked = SelectedItems;
                availableItems = value;
                list.ItemsSource = value;
                foreach (var name in ticked)
                {
                    Add(name);
                }
            }
        }

        public string[] SelectedItems => list.SelectedItems.Cast<string>().ToArray();

        public void Add(string name)
        {
            // Names missing from the new items are dropped, and a name already ticked is not added
            // twice.
            if (availableItems.Contains(name) && !list.SelectedItems.Contains(name))
            {
                list.SelectedItems.Add(name);
            }
        }
    }
}
