/*
 * Holds the raw data of one passing. TransponderId and TransponderNumber are separate values, and
 * EventCompetitorId is nullable, so a passing may carry no competitor.
 */
using System;
using ObriNo.Core.Enums;

namespace ObriNoService.Contracts.Dto.Analysis
{
    /// <summary>
    /// One passing with its signal strength and noise.
    /// </summary>
    public class PassingAnalysisPassing
    {
        public int TransponderId { get; set; }
        public int TransponderNumber { get; set; }
        public short Hits { get; set; }
        public int Signal { get; set; }
        public int Noise { get; set; }
        public DateTime Time { get; set; }
        public PassingSource Source { get; set; }
        public int? EventCompetitorId { get; set; }
    }
}
