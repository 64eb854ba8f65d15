/*
 * A command that runs an action, always executable; used for key bindings.
 */
using System.Windows.Input;

namespace ListenTranslate.Windows;

internal sealed class Command(Action execute) : ICommand
{
    public event EventHandler? CanExecuteChanged { add { } remove { } }

    public bool CanExecute(object? parameter) => true;

    public void Execute(object? parameter) => execute();
}
