/*
 * An internal class with only an empty public constructor.
 */
namespace ObriNoService.Contracts.Command
{
    class OpenSessionsFlyoutViewModel
    {
        public OpenSessionsFlyoutViewModel()
        {

        }
    }
}
