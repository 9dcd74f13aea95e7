/*
 * Adapts delegates to ICommand for UI binding in three forms: a plain synchronous command, a typed
 * command that can always run, and an async command that disables itself while its task runs.
 */
using System.Windows.Input;

namespace RenriDex.Core.Primitives;

public sealed class RelayCommand(Action execute, Func<bool>? canExecute = null) : ICommand
{
    public event EventHandler? CanExecuteChanged;

    /// <summary>
    /// With no predicate, the command can always execute.
    /// </summary>
    public bool CanExecute(object? parameter) => canExecute?.Invoke() ?? true;

    public void Execute(object? parameter) => execute();

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}

public sealed class RelayCommand<T>(Action<T?> execute) : ICommand
{
    /// <summary>
    /// Subscribing has no effect, because this command's CanExecute never changes.
    /// </summary>
    public event EventHandler? CanExecuteChanged { add { } remove { } }

    public bool CanExecute(object? parameter) => true;

    /// <summary>
    /// A parameter of another type, or null, runs the action with default(T).
    /// </summary>
    public void Execute(object? parameter) => execute(parameter is T value ? value : default);
}

public sealed class AsyncRelayCommand(Func<Task> execute, Func<bool>? canExecute = null) : ICommand
{
    private bool _isRunning;

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => !_isRunning && (canExecute?.Invoke() ?? true);

    /// <summary>
    /// This is async void, so an exception from the task is caught and traced here rather than
    /// escaping to the caller's synchronization context.
    /// </summary>
    public async void Execute(object? parameter)
    {
        if (!CanExecute(parameter))
        {
            return;
        }

        // Set before the event is raised, so bound controls see CanExecute as false and a second
        // click during the run is ignored.
        _isRunning = true;
        RaiseCanExecuteChanged();
        try
        {
            await execute();
        }
        catch (Exception exception)
        {
            System.Diagnostics.Trace.TraceError(exception.ToString());
        }
        finally
        {
            _isRunning = false;
            RaiseCanExecuteChanged();
        }
    }

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
