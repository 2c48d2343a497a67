using System;
using System.Windows;

namespace BBCSharp
{
    /// <summary>
    /// Message boxes of the program. MessageBox.Show runs its own loop, so these may also be called
    /// from a background thread.
    /// </summary>
    public static class Alerts
    {
        public static bool Ask(string text)
        {
            return MessageBox.Show(text, "Question", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
        }

        public static void Error(string text)
        {
            MessageBox.Show(text, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        public static void Error(Exception ex)
        {
            Error(ex.Message);
        }

        public static void Warning(string text)
        {
            MessageBox.Show(text, "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        public static void Info(string text)
        {
            MessageBox.Show(text, "Info", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Written to the debug trace only, never shown.
        /// </summary>
        public static void Debug(object what)
        {
            System.Diagnostics.Debug.WriteLine(what);
        }
    }
}
