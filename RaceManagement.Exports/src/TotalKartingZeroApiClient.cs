/*
 * Turns a results upload model and the event's timing passings into nested DataContract classes
 * (event, sessions, competitors, laps, sectors, penalties, notifications, passings) and posts them
 * as JSON to a results service. BuildModel and UploadResult both go through MapModel, so the
 * previewed payload and the uploaded one are built by the same mapping. MapModel walks each
 * session and matches each competitor to its result row by timing event competitor id. Where no
 * result row exists, it falls back to defaults. Uploads reuse one lazily created HttpClient held
 * in a field, which is dropped after any failure so the next call starts a new one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Threading.Tasks;
using Newtonsoft.Json;
using RaceManagement.Core.ResultsIntegration;
using RaceManagement.Core.Model;
using ObriNo.Core.Infrastructure.Logging;

namespace RaceManagement.Exports
{
	public class TotalKartingZeroApiClient
	{
		/// <summary>
		/// Created on the first upload and reused by later ones; set back to null in the catch so
		/// that a failed call leads to a fresh client next time.
		/// </summary>
		private HttpClient _httpClient;
		private readonly ILogger _logger;

		public TotalKartingZeroApiClient(ILogger logger)
		{
			_logger = logger;
		}

		/// <summary>
		/// Builds the same payload UploadResult would send, without any network call, so callers
		/// can inspect or serialize it themselves.
		/// </summary>
		public TkzEvent BuildModel(ResultsUpload uploadModel, List<Passing> passings)
		{
			return MapModel(uploadModel,passings);
		}

		public async Task UploadResult(string uploadUrl, ResultsUpload uploadModel, List<Passing> passings)
		{
			// Mapping runs before the try block, so an exception thrown while mapping reaches the
			// caller instead of being logged.
			var uploadData = MapModel(uploadModel, passings);
			if (uploadData == null)
				return;
			try
			{
				if (_httpClient == null)
					_httpClient = new HttpClient();

				var httpClient = _httpClient;
				using(var multipartFormContent = new MultipartFormDataContent())
				{
					// Newtonsoft honours the DataMember names, so the JSON keys are the snake_case
					// names on the nested classes, such as "event_id" and "sessions".
					var content = new StringContent(JsonConvert.SerializeObject(uploadData));
					content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("text/json");

					// The JSON is sent as a single multipart part named file, with the file name
					// results.json.
					multipartFormContent.Add(content, "file", $"results.json");
					var response = await httpClient.PostAsync(uploadUrl, multipartFormContent);

					// PostAsync does not throw for an error status code, so a rejected upload is
					// only visible in this log line, through its status and response body.
					var sts = response.StatusCode;
					var data = await response.Content.ReadAsStringAsync();

					_logger.Info($"Tkz upload complete: Status {sts}, response {data}");
				}
			}
			catch (Exception ex)
			{
				_logger.Error("Failed to upload to Tkz", ex);
				// Any failure while posting or reading the response ends here: it is logged, not
				// rethrown, and the client is discarded.
				_httpClient = null;
			}						
		}

		#region Mapping

		private TkzEvent MapModel(ResultsUpload uploadModel, List<Passing> passings)
		{
			// Sessions are numbered from 1 in the order given. Each session's category lists only
			// the class codes held by at least one competitor in that session; for example,
			// classes A, B and C with competitors only in A and C give "A,C". Last change is the
			// later of grid generation and results issue time, via CalculateLastChange.
			return new TkzEvent
			{
				Id = uploadModel.EventId,
				EventUuid = uploadModel.EventUuid,
				BookingEventId = uploadModel.BookingEventId,
				Name = uploadModel.EventName,
				EventComplete = uploadModel.EventComplete,
				Date = uploadModel.EventDate.ToString("yyyy-MM-dd"),
				Track = uploadModel.TrackName,
				TrackLength = uploadModel.TrackLength,
				Sessions = uploadModel.Sessions.Select((s, ix) => new TkzSession
					{
						Id = s.TimingId,
						Name = s.Name,
						Number = ix+1,
						Category = string.Join(",", s.Classes.Where(cls => s.Competitors.Any(c => c.ClassCode == cls.Code)).Select(c => c.Code)),
						StartTime = FormatLocalDateTime(s.StartTime),
						SessionType = s.SessionType,
						SessionTypeId = s.SessionTypeId,
						Status = s.Status,
						LastChange = FormatLocalDateTime(CalculateLastChange(s)),
						Competitors = s.Competitors.Select(c =>
						{
							// A competitor without a result row leaves res null, so every result
							// field below falls back to zero, false or an empty string, and the
							// position falls back to the grid position.
							var res = s.Results.FirstOrDefault(r => r.TimingEventCompetitorId == c.TimingEventCompetitorId);
							// Laps numbered 0 or below are left out, and null lap or sector lists
							// become empty arrays. Competitors are then ordered by position, and a
							// null position sorts before all numbered ones under LINQ's default
							// comparer. Both speeds pass through ToKph.
							return new TkzSessionCompetitor
							{
								Id = c.RaceCompetitorId,
								CompetitorId = c.TimingEventCompetitorId,
								BookingId = c.ThirdPartyId ?? c.BookingId,
								Position = res?.Position ?? c.GridPosition,
								Number = c.Number,
								Name = c.Name,
								Redact = c.HideName,
								Category = c.ClassCode,
								SubCategory = c.SubClassCode,
								Nationality = c.CountryCode,
								Team = c.TeamName,
								Chassis = c.Chassis,
								Engine = c.Engine,
								GridPosition = c.GridPosition ?? 0,
								Qualification = c.GridQualification ?? "",
								Starter = res?.Starter ?? false,
								Finisher = res?.Finisher ?? false,
								NumberOfLaps = res?.NumberOfLaps ?? 0,
								RaceTime = res?.RaceTime.LongValue ?? 0L,
								AvgSpeeed = ToKph(res?.AverageSpeed ?? 0f),
								Gap = res?.BehindLeader ?? "",
								BestLapTime = res?.BestLapTime.LongValue ?? 0L,
								BestLapNumber = res?.BestLapNumber ?? 0,
								BestLapSpeed = ToKph(res?.BestLapAverageSpeed ?? 0f),
								GainLoss = res?.GridGainLoss ?? 0,
								HasPenalty = res?.HasPenalty ?? false,
								Points = res?.GridPoints ?? 0,
								ChampPoints = res?.ChampPoints ?? 0,
								BestSector1 = res?.BestSector1?.LongValue ?? 0L,
								BestSector2 = res?.BestSector2?.LongValue ?? 0L,
								BestSector3 = res?.BestSector3?.LongValue ?? 0L,
								Laps = c.Laps?.Where(l => l.LapNumber > 0).Select(l => new TkzLap
								{
									LapNumber = l.LapNumber,
									LapTime = l.LapTime.LongValue,
									Position = l.Position,
									RaceTime = l.RaceTime.LongValue,
									Sectors = l.SectorTimes?.Select(st => new TkzLapSector
									{
										Id = st.SectorId,
										SectorTime = st.SectorTime?.LongValue ?? 0L
									}).ToArray() ?? Array.Empty<TkzLapSector>()
								}).ToArray() ?? Array.Empty<TkzLap>(),
								Penalties = MapCompetitorPenalties(c, s.Penalties),
								Notifications = MapCompetitorNotifications(c, s.Notifications),
							};
						}).OrderBy(x => x.Position).ToArray()
					}).ToArray(),
				// Send all the passings for the event here, as retroactive passings can be added or changed in the middle of an event
				Passings = passings.Select(p => MapPassing(p, uploadModel.Competitors)).ToArray()
			};
		}

		/// <summary>
		/// Picks this competitor's penalties from the session list by timing event competitor id
		/// and labels each with the race competitor id as a string; a null list gives an empty
		/// array.
		/// </summary>
		static TkzCompetitorPenalty[] MapCompetitorPenalties(ResultSessionCompetitor competitor, IEnumerable<CompetitorPenalty> penalties)
		{
			if(penalties == null)
			{
				return Array.Empty<TkzCompetitorPenalty>();
			}
			return penalties.Where(p => p.TimingEventCompetitorId == competitor.TimingEventCompetitorId).Select(p => new TkzCompetitorPenalty()
			{
				CompetitorId = competitor.RaceCompetitorId.ToString(),
				Penalty = p.Penalty,
				Comment = p.Comment
			}).ToArray();
		}
		/// <summary>
		/// Filters the same way as the penalties; the notification type is sent as the text its
		/// ToString gives.
		/// </summary>
		static TkzCompetitorNotification[] MapCompetitorNotifications(ResultSessionCompetitor competitor, IEnumerable<CompetitorNotification> notifications)
		{
			if (notifications == null)
			{
				return Array.Empty<TkzCompetitorNotification>();
			}
			return notifications?.Where(n => n.TimingEventCompetitorId == competitor.TimingEventCompetitorId).Select(n => new TkzCompetitorNotification()
			{
				CompetitorId = competitor.RaceCompetitorId.ToString(),
				NotificationType = n.NotificationType.ToString(),
				RequestedTime = n.RequestedTime,
				DisplayEndTime = n.DisplayEndTime,
				NotificationMessage = n.NotificationMessage
			}).ToArray();
		}

		/// <summary>
		/// Returns the later of the grid generation time and the results issue time, or whichever
		/// one is set. With neither set, it returns 1 January 2000, which FormatLocalDateTime then
		/// treats as local time. Example: grid 10:00 and results 10:15 give 10:15.
		/// </summary>
		private DateTime CalculateLastChange(ResultSession s)
		{
			if (!s.GridLastGenerated.HasValue)
			{
				if (!s.TimeResultsLastIssued.HasValue)
					return new DateTime(2000, 1, 1);
				return s.TimeResultsLastIssued.GetValueOrDefault();
			}

			if (!s.TimeResultsLastIssued.HasValue)
				return s.GridLastGenerated.Value;

			if (s.TimeResultsLastIssued.Value > s.GridLastGenerated.Value)
				return s.TimeResultsLastIssued.Value;
			return s.GridLastGenerated.Value;
		}

		/// <summary>
		/// Multiplies by the number of kilometres in a mile and rounds to two places; for example,
		/// 50 becomes 80.4672 and then 80.47.
		/// </summary>
		private static double ToKph(double speed)
		{
			return Math.Round(speed * 1.609344, 2);
		}

		private TkzPassing MapPassing(Passing p, IEnumerable<ResultCompetitor> competitors)
		{
			// Race time is the primary timestamp minus the session's race start, clamped at zero
			// so that a passing before the start gives 0; a passing with no session or no race
			// start also gives 0.
			var sessionTime = p.Session?.RaceStartTimestamp != null ? Math.Max(0L, (p.PrimaryTimestamp.Item1 - p.Session.RaceStartTimestamp.Value).LongValue) : 0L;
			return new TkzPassing
			{
				Timestamp = p.RawTimestamp.LongValue,
				Transponder = p.Transponder.ToString(),
				TimeOfDay = FormatLocalDateTime(p.Time),
				RaceTime = sessionTime,
				// Send the competitor id or time trial id, casting to a string, since these may be large when testing.  Id is supposed to be an int, but sometimes overflows
				CompetitorId = p.RaceCompetitor?.EventCompetitor?.Id.ToString() ?? "",
				SessionId = p.Session?.Id ?? 0,
				Loop = p.Loop.Code,
				Status = (int)p.Status
			};
		}

		/// <summary>
		/// Formats with the round-trip pattern "o", which includes the local offset; a null time
		/// gives an empty string.
		/// </summary>
		private static string FormatLocalDateTime(DateTime? time)
		{
			if (!time.HasValue)
				return "";

			DateTime localTime;
			if (time.Value.Kind == DateTimeKind.Local)
				return time.Value.ToString("o");
			else if (time.Value.Kind == DateTimeKind.Utc)
			{
				// UTC values are shifted to the machine's local zone; for example, 14:30 UTC on a
				// UTC+2 machine becomes 16:30 with +02:00.
				return time.Value.ToLocalTime().ToString("o");
			}
			else
				// I make the assumption here that kind unspecified means local time
				localTime = new DateTime(time.Value.Year, time.Value.Month, time.Value.Day, time.Value.Hour, time.Value.Minute, time.Value.Second, time.Value.Millisecond, DateTimeKind.Local);

			// Unspecified values keep their wall-clock fields and are relabelled as local without
			// shifting; rebuilding the value from its parts drops any ticks below a millisecond.
			return localTime.ToString("o");
		}

		#endregion

		/// <summary>
		/// Root of the JSON body; each DataMember name is the key Newtonsoft writes for that
		/// property.
		/// </summary>
		[DataContract]
		public class TkzEvent
		{
			[DataMember(Name = "event_id")]
			public string Id { get; set; }

			[DataMember(Name = "event_uuid")]
			public Guid? EventUuid { get; set; }

			[DataMember(Name = "booking_event_id")]
			public string BookingEventId { get; set; }

			[DataMember(Name = "name")]
			public string Name { get; set; }

			[DataMember(Name = "event_complete")]
			public bool EventComplete { get; set; }

			[DataMember(Name = "date")]
			public string Date { get; set; }

			[DataMember(Name = "track")]
			public string Track { get; set; }

			[DataMember(Name = "track_length")]
			public int TrackLength { get; set; }

			[DataMember(Name = "sessions")]
			public TkzSession[] Sessions { get; set; }

			[DataMember(Name = "passings")]
			public TkzPassing[] Passings { get; set;}
		}

		/// <summary>
		/// Category is a comma-separated list of class codes, and the time fields are strings
		/// already formatted by FormatLocalDateTime.
		/// </summary>
		[DataContract]
		public class TkzSession
		{
			[DataMember(Name = "session_id")]
			public int Id { get; set; }

			[DataMember(Name = "number")]
			public int Number { get; set; }

			[DataMember(Name = "name")]
			public string Name { get; set; }

			[DataMember(Name = "category")]
			public string Category { get; set; }

			[DataMember(Name = "start_time")]
			public string StartTime { get; set; }

			[DataMember(Name = "session_type")]
			public string SessionType { get; set; }

			[DataMember(Name = "session_type_id")]
			public int SessionTypeId { get; set; }

			[DataMember(Name = "status")]
			public string Status { get; set; }

			[DataMember(Name = "last_change")]
			public string LastChange { get; set; }

			[DataMember(Name = "competitors")]
			public TkzSessionCompetitor[] Competitors { get; set; }
		}

		/// <summary>
		/// One competitor's row within a session; position is nullable and is written as null when
		/// there is neither a result nor a grid position.
		/// </summary>
		[DataContract]
		public class TkzSessionCompetitor
		{
			[DataMember(Name = "id")]
			public int Id { get; set; }

			[DataMember(Name = "competitor_id")]
			public string CompetitorId { get; set; }

			[DataMember(Name = "booking_id")]
			public string BookingId { get; set; }

			[DataMember(Name = "position")]
			public int? Position { get; set; }

			[DataMember(Name = "number")]
			public string Number { get; set; }

			[DataMember(Name = "name")]
			public string Name { get; set; }

			[DataMember(Name = "redact")]
			public bool Redact { get; set; }

			[DataMember(Name = "category")]
			public string Category { get; set; }

			[DataMember(Name = "sub_category")]
			public string SubCategory { get; set; }

			[DataMember(Name = "nat")]
			public string Nationality { get; set; }

			[DataMember(Name = "team")]
			public string Team { get; set; }

			[DataMember(Name = "chassis")]
			public string Chassis { get; set; }

			[DataMember(Name = "engine")]
			public string Engine { get; set; }

			[DataMember(Name = "grid_pos")]
			public int GridPosition { get; set; }

			[DataMember(Name = "grid_qual")]
			public string Qualification { get; set; }

			[DataMember(Name = "starter")]
			public bool Starter { get; set; }

			[DataMember(Name = "finisher")]
			public bool Finisher { get; set; }

			[DataMember(Name = "no_laps")]
			public int NumberOfLaps { get; set; }

			[DataMember(Name = "race_time")]
			public long RaceTime { get; set; }

			[DataMember(Name = "avg_sp")]
			public double AvgSpeeed { get; set; }

			[DataMember(Name = "gap")]
			public string Gap { get; set; }

			[DataMember(Name = "best_lap")]
			public long BestLapTime { get; set; }

			[DataMember(Name = "best_lap_no")]
			public int BestLapNumber { get; set; }

			[DataMember(Name = "best_lap_sp")]
			public double BestLapSpeed { get; set; }

			[DataMember(Name = "gain_loss")]
			public int GainLoss { get; set; }

			[DataMember(Name = "pen")]
			public bool HasPenalty { get; set; }

			[DataMember(Name = "pts")]
			public double Points { get; set; }

			[DataMember(Name = "cpts")]
			public double ChampPoints { get; set; }

			[DataMember(Name = "bs1")]
			public long BestSector1 { get; set; }

			[DataMember(Name = "bs2")]
			public long BestSector2 { get; set; }

			[DataMember(Name = "bs3")]
			public long BestSector3 { get; set; }

			[DataMember(Name = "laps")]
			public TkzLap[] Laps { get; set; }
			[DataMember(Name = "penalties")]
			public TkzCompetitorPenalty[] Penalties { get; set; }

			[DataMember(Name = "notifications")]
			public TkzCompetitorNotification[] Notifications { get; set; }
		}

		/// <summary>
		/// One lap of a competitor; only laps numbered above 0 are mapped into it.
		/// </summary>
		[DataContract]
		public class TkzLap
		{
			[DataMember(Name = "no")]
			public int LapNumber { get; set; }
			[DataMember(Name = "pos")]
			public int Position { get; set; }
			[DataMember(Name = "lap_time")]
			public long LapTime { get; set; }
			[DataMember(Name = "race_time")]
			public long RaceTime { get; set; }
			[DataMember(Name = "sectors")]
			public TkzLapSector[] Sectors { get; set; }
		}

		/// <summary>
		/// Sector time is 0 when the source sector has no time.
		/// </summary>
		[DataContract]
		public class TkzLapSector
		{
			[DataMember(Name = "sid")]
			public string Id { get; set; }
			[DataMember(Name = "st")]
			public long SectorTime { get; set; }
		}

		[DataContract]
		public class TkzCompetitorPenalty
		{
			[DataMember(Name = "competitor_id")]
			public string CompetitorId { get; set; }
			[DataMember(Name = "pen")]
			public string Penalty { get; set; }
			[DataMember(Name = "comment")]
			public string Comment { get; set; }
		}

		/// <summary>
		/// Both times are copied straight from the notification and do not pass through
		/// FormatLocalDateTime, so Newtonsoft writes them in its own date format.
		/// </summary>
		[DataContract]
		public class TkzCompetitorNotification
		{
			[DataMember(Name = "competitor_id")]
			public string CompetitorId { get; set; }
			[DataMember(Name = "type")]
			public string NotificationType { get; set; }
			[DataMember(Name = "requested_time")]
			public DateTime RequestedTime { get; set; }
			[DataMember(Name = "display_end_time")]
			public DateTime? DisplayEndTime { get; set; }
			[DataMember(Name = "message")]
			public string NotificationMessage { get; set; }
		}

		/// <summary>
		/// One timing passing; the competitor id is a string and is empty when the passing has no
		/// linked event competitor.
		/// </summary>
		[DataContract]
		public class TkzPassing
		{
			[DataMember(Name = "timestamp")]
			public long Timestamp { get; set; }

			[DataMember(Name = "transponder")]
			public string Transponder { get; set; }

			[DataMember(Name = "time_of_day")]
			public string TimeOfDay { get; set; }

			[DataMember(Name = "race_time")]
			public long RaceTime { get; set; }

			[DataMember(Name = "competitor_id")]
			public string CompetitorId { get; set; }

			[DataMember(Name = "session_id")]
			public int SessionId { get; set; }

			[DataMember(Name = "loop")]
			public string Loop { get; set; }

			/// <summary>
			/// The passing's status, sent as its numeric value.
			/// </summary>
			[DataMember(Name = "status")]
			public int Status { get; set; }
		}
	}
}
