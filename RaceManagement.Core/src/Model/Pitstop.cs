using System;
using ObriNo.Core.Model;

namespace RaceManagement.Core.Model
{
	public class Pitstop
	{
		/// <summary>
		/// The RaceCompetitor with whom this instance is associated
		/// with.
		/// </summary>
		public RaceCompetitor RaceCompetitor { get; set; }
		
		/// <summary>
		/// The session in which this pitstop took place.
		/// </summary>
		public Session Session { get; set; }
		
		/// <summary>
		/// The lap number where this pitstop occurred.
		/// </summary>
		public Int32 LapNumber { get; set; }
		
		/// <summary>
		/// The passing indicating the start of the pitstop.
		/// </summary>
		public OffsetPassing StartPassing { get; set; }
		
		/// <summary>
		/// The passing indicating the end of the pitstop.
		/// </summary>
		public OffsetPassing EndPassing { get; set; }
		
		/// <summary>
		/// The duration of the stop.
		/// </summary>
		public TimeStamp? StopDuration
		{
			// Null until both passings exist. The duration is the end passing's primary timestamp
			// minus the start's, so it comes out negative if the two are swapped.
			get
			{
				return (EndPassing != null && StartPassing != null) 
					? new TimeStamp?(EndPassing.PrimaryTimestamp.Item1 - StartPassing.PrimaryTimestamp.Item1)
					: null;
			}
		}
	}
}
