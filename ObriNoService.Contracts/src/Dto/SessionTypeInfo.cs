/*
 * Pairs a session type id with its name and short code.
 */
namespace ObriNoService.Contracts.Dto
{
    public class SessionTypeInfo
    {
        public int SessionTypeId { get; set; }
        public string SessionTypeName { get; set; }
        public string Code { get; set; }
    }
}
