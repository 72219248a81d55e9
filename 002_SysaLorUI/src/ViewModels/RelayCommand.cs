using System;
using System.Windows.Input;

namespace SysaLor.UI.ViewModels;

/// <summary>
/// Comando mínimo para enlazar botones con métodos del modelo de vista. Siempre se puede ejecutar.
/// </summary>
public class RelayCommand : ICommand
{
    private readonly Action<object?> _execute;

    public RelayCommand(Action<object?> execute)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
    }

    // CanExecute nunca cambia, así que el evento no necesita guardar suscriptores.
    public event EventHandler? CanExecuteChanged { add { } remove { } }

    public bool CanExecute(object? parameter) => true;

    public void Execute(object? parameter) => _execute(parameter);
}
