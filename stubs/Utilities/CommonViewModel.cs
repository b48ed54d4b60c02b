// Stand-in for the maker's Utilities library (not served here): the view models' base and the exception log.
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Threading;

namespace Utilities
{
    /// <summary>
    /// Made on the UI thread, so Dispatcher is the UI thread's
    /// </summary>
    public class CommonViewModel : DispatcherObject, INotifyPropertyChanged
    {
        Window view;

        public event PropertyChangedEventHandler PropertyChanged;

        public bool OperationEnabled { get; set; } = true;

        public Window View
        {
            get => view;
            set
            {
                view = value;
                view.Closed += (sender, e) => OnWindowClosed();
            }
        }

        protected virtual void OnWindowClosed() { }

        public void RaisePropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        protected void SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            field = value;
            RaisePropertyChanged(propertyName);
        }
    }

    public static class LogHelper
    {
        public static void Exception(string text, Exception exception) =>
            File.AppendAllText(Path.Combine(AppContext.BaseDirectory, "Exception.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {text}{Environment.NewLine}{exception}{Environment.NewLine}");
    }
}
