/*
 * Empty internal marker message; only its type carries meaning, within this assembly.
 */
namespace RaceManagement.Core.Messages
{
    internal class ShowModalMessage {}
}
