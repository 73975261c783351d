/*
 * Wraps a synchronous action as an always-enabled command; any exception goes to
 * CommandErrorReporter.Handler and is dropped when no handler is set.
 */
using System;
using System.Windows.Input;

namespace VCardVcfViewer.Mvvm;

public sealed class RelayCommand : ICommand
{
    private readonly Action execute;

    public RelayCommand(Action execute)
    {
        this.execute = execute;
    }

    // Always executable, so the event is never raised.
    public event EventHandler? CanExecuteChanged { add { } remove { } }

    public bool CanExecute(object? parameter) => true;

    public void Execute(object? parameter)
    {
        try { execute(); }
        catch (Exception ex) { CommandErrorReporter.Handler?.Invoke(ex); }
    }
}
