/*
 * Shows a message with a single OK button and a warning icon.
 */
using System.Windows;

namespace ElviDor.Utility
{
    public static class MessageBoxUtility
    {
        public static void ShowMessage(string message, string title)
        {
            MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
