/*
 * Backs a simple dialog with a title, text and OK/Cancel buttons; either button raises
 * CloseRequested, true for OK and false for Cancel, leaving the closing to whoever handles the
 * event.
 */
using ElviDor.Helpers;
using ElviDor.Interfaces;
using ElviDor.Managers;
using ElviDor.Models;
using ElviDor.Utility;
using Microsoft.Web.WebView2.Core;
using System;
using System.Windows;
using System.Windows.Input;

namespace ElviDor.ViewModels
{
    public class SeldedexCommonViewModel : BaseViewModel
    {
        /// <summary>
        /// With no subscriber, the buttons do nothing.
        /// </summary>
        public event Action<bool> CloseRequested;
        
        public string Title { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string OkBtnTitle { get; set; } = string.Empty;
        public string CancelBtnTitle { get; set; } = string.Empty;
        public Visibility CancelButtonVisibility { get; private set; }
        public ICommand OkCommand { get; }
        public ICommand CancelCommand { get; }

        public SeldedexCommonViewModel(bool hasCancelButton = true)
        {
            // Otherwise CancelButtonVisibility keeps its enum default, Visibility.Visible, so the
            // Cancel button shows unless hasCancelButton is false.
            if (!hasCancelButton)
            {
                CancelButtonVisibility = Visibility.Collapsed;
            }

            OkCommand = new SeldedexCommand(_ => {
                CloseRequested?.Invoke(true);
            });

            CancelCommand = new SeldedexCommand(_ => {
                CloseRequested?.Invoke(false);
            });
        }
    }
}
