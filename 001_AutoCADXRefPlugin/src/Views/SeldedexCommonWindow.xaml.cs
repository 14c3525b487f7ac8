/*
 * A WPF window bound to a SeldedexCommonViewModel. When the view model raises CloseRequested, the
 * window sets its DialogResult from the event and closes.
 */
using ElviDor.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace ElviDor.Views
{
    /// <summary>
    /// Interaction logic for SeldedexCommonWindow.xaml
    /// </summary>
    public partial class SeldedexCommonWindow : Window
    {
        public SeldedexCommonWindow(SeldedexCommonViewModel vm)
        {
            InitializeComponent();
            this.DataContext = vm;
            vm.CloseRequested += (result) =>
            {
                // DialogResult can only be set on a window shown with ShowDialog. Otherwise WPF
                // throws here.
                DialogResult = result;
                Close();
            };
        }
    }
}
