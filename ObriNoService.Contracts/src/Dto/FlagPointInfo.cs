using System;

namespace ObriNoService.Contracts.Dto
{
    /// <summary>
    /// Flag point of a track and the safety light that shows it. TempId lets a new, unsaved flag
    /// point be matched to the one the service returns.
    /// </summary>
    public class FlagPointInfo
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Code { get; set; }
        public string SafetyLightId { get; set; }
        public Guid TempId { get; set; }
    }
}
