/*
 * Base for command implementations: subclasses supply Execute and pass their response through
 * Success, which sets Success to true, clears Error and returns the same object; OnCommandExecuted
 * and Dispose do nothing unless overridden.
 */
using System;
using ObriNoService.Contracts.Command;

namespace ObriNoService.Command
{
  public abstract class CommandImplBase<TArgs, TResponse> : ICommandImpl<TArgs, TResponse>, IDisposable
    where TArgs : CommandArgsBase<TResponse> where TResponse : ICommandResponse
  {
    public bool IsLocal { get; set; }

    public TResponse Success(TResponse response)
    {
      response.Success = true;
      response.Error = null;

      return response;
    }

    public abstract TResponse Execute(TArgs args);

    public virtual void OnCommandExecuted(TResponse response)
    {
    }

    public virtual void Dispose()
    {
    }
  }
}
