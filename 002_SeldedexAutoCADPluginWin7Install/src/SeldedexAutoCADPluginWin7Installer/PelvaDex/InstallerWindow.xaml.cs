/*
 * Drives a WPF setup window built from three panels, licence, progress and message, and ShowPage
 * leaves only the requested panel visible. Each public Show method fills in a title and text
 * before switching panels; the three progress variants share one panel and reset its bar to zero.
 * Clicking Install raises InstallRequested with the scope read from the radio buttons, so the
 * install itself runs in a subscriber. The window then changes only when that code calls
 * UpdateProgress or one of the Show methods.
 */
using System;
using System.Windows;

namespace PelvaDex
{
    /// <summary>
    /// The setup window: its pages are the licence (with the install scope), the progress of installing,
    /// of removing an existing installation and of uninstalling, the two finish pages and the error page.
    /// </summary>
    public partial class InstallerWindow : Window
    {
        public InstallerWindow()
        {
            this.InitializeComponent();
        }

        public event EventHandler<InstallScopeEventArgs> InstallRequested;

        public void ShowLicensePage()
        {
            // When an all-users install is not allowed, that option is disabled and current-user
            // is preselected, so the buttons never start on a choice that cannot be made.
            bool allUsersAllowed = InstallerEnvironment.CanInstallForAllUsers();
            this.AllUsersScope.IsEnabled = allUsersAllowed;
            this.AllUsersScope.IsChecked = allUsersAllowed;
            this.CurrentUserScope.IsChecked = !allUsersAllowed;
            this.ShowPage(this.LicensePage);
        }

        public void ShowProgressPage(string message)
        {
            this.ShowProgress("Installing Seldedex AutoCAD Plugin", message);
        }

        public void ShowRemoveExistingProgressPage(string message)
        {
            this.ShowProgress("Removing the existing installation", message);
        }

        public void ShowUninstallProgressPage(string message)
        {
            this.ShowProgress("Uninstalling Seldedex AutoCAD Plugin", message);
        }

        public void UpdateProgress(int percentage, string message)
        {
            // Clamps to 0..100 before setting the bar: for example 130 shows as 100 and -5 as 0.
            this.ProgressBar.Value = Math.Max(0, Math.Min(100, percentage));
            this.ProgressMessage.Text = message;
        }

        public void ShowFinishPage()
        {
            this.ShowMessage("Setup complete", "Seldedex AutoCAD Plugin has been installed. Start AutoCAD to use it.");
        }

        public void ShowUninstallFinishPage()
        {
            this.ShowMessage("Uninstall complete", "Seldedex AutoCAD Plugin has been removed from this computer.");
        }

        public void ShowErrorPage(string message)
        {
            this.ShowMessage("Setup failed", message);
        }

        private void ShowProgress(string title, string message)
        {
            this.ProgressTitle.Text = title;
            // Resets the bar to zero each time a progress page is shown, so a removal followed by
            // an install starts from an empty bar.
            this.UpdateProgress(0, message);
            this.ShowPage(this.ProgressPage);
        }

        private void ShowMessage(string title, string message)
        {
            this.MessageTitle.Text = title;
            this.MessageText.Text = message;
            this.ShowPage(this.MessagePage);
        }

        private void ShowPage(UIElement page)
        {
            // Compares by reference against the three panels; a page that is none of them leaves
            // all three collapsed.
            foreach (UIElement candidate in new UIElement[] { this.LicensePage, this.ProgressPage, this.MessagePage })
            {
                candidate.Visibility = candidate == page ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private void InstallButton_Click(object sender, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool, so both null and false mean the current-user scope.
            InstallScope scope = this.AllUsersScope.IsChecked == true ? InstallScope.AllUsers : InstallScope.CurrentUser;
            // Nothing happens if no handler is attached, and the window does not change page by
            // itself.
            this.InstallRequested?.Invoke(this, new InstallScopeEventArgs(scope));
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
