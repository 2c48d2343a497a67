using System;
using System.Windows;
using System.Windows.Controls;

namespace mp3Manager
{
    /// <summary>
    /// Five marks for a rating of 0 to 5; a click on mark n sets the rating to n.
    /// </summary>
    public partial class RatingControl
    {
        private int ratingValue;

        /// <summary>
        /// Raised each time RatingValue is set, by a click or by code, even to the same value.
        /// </summary>
        public event Action OnRatingChanged;

        public RatingControl()
        {
            InitializeComponent();
            ShowMarks();
        }

        public int RatingValue
        {
            get { return ratingValue; }
            set
            {
                ratingValue = value;
                ShowMarks();
                OnRatingChanged?.Invoke();
            }
        }

        private void ShowMarks()
        {
            foreach (Button mark in marks.Children)
            {
                mark.Content = int.Parse((string)mark.Tag) <= ratingValue ? "\u2605" : "\u2606";
            }
        }

        private void mark_Click(object sender, RoutedEventArgs e)
        {
            RatingValue = int.Parse((string)((Button)sender).Tag);
        }
    }
}
