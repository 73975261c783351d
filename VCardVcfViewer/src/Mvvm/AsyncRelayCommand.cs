using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace VCardVcfViewer.Mvvm;

/// <summary>
/// Runs an async action; it can't be started again while it runs, and raises its own
/// CanExecuteChanged when that changes.
/// </summary>
public sealed class AsyncRelayCommand : ICommand
{
    private readonly Func<Task> execute;
    private bool running;

    public AsyncRelayCommand(Func<Task> execute)
    {
        this.execute = execute;
    }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => !running;

    public async void Execute(object? parameter) => await ExecuteAsync();

    public async Task ExecuteAsync()
    {
        SetRunning(true);
        try { await execute(); }
        catch (Exception ex) { CommandErrorReporter.Handler?.Invoke(ex); }
        finally { SetRunning(false); }
    }

    private void SetRunning(bool value)
    {
        running = value;
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}
