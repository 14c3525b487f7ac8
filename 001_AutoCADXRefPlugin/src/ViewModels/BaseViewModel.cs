/*
 * Base for view models: it raises PropertyChanged for bindings and runs actions on the dispatcher
 * captured at construction, either queued or blocking until done.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Threading;

namespace ElviDor.ViewModels
{
    public class BaseViewModel : INotifyPropertyChanged
    {
        private Dispatcher dispatcher;
        public BaseViewModel()
        {
            // Captures the constructing thread's dispatcher, so an instance must be built on the
            // UI thread for these helpers to reach it.
            this.dispatcher = Dispatcher.CurrentDispatcher;
        }

        public void BeginInvoke(Action action)
        {
            dispatcher.BeginInvoke(DispatcherPriority.Normal, action);
        }

        /// <summary>
        /// Returns to the caller at once; as async void, it gives no way to wait for the action.
        /// </summary>
        public async void InvokeAsync(Action action)
        {
            await dispatcher.InvokeAsync(action);
        }

        public void Invoke(Action action)
        {
            dispatcher.Invoke(action, DispatcherPriority.Normal);
        }

        public void InvokeBackground(Action action)
        {
            dispatcher.Invoke(action, DispatcherPriority.Background);
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
