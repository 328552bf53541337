/*
 * Provides ICommand implementations that forward Execute and CanExecute to delegates given at
 * construction; without a predicate, a command is always executable. CanExecuteChanged fires only
 * when RaiseCanExecuteChanged is called.
 */
using System;
using System.Windows.Input;

namespace GarteDex.Windows.Helpers;

/// <summary>
/// A simple command implementation for MVVM
/// </summary>
public class RelayCommand : ICommand
{
    private readonly Action _execute;
    private readonly Func<bool>? _canExecute;

    public RelayCommand(Action execute, Func<bool>? canExecute = null)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    /// <summary>
    /// The parameter is ignored, since the predicate takes no argument.
    /// </summary>
    public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;

    public void Execute(object? parameter) => _execute();

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}

/// <summary>
/// A generic relay command with parameter support
/// </summary>
public class RelayCommand<T> : ICommand
{
    private readonly Action<T> _execute;
    private readonly Func<T, bool>? _canExecute;

    public RelayCommand(Action<T> execute, Func<T, bool>? canExecute = null)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter)
    {
        // Casting null to a value-type T would throw, so default(T) is passed to the predicate
        // instead; for reference types, null passes through the cast unchanged.
        if (parameter == null && typeof(T).IsValueType)
            return _canExecute?.Invoke(default) ?? true;

        return _canExecute?.Invoke((T)parameter!) ?? true;
    }

    public void Execute(object? parameter) => _execute((T)parameter!);

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
