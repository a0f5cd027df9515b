/*
 * Maps Track and TrackRecord entities to the flat TrackInfo and TrackRecordInfo transfer objects,
 * copying fields one to one.
 */
using System.Linq;
using ObriNoService.Contracts.Dto;
using RaceManagement.Core.Model;

namespace ObriNoService.Extensions
{
    public static class TrackExtensions
    {
        /// <summary>
        /// Flag points are copied into an array in their collection order when called; a flag point
        /// with no linked FlagPoint gets FlagPointId 0 and a null name and code.
        /// </summary>
        public static TrackInfo ToTrackInfo(this Track track)
        {
            return new TrackInfo
            {
                TrackId = track.Id,
                Code = track.Code,
                Name = track.Name,
                Length = track.Length,
                GridType = track.GridType,
                ShortcutOnFirstLap = track.ShortcutOnFirstLap,
                StartLineAfterLoop = track.StartLineAfterLoop,
                MinimumLaptime = track.MinimumLaptime,
                CircuitMap = track.CircuitMap,
                FlagPoints = track.FlagPoints.Select(fp => new TrackFlagPointInfo
                {
                    Id = fp.Id,
                    Sequence = fp.Sequence,
                    FlagPointId = fp.FlagPoint?.Id ?? 0,
                    FlagPointType = fp.FlagPointType,
                    TimingSector = fp.TimingSector,
                    FlagPointName = fp.FlagPoint?.Name,
                    FlagPointCode = fp.FlagPoint?.Code
                }).ToArray()
            };
        }

        /// <summary>
        /// Unlike ToTrackInfo there are no null guards: record.Track and record.Class must be set,
        /// or a NullReferenceException is thrown.
        /// </summary>
        public static TrackRecordInfo ToTrackRecordInfo(this TrackRecord record)
        {
            return new TrackRecordInfo
            {
                TrackRecordId = record.Id,
                TrackId = record.Track.Id,
                RaceClassId = record.Class.Id,
                RaceClassCode = record.Class.Code,
                RaceClassName = record.Class.Name,
                ClassKey = record.Key,
                SubClass = record.SubClass,
                LapTime = record.LapTime,
                CompetitorName = record.CompetitorName,
                WhenSet = record.WhenSet
            };
        }
    }
}
