/*
 * Pairs a race class's full details with the sub-class names used in a session.
 */
namespace ObriNoService.Contracts.Dto
{
    public class SessionClassInfo
    {
        public RaceClassInfo RaceClass { get; set; }
        public string[] SubClasses { get; set; }
    }
}
