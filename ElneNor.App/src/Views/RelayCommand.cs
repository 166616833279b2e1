/*
 * Wraps a delegate as an ICommand that is always enabled; its empty accessors discard subscribers,
 * so CanExecuteChanged never notifies anyone.
 */
using System;
using System.Windows.Input;

namespace ElneNor.App.Views;

internal sealed class RelayCommand : ICommand
{
    private readonly Action<object?> _run;

    public RelayCommand(Action<object?> run) => _run = run;

    public bool CanExecute(object? parameter) => true;

    public void Execute(object? parameter) => _run(parameter);

    public event EventHandler? CanExecuteChanged
    {
        add { }
        remove { }
    }
}
