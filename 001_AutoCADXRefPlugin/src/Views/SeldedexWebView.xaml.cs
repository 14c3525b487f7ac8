/*
 * A WPF user control that uses the SeldedexWebViewModel passed to its constructor as its
 * DataContext for bindings.
 */
using ElviDor.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace ElviDor.Views
{
    /// <summary>
    /// Interaction logic for SeldedexWebView.xaml
    /// </summary>
    public partial class SeldedexWebView : UserControl
    {
        private readonly SeldedexWebViewModel _viewModel;
        public SeldedexWebView(SeldedexWebViewModel viewModel)
        {
            _viewModel = viewModel;
            InitializeComponent();
            DataContext = _viewModel;
        }
    }
}
