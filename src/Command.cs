/*
 * Wraps an async delegate and a predicate as an ICommand. Execute awaits the delegate without
 * handing back its task, while ExecuteAsync returns that task to callers that can await it.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace CyreBex.WsdlUtil.Gui;

/// <summary>
/// An ICommand whose action can be an awaited async method.
/// </summary>
public sealed class Command : ICommand {
  private readonly Func<Task> execute;
  private readonly Func<bool> canExecute;

  public Command(Func<Task> execute, Func<bool> canExecute) {
    this.execute = execute;
    this.canExecute = canExecute;
  }

  public event EventHandler? CanExecuteChanged;

  public bool CanExecute(object? parameter) {
    return this.canExecute();
  }

  public async void Execute(object? parameter) {
    await this.ExecuteAsync();
  }

  public Task ExecuteAsync() {
    return this.execute();
  }

  /// <summary>
  /// CanExecute is re-queried only when this event fires, so callers must invoke this whenever the
  /// predicate's inputs change.
  /// </summary>
  public void RaiseCanExecuteChanged() {
    this.CanExecuteChanged?.Invoke(this, EventArgs.Empty);
  }
}
