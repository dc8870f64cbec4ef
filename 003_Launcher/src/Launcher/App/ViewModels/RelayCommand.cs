/*
 * Provides two ICommand implementations that wrap delegates. AsyncCommand awaits a task and
 * reports itself as not executable while the task runs, and RelayCommand calls a synchronous
 * action. Both accept an optional predicate, and Refresh raises CanExecuteChanged when that
 * predicate's inputs change.
 */
using System.Windows.Input;

namespace Launcher.App.ViewModels;

public sealed class AsyncCommand : ICommand
{
    private readonly Func<Task> execute;
    private readonly Func<bool>? canExecute;
    private bool _running;

    public AsyncCommand(Func<Task> execute, Func<bool>? canExecute = null)
    {
        this.execute = execute;
        this.canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter)
        => !_running && (canExecute?.Invoke() ?? true);

    public async void Execute(object? parameter)
    {
        // CanExecute is checked again because Execute can be called directly, and this blocks a
        // second start while _running is set.
        if (!CanExecute(parameter)) return;
        _running = true;
        // Raising the event here lets bound controls disable themselves while the task is awaited.
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        try { await execute(); }
        finally
        {
            // The finally block re-enables the command even when the delegate throws.
            _running = false;
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public void Refresh()
        => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}

public sealed class RelayCommand : ICommand
{
    private readonly Action execute;
    private readonly Func<bool>? canExecute;

    public RelayCommand(Action execute, Func<bool>? canExecute = null)
    {
        this.execute = execute;
        this.canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter)
        => canExecute?.Invoke() ?? true;

    public void Execute(object? parameter) => execute();

    public void Refresh()
        => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
