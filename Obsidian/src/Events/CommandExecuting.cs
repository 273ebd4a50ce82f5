/*
 * Publishes as a boolean selection whether a command is executing. Begin opens a true-valued
 * scope, and both scope begin and scope end copy the scope's value into Value.
 */
using System;
using Obrivan.CAL.Selection;
using Obrivan.Utils;

namespace Obsidian.Events
{
  public class CommandExecuting : SingleSelection<bool>
  {
    ScopedValue<bool> inExecution;

    public IDisposable Begin()
    {
      return inExecution.BeginValueScope(true);
    }

    public CommandExecuting()
    {
      inExecution = new ScopedValue<bool>();
      inExecution.OnScopeBegin += OnExecutionChanged;
      inExecution.OnScopeEnd += OnExecutionChanged;
    }

    void OnExecutionChanged(object sender, ScopeChangedEventArgs<bool> e)
    {
      Value = e.Scope.Value;
    }
  }
}
