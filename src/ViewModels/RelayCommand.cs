/*
 * Wraps delegates as WPF ICommand objects: one runs a parameterless action guarded by an optional
 * predicate, the other passes the command parameter on typed as T. Neither raises
 * CanExecuteChanged itself; subscribers are handed to CommandManager.RequerySuggested, which WPF
 * fires on its own.
 */
using System;
using System.Windows.Input;

namespace XmlSigner.ViewModels;

/// <summary>
/// Naredba bez parametra; dostupnost se ponovno provjerava kroz CommandManager.RequerySuggested.
/// </summary>
public class RelayCommand : ICommand
{
    private readonly Action _execute;
    private readonly Func<bool>? _canExecute;

    public RelayCommand(Action execute, Func<bool>? canExecute = null)
    {
        _execute    = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged
    {
        add    => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    /// <summary>
    /// With no predicate the command is always enabled.
    /// </summary>
    public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;

    public void Execute(object? parameter) => _execute();
}

/// <summary>
/// Naredba s parametrom tipa T (npr. stavka iz predloška liste).
/// </summary>
public class RelayCommand<T> : ICommand
{
    private readonly Action<T?> _execute;

    public RelayCommand(Action<T?> execute) => _execute = execute;

    public event EventHandler? CanExecuteChanged
    {
        add    => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? parameter) => true;

    /// <summary>
    /// A parameter that is null or not a T reaches the action as default(T) instead of throwing.
    /// </summary>
    public void Execute(object? parameter) => _execute(parameter is T value ? value : default);
}
