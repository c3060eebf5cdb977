/*
 * Adapts delegates to ICommand. Execute calls the action, CanExecute calls the predicate or
 * returns true when there is none, and CanExecuteChanged fires only when the owner calls
 * RaiseCanExecuteChanged. An async lambda passed as the action becomes async void, so Execute
 * returns before its work finishes.
 */
using System;
using System.Windows.Input;

namespace syrifen.ViewModels
{
    public class RelayCommand : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Func<object, bool>? _canExecute;
        public RelayCommand(Action<object> execute, Func<object, bool>? canExecute = null)
        {
            _execute    = execute    ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }
        public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;
        public void Execute(object? parameter)    => _execute(parameter);
        public event EventHandler? CanExecuteChanged;
        public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}
