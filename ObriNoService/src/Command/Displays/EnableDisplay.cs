/*
 * Enables one display, found by its exact name, and saves it through the display manager:
 * EnableDisplay ties the command name to EnableDisplayImpl, which looks up the display, sets the
 * flag and saves it.
 */
using System.Linq;
using ObriNoService.Contracts.Command.Displays;
using ObriNoService.Displays;
using DTO = ObriNoService.Contracts.Dto;

namespace ObriNoService.Command.Displays
{
    public class EnableDisplay : CommandBase<EnableDisplayArgs, EnableDisplayArgs.Response, EnableDisplayImpl>
    {
        public override string Name => EnableDisplayArgs.Command;
    }

    public class EnableDisplayImpl : CommandImplBase<EnableDisplayArgs, EnableDisplayArgs.Response>
    {
        private readonly IDisplayManager _displays;

        public EnableDisplayImpl(IDisplayManager displays)
        {
            _displays = displays;
        }

        public override EnableDisplayArgs.Response Execute(EnableDisplayArgs args)
        {
            // Displays holds tuples whose first item is the display, so a name that matches
            // nothing gives null and the exception below.
            var display = _displays.Displays.FirstOrDefault(d => d.Item1.Name == args.DisplayName);
            if (display == null)
                throw new System.Exception("Display " + args.DisplayName + " not found");

            // Only the flag changes, and the save runs even when the display was already enabled.
            display.Item1.Enabled = true;
            _displays.Save(display.Item1);

            return Success(new EnableDisplayArgs.Response());
        }
    }
}
