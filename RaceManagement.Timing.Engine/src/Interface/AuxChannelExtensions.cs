using ObriNo.Core.Enums;

namespace RaceManagement.Timing.Engine.Interface
{
    public static class AuxChannelExtensions
    {
        /// <summary>
        /// The stored input type of a decoder aux channel; the two enums share names and values.
        /// </summary>
        public static AuxInputType ToAuxInputType(this AuxChannel channel)
        {
            return (AuxInputType)(int)channel;
        }
    }
}
