// Stand-in for WPF-UI's Wpf.Ui.Input commands.
using System.Windows.Input;

namespace Wpf.Ui.Input;

public interface IRelayCommand : ICommand
{
}

public class RelayCommand<T> : IRelayCommand
{
    private readonly Action<T?> _execute;

    public RelayCommand(Action<T?> execute)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
    }

    public event EventHandler? CanExecuteChanged
    {
        add { }
        remove { }
    }

    public bool CanExecute(object? parameter) => true;

    public void Execute(object? parameter) => _execute(parameter is T value ? value : default);
}
