using ObriNo.Core.Enums;
using ObriNo.Core.Model;

namespace ObriNoService.Contracts.Dto
{
    /// <summary>
    /// First detection of a transponder on a loop.
    /// </summary>
    public class FirstContactInfo
    {
        public int Transponder { get; set; }
        public TimeStamp Timestamp { get; set; }
        public PassingSource Source { get; set; }
        public bool IsStart { get; set; }
        public bool IsFinish { get; set; }
        /// <summary>
        /// False for a contact the decoder sent again.
        /// </summary>
        public bool IsLive { get; set; }
    }
}
