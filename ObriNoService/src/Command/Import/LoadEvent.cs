/*
 * Binds the load-event command name to its argument, response and LoadEventImpl types.
 */
namespace ObriNoService.Command.Import {
  using ObriNoService.Contracts.Command.Import;

  public class LoadEvent
    : CommandBase<LoadEventArgs, LoadEventArgs.Response, LoadEventImpl> {
    public override string Name => LoadEventArgs.Command;
  }
}
