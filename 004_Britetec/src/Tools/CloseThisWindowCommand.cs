/*
 * Singleton command that closes the Window passed as its parameter. Any other parameter disables
 * it and makes Execute do nothing, and CanExecuteChanged is never raised.
 */
using System;
using System.Windows;
using System.Windows.Input;
#nullable enable
namespace Britetec.Tools;

public sealed class CloseThisWindowCommand : ICommand
{
    private CloseThisWindowCommand() { }

    public static readonly ICommand Command = new CloseThisWindowCommand();

    public bool CanExecute(object? parameter) => parameter is Window;

    public event EventHandler? CanExecuteChanged;

    public void Execute(object? parameter)
    {
        if (CanExecute(parameter))
        {
            ((Window)parameter!).Close();
        }
    }
}
