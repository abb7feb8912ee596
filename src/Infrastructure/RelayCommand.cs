using System;
using System.Windows.Input;

namespace DalraVio.Client.Wpf.Infrastructure
{
    /// <summary>
    /// ICommand over delegates. CanExecuteChanged follows CommandManager.RequerySuggested, so
    /// CommandManager.InvalidateRequerySuggested re-queries every command.
    /// </summary>
    internal sealed class RelayCommand : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Func<object, bool>? _canExecute;

        public RelayCommand(Action execute) : this(execute, null) { }

        public RelayCommand(Action execute, Func<bool>? canExecute)
            : this(_ => execute(), canExecute == null ? null : new Func<object, bool>(_ => canExecute()))
        {
            if (execute == null) throw new ArgumentNullException(nameof(execute));
        }

        public RelayCommand(Action<object> execute, Func<object, bool>? canExecute)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter) => _canExecute == null || _canExecute(parameter);

        public void Execute(object parameter) => _execute(parameter);
    }
}
