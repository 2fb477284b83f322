/*
 * Adapts delegates to WPF's ICommand in a parameterless and a typed form; each is enabled when no
 * predicate was given, and bound controls re-query only after RaiseCanExecuteChanged is called.
 */
using System.Windows.Input;

namespace AIPanel;

public class RelayCommand : ICommand
{
    private readonly Action _execute;
    private readonly Func<bool> _canExecute;

    public RelayCommand(Action execute, Func<bool> canExecute = null)
    {
        // A null action is rejected here, so Execute needs no null check.
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    /// <summary>
    /// No predicate means the command is always enabled; the parameter is ignored.
    /// </summary>
    public bool CanExecute(object parameter) => _canExecute == null || _canExecute();

    public void Execute(object parameter) => _execute();

    public event EventHandler CanExecuteChanged;

    /// <summary>
    /// The owner must call this whenever the predicate's answer may have changed.
    /// </summary>
    public void RaiseCanExecuteChanged()
    {
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}

/// <summary>
/// Generic variant of <see cref="RelayCommand"/>.
/// Used for commands executed with a parameter.
/// </summary>
/// <typeparam name="T">The type of command argument.</typeparam>
public class RelayCommand<T> : ICommand
{
    private readonly Action<T> _execute;
    private readonly Func<T, bool> _canExecute;

    public RelayCommand(Action<T> execute, Func<T, bool> canExecute = null)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    /// <summary>
    /// Casts the parameter unchecked: another type, or null when T is a value type, throws.
    /// </summary>
    public bool CanExecute(object parameter) => _canExecute == null || _canExecute((T)parameter);

    public void Execute(object parameter) => _execute((T)parameter);

    public event EventHandler CanExecuteChanged;

    public void RaiseCanExecuteChanged()
    {
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}
