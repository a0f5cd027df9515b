/*
 * Data holder for one auxiliary input record: a 64-bit id, both a raw and a processed timestamp,
 * and the channel and flag enums.
 */
using ObriNo.Core.Enums;
using ObriNo.Core.Model;
using System;

namespace ObriNoService.Contracts.Dto
{
    public class AuxInputInfo
    {
        public long Id { get; set; }
        public RawTimeStamp RawTimestamp { get; set; }
        public TimeStamp Timestamp { get; set; }
        public AuxInputType Channel { get; set; }
        public AuxInputFlag Flags { get; set; }
    }
}
