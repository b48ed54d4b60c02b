// Stand-in for the maker's Utilities library (not served here): a named ICommand whose failures are reported
// through one static event instead of being thrown.
using System;
using System.Windows.Input;

namespace Utilities
{
    public class SimpleCommand : ICommand
    {
        readonly Action<object> execute;
        readonly Func<object, bool> canExecute;

        public static event UnhandledExceptionEventHandler CommandUnhandledException;

        public string Name { get; }

        public SimpleCommand(Action execute, string name) : this(execute, null, name) { }
        public SimpleCommand(Action execute, Func<bool> canExecute, string name)
            : this(_ => execute(), canExecute == null ? null : _ => canExecute(), name) { }
        protected SimpleCommand(Action<object> execute, Func<object, bool> canExecute, string name) =>
            (this.execute, this.canExecute, Name) = (execute, canExecute, name);

        public event EventHandler CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        public bool CanExecute(object parameter) => canExecute?.Invoke(parameter) ?? true;

        public void Execute(object parameter)
        {
            try
            {
                execute(parameter);
            }
            catch (Exception ex)
            {
                CommandUnhandledException?.Invoke(this, new UnhandledExceptionEventArgs(ex, false));
            }
        }
    }

    public class SimpleCommand<T> : SimpleCommand
    {
        public SimpleCommand(Action<T> execute, string name) : this(execute, null, name) { }
        public SimpleCommand(Action<T> execute, Func<T, bool> canExecute, string name)
            : base(p => execute((T)p), canExecute == null ? null : p => canExecute((T)p), name) { }
    }
}
