// Stand-in for WPF-UI's Wpf.Ui.Input commands.
using System.Windows.Input;

namespace Wpf.Ui.Input;

public interface IRelayCommand : ICommand
{
}

public class RelayCommand<T> : IRelayCommand
{
    private readonly Action<T?> _execute;
    private readonly Func<T?, bool>? _canExecute;

    public RelayCommand(Action<T?> execute, Func<T?, bool>? canExecute = null)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter is T value ? value : default) ?? true;

    public void Execute(object? parameter) => _execute(parameter is T value ? value : default);
}
