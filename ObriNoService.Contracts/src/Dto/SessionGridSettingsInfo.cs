/*
 * Holds a session's grid settings: automatic qualifiers and number to promote, both as shorts.
 */
namespace ObriNoService.Contracts.Dto
{
    public class SessionGridSettingsInfo
    {
        public int SessionId { get; set; }
        public short AutoQualifiers { get; set; }
        public short NumberToPromote { get; set; }
    }
}
