/*
 * Dialog that edits the shared directory list in place and records the paths it adds and removes
 * in Added and Deleted. OK saves the list only if something changed and returns that flag as
 * DialogResult; Cancel reloads the list to discard the edits.
 */
using BBCSharp;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;

namespace mp3Manager
{
    public partial class EditDirectoryList
    {
        /// <summary>
        /// Set by any add or removal; it decides saving on OK, reloading on Cancel and the dialog
        /// result.
        /// </summary>
        private bool change;

        private readonly DirectoryList directoryList;


        public List<string> Added { get; } = new List<string>();

        public List<string> Deleted { get; } = new List<string>();


        public EditDirectoryList(DirectoryList dl)
        {
            InitializeComponent();
            directoryList = dl;
            dirList.ItemsSource = directoryList;
            DataContext = this;
        }


        private void delete_Click(object sender, RoutedEventArgs e)
        {
            RemoveFromList();
        }


        /// <summary>
        /// Works on the selected index and moves the selection to the previous item; removing the
        /// first item (i = 0) leaves nothing selected.
        /// </summary>
        private void RemoveFromList()
        {
            int i = dirList.SelectedIndex;
            if (!Alerts.Ask(string.Format("Are you sure you want to remove folder '{0}' from mp3Manager? (the folder and its contents are not affected in any way)", directoryList[i])))
                return;
            dirList.SelectedIndex = -1;
            Deleted.Add(directoryList[i]);
            directoryList.RemoveAt(i);
            dirList.SelectedIndex = i-1;
            
            change = true;
        }


        private void ok_Click(object sender, RoutedEventArgs e)
        {
            if (change)
                directoryList.Save();
            DialogResult = change;
            Close();
        }


        private void cancel_Click(object sender, RoutedEventArgs e)
        {
            if (change)
                directoryList.Load();
            DialogResult = false;
            Close();
        }


        private void explore_Click(object sender, RoutedEventArgs e)
        {
            // Opens the selected folder through the shell.
            Process.Start(dirList.SelectedItem.ToString());
        }


        private void add_Click(object sender, RoutedEventArgs e)
        {
            using (var fbd = new FolderBrowserDialog())
            {
                // A cancelled browse or a path already in the list changes nothing.
                if (fbd.ShowDialog() != System.Windows.Forms.DialogResult.OK || directoryList.Contains(fbd.SelectedPath))
                    return;
                directoryList.Add(fbd.SelectedPath);
                Added.Add(fbd.SelectedPath);
                change = true;
            }
        }
    }
}
