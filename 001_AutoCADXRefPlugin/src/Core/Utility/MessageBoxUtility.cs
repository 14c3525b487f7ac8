using System.Windows;

namespace ElviDor.Utility
{
    public static class MessageBoxUtility
    {
        public static void ShowMessage(string msg, string title)
        {
            MessageBox.Show(msg, title, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
