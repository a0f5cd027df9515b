/*
 * Builds event settings from saved templates and optional imported bookings, and submits new
 * events, making every remote call through the timing service client. Initialize loads tracks,
 * race classes, championships, the promoter and, when an external booking id is given, the
 * booking. It then builds a GeneralEventSettings whose Show flags decide which panels appear. When
 * a template string is present, SetValuesFromTemplate parses it and fills class, track and
 * competitor values before those flags are computed. Resume reloads a stored template and a cached
 * booking by import id, and CreateEvent writes the final choices into the template and sends it
 * with the booking.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using ObriNo.Core.Enums;
using ObriNo.Core.Infrastructure.Logging;
using ObriNoService.Contracts;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Command.Import;
using ObriNoService.Contracts.Command.Templates;
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Dto.Import;
using ObriNoService.Contracts.Dto.Template;

using ImportEventDetailsInfo = ObriNoService.Contracts.Dto.Import.ImportEventDetailsInfo;
using EventTemplateArgs = ObriNoService.Contracts.Dto.Template.EventTemplateArgs;
namespace ObriNoService.Client.Services.Import
{
	public class GeneralEventImportService
	{
		private readonly ITimingServiceClient _timingServiceClient;
		private readonly ILogger _logger;


		public GeneralEventImportService(ITimingServiceClient timingServiceClient, ILogger logger)
		{
			_timingServiceClient = timingServiceClient;
			_logger = logger;
		}

		/// <summary>
		/// Mutates the caller's template and, when drivers are imported, the booking's first class
		/// group, then returns the service's success flag, new event id and error text rather than
		/// throwing on failure.
		/// </summary>
		public async Task<(bool, int, string)> CreateEvent(EventTemplateArgs template,
			ImportEventDetailsInfo booking,
			string eventName,
			int trackId,
			bool importDrivers,
			int? champRoundNumber,
			int numberOfCompetitors,
			IEnumerable<ClassSetting> classSettings,
			IEnumerable<CompetitorGroupTemplateInfo> competitorGroups)
		{
			template.TrackId = trackId;

			// Only the first class group is touched; the template's class and championship lists
			// are filled only when this branch is not taken.
			if (booking != null && importDrivers && booking.ClassGroups.Length > 0)
			{
				if (booking.ClassGroups[0].ClassGrouping.Length > 0)
				{
					var classGroup = booking.ClassGroups[0].ClassGrouping;
					foreach (var x in classGroup)
					{
						// Grouping entries with no matching setting keep their existing values; if
						// several settings share an Id, the first wins.
						var settings = classSettings.FirstOrDefault(s => s.Id == x.Id);

						if (settings != null) // In rare cases the Id's may not match
						{
							x.RaceClassId = settings.RaceClassId;
							x.ChampionshipId = settings.ChampionshipId;
							x.SubClass = settings.SubClass;
						}
					}
				}
				else
				{
					// An empty grouping is replaced by one entry per class setting, carrying
					// class, championship and subclass but no Id.
					booking.ClassGroups[0].ClassGrouping = classSettings.Select(cs => new GroupedClassInfo()
					{
						RaceClassId = cs.RaceClassId,
						ChampionshipId = cs.ChampionshipId,
						SubClass = cs.SubClass
					}).ToArray();
				}
			}
			else
			{
				// Settings without a race class, or with a championship id of zero or less, are
				// skipped; e.g. RaceClassIds {3, null} and ChampionshipIds {0, 7} give [3] and
				// [7].
				template.RaceClassIds = classSettings.Where(cs => cs.RaceClassId.HasValue).Select(cd => cd.RaceClassId.Value).ToArray();
				template.ChampionshipIds = classSettings.Where(cs => cs.ChampionshipId > 0).Select(cs => cs.ChampionshipId).ToArray();
			}

			template.ChampRound = champRoundNumber;
			template.NumberOfCompetitors = numberOfCompetitors;
			// optional
			template.CompetitorGroups = competitorGroups.ToArray();

			var response = await _timingServiceClient.CreateEvent(eventName, template, booking);

			return (response.Success, response.NewEventId, response.Error);

		}

		/// <summary>
		/// Throws if either the template list or the cached booking fails to load. An unknown
		/// templateId is not an error and returns a null template alongside the booking.
		/// </summary>
		public async Task<(EventTemplateArgs, ImportEventDetailsInfo)> Resume(int promoterId, int templateId, Guid importId, KartAssignmentType defaultKartAssignmentType)
		{
			EventTemplateArgs template = null;

			GetEventTemplatesArgs.Response templateResponse = await _timingServiceClient.Templates.GetEventTemplates();

			if (!templateResponse.Success)
			{
				throw new Exception(templateResponse.Error);
			}
			else
			{
				var savedTemplate = templateResponse.Templates.FirstOrDefault(t => t.Id == templateId);
				if (savedTemplate != null)
				{
					ObriNoService.Contracts.EventTemplateArgs templateParams = TemplateParser.DeserializeTemplateParameters(savedTemplate.TemplateParameters, _logger);

					// The caller's default kart assignment type is given to the parser here,
					// whereas Initialize uses the promoter's default.
					EventTemplateParseResult templateParseResult = TemplateParser.ParseTemplate(savedTemplate.Id, savedTemplate.Name, templateParams, defaultKartAssignmentType);
					template = templateParseResult.TemplateArgs;
				}
			}

			// we will get the booking based just on the import code given when the user selected the event from the event promoter, so no external ids or date needed here.
			// Otherwise, any changes the event promoter made on thier site after the custeomr selected the event will not be pulled in.
			LoadCachedEventArgs.Response bookingResponse = await _timingServiceClient.Import.LoadCachedEvent(promoterId, importId);

			if (!bookingResponse.Success)
			{
				throw new Exception(bookingResponse.Error);
			}

			return (template, bookingResponse.Event);

		}


		/// <summary>
		/// When no template has the id, this passes id 0 with a null name and template string, so
		/// the other overload skips all template values.
		/// </summary>
		public async Task<GeneralEventSettings> Initialize(string externalEventBookingId, int? promoterId, DateTime externalEventDate, int templateId)
		{
			var templateResponse = await _timingServiceClient.Templates.GetEventTemplates();

			if (!templateResponse.Success)
			{
				throw new Exception("Error loading template - " + templateResponse.Error);
			}

			EventTemplateInfo matchingTemplate = templateResponse.Templates.FirstOrDefault(t => t.Id == templateId);

			return await Initialize(externalEventBookingId, promoterId, externalEventDate, matchingTemplate?.Id ?? 0, matchingTemplate?.Name, matchingTemplate?.TemplateParameters);
		}

		/// <summary>
		/// Failed track, class or championship lookups fall back to empty arrays, but promoter and
		/// booking failures throw, so nothing is returned without a resolved promoter.
		/// </summary>
		public async Task<GeneralEventSettings> Initialize(string externalEventBookingId,
			int? promoterId,
			DateTime externalEventDate,
			int templateId,
			string templateName,
			string template)
		{
			GetTracksArgs.Response tracksResponse = await _timingServiceClient.GetTracks();
			TrackInfo[] tracks = tracksResponse.Success ? tracksResponse.Tracks : Array.Empty<TrackInfo>();

			var raceClassesResponse = await _timingServiceClient.GetRaceClasses();
			RaceClassInfo[] classes = raceClassesResponse.Success ? raceClassesResponse.Classes : Array.Empty<RaceClassInfo>();

			var championshipsResponse = await _timingServiceClient.GetChampionships();
			ChampionshipInfo[] champs = championshipsResponse.Success ? championshipsResponse.Championships : Array.Empty<ChampionshipInfo>();

			PromoterListInfo promoter = await GetPromoter(promoterId);
			KartAssignmentType defaultKartAssignmentType = promoter.DefaultKartAssignmentType;

			ImportEventDetailsInfo booking = null;

			// "0" is treated the same as a missing booking id.
			if (!string.IsNullOrWhiteSpace(externalEventBookingId) && externalEventBookingId != "0")
			{
				// A null promoter id is sent as 0 for the booking lookup, even though GetPromoter
				// may have fallen back to the default promoter.
				var bookingResponse = await _timingServiceClient.Import.LoadEvent(promoterId ?? 0, externalEventBookingId, externalEventDate);

				if (!bookingResponse.Success)
				{
					throw new Exception("Unable to load event details: " + bookingResponse.Error);
				}

				booking = bookingResponse.Event;
			}

			var numberOfCompetitors = booking?.BookedCompetitors ?? 0;

			// Starts with one blank class row so the class list is never empty, even without a
			// template or booking.
			var settings = new GeneralEventSettings
			{
				TemplateId = templateId,
				ImportId = booking?.ImportId,
				PromoterId = promoter.PromoterId,
				EventName = "",
				Tracks = tracks,
				ClassSettings = new[] {
				new ClassSetting (Guid.Empty)
				{
					RaceClassId = 0,
					ChampionshipId = 0,
					GroupName = "",
					SubClass = "",
					ClassCode = "",
					NumberOfCompetitors = 0
				}
			},
				Classes = classes,
				Championships = champs,
				DefaultKartAssignmentType = defaultKartAssignmentType,
				NumberOfCompetitors = numberOfCompetitors,
				Booking = booking
			};

			if (template != null)
			{
				ObriNoService.Contracts.EventTemplateArgs templateParams = TemplateParser.DeserializeTemplateParameters(template, _logger);
				// Must run before the flags below, since it can replace ClassSettings, set
				// IsChampEvent and turn on panels that the OR chains keep.
				SetValuesFromTemplate(settings, templateId, templateName, templateParams, booking, promoter, tracks, classes, champs);
			}

			// need this for next step
			var classSettings = settings.ClassSettings;

			// A booking's name overrides the template name; otherwise the name field is shown only
			// when the template supplied none.
			if (!string.IsNullOrWhiteSpace(booking?.EventName))
			{
				settings.EventName = booking.EventName;
				settings.ShowName = true;
			}
			else
			{
				settings.ShowName = string.IsNullOrWhiteSpace(settings.EventName);
			}

			// Each flag below can only be switched on here, never off, so anything set from the
			// template survives.
			settings.ShowGroup = settings.ShowGroup || classSettings.Any(x => !string.IsNullOrWhiteSpace(x.GroupName));
			settings.ShowSubClass = settings.ShowSubClass || classes.Any(c => c.SubClasses != null && c.SubClasses.Length > 0);

			settings.IsChampEvent = settings.IsChampEvent || classes.Any(c => c.IsChampClass && classSettings.Any(cs => cs.RaceClassId == c.RaceClassId));

			settings.ShowChampsPanel = settings.ShowChampsPanel || settings.IsChampEvent;

			settings.ShowChamp = settings.ShowChamp || settings.IsChampEvent;

			// Also true when any class row names a race class absent from the loaded list, as the
			// blank row with id 0 does when no class has id 0.
			settings.ShowRaceClassesPanel = settings.ShowRaceClassesPanel || classSettings.Any(x => classes.All(c => c.RaceClassId != x.RaceClassId)) || settings.IsChampEvent ||
				(booking != null && (booking.ClassGroups.Length > 1 || booking.ClassGroups.Any(g => g.ClassGrouping.Length > 0)));

			// Competitor groups come only from the parsed template stored on settings.Template.
			if (settings.Template.CompetitorGroups != null && settings.Template.CompetitorGroups.Length > 0)
			{
				settings.ShowCompetitorGroups = true;
				settings.CompetitorGroups = settings.Template.CompetitorGroups;
			}
			else
			{
				settings.ShowCompetitorGroups = false;
				settings.CompetitorGroups = Array.Empty<CompetitorGroupTemplateInfo>();
			}

			return settings;

		}

		/// <summary>
		/// An exact promoter id match is preferred; with a null or unknown id, the promoter flagged
		/// IsDefault is used, and if neither exists this throws.
		/// </summary>
		private async Task<PromoterListInfo> GetPromoter(int? promoterId)
		{
			var promoterResponse = await _timingServiceClient.GetPromoters();

			if (!promoterResponse.Success)
			{
				throw new Exception("Unable to load promoters: " + promoterResponse.Error);
			}

			PromoterListInfo promoter = promoterResponse.Promoters.FirstOrDefault(p => promoterId.HasValue && p.PromoterId == promoterId.Value)
				?? promoterResponse.Promoters.FirstOrDefault(p => p.IsDefault);

			if (promoter == null)
			{
				throw new Exception($"Promoter {promoterId} not found and no default promoter");
			}

			return promoter;
		}


		private void SetValuesFromTemplate(GeneralEventSettings settings,
			int templateId,
			string templateName,
			ObriNoService.Contracts.EventTemplateArgs templateParams,
			ImportEventDetailsInfo booking,
			PromoterListInfo promoter,
			TrackInfo[] tracks,
			RaceClassInfo[] classes,
			ChampionshipInfo[] champs)
		{
			var templateParseResult = TemplateParser.ParseTemplate(templateId, templateName, templateParams, promoter.DefaultKartAssignmentType);
			var etparams = templateParseResult.TemplateArgs;

			settings.Template = etparams;
			// Drivers can be imported only when a booking was actually loaded, whatever the
			// template says.
			settings.ImportDrivers = booking != null && templateParseResult.ImportDrivers;
			settings.EventName = etparams.EventName;
			settings.IsChampEvent = templateParseResult.IsChampEvent;

			// A null championship list becomes empty so that the Contains check in
			// SetClassFromTemplate cannot fail.
			SetClassFromTemplate(etparams.RaceClassIds, etparams.ChampionshipIds ?? new int[0], booking, settings, classes, champs);
			SetTrackFromTemplate(etparams.TrackId, booking, tracks, settings);
			// Because etparams is the object stored in settings.Template, this fallback to the
			// promoter's default is visible through settings.
			if (etparams.KartAssignmentType == KartAssignmentType.None)
			{
				etparams.KartAssignmentType = promoter.DefaultKartAssignmentType;
			}


			// Only templates that create karts overwrite the booking's competitor count with the
			// template's own value.
			if (templateParseResult.CreateKarts)
			{
				settings.ShowNumberOfCompetitorsPanel = true;
				settings.NumberOfCompetitors = etparams.NumberOfCompetitors;
			}
		}

		private void SetClassFromTemplate(int[] classIds, int[] championshipIds, ImportEventDetailsInfo booking, GeneralEventSettings settings, RaceClassInfo[] classes, ChampionshipInfo[] champs)
		{
			var classSettings = settings.ClassSettings;

			settings.ShowRaceClassesPanel = true;
			settings.ShowChampsPanel = classes.Any(c => c.IsChampClass);

			// Builds one row per grouping entry of the first booking group; entries without a race
			// class take the first loaded class id, or 0 when no classes loaded.
			if (booking != null && booking.ClassGroups.Length > 0 && booking.ClassGroups[0].ClassGrouping.Length > 0)
			{
				var defaultClassId = classes.Select(c => c.RaceClassId).FirstOrDefault();

				classSettings = booking.ClassGroups[0].ClassGrouping.Select(c => new ClassSetting(c.Id)
				{
					RaceClassId = c.RaceClassId ?? defaultClassId,
					GroupName = c.ClassName,
					ClassCode = c.ClassCode,
					NumberOfCompetitors = c.NumberOfCompetitors
				}).ToArray();
			}
			else if (booking == null)
			{
				// event may only have one class. We need a race class id and a champiionship id.
				// First get race class ids from champ races classes may be the same (in which case they are the champ classes)
				classSettings = (classIds ?? Enumerable.Empty<int>()).Select(clsId => classes.FirstOrDefault(c => c.RaceClassId == clsId)).Where(c => c != null).Select(c => new ClassSetting(Guid.Empty)
				{
					GroupName = c.Name,
					ClassCode = c.Code,
					RaceClassId = c.RaceClassId,
					SubClass = "",
					NumberOfCompetitors = 0,
					ChampionshipId = champs.Where(ch => ch.RaceClass.RaceClassId == c.RaceClassId && championshipIds.Contains(ch.ChampionshipId)).Select(ch => ch.ChampionshipId).FirstOrDefault()
				}).ToArray();

				// Template class ids that match no loaded class are dropped. Each row's
				// championship is the first one whose race class matches and whose id is among the
				// template's ids, or 0 if none is. If no rows remain, one empty row keeps the list
				// non-empty.
				if (classSettings.Length == 0)
				{
					classSettings = new[] { new ClassSetting(Guid.Empty) };
				}
			}

			// When a booking exists but has no grouping entries, neither branch runs and the rows
			// already on settings are kept.
			settings.ClassSettings = classSettings;
		}

		/// <summary>
		/// Track precedence is the booking's track, then the template's, then the only track when
		/// exactly one exists.
		/// </summary>
		private void SetTrackFromTemplate(int? trackId, ImportEventDetailsInfo booking, TrackInfo[] tracks, GeneralEventSettings settings)
		{
			if (booking is { TrackId: > 0 })
			{
				// A booking track missing from the loaded list resolves to 0 here, which later
				// shows the track panel.
				settings.TrackId = tracks.Where(x => x.TrackId == booking.TrackId).Select(t => t.TrackId).FirstOrDefault();
			}
			else if (trackId > 0)
			{
				settings.TrackId = tracks.Where(x => x.TrackId == trackId).Select(t => t.TrackId).FirstOrDefault();
			}
			else if (tracks.Length == 1)
			{
				settings.TrackId = tracks[0].TrackId;
			}

			// The panel is shown whenever no track resolved. The first track is then preselected;
			// e.g. tracks [4, 9] with template track 5 gives 0, so the panel shows and TrackId
			// becomes 4.
			settings.ShowTracksPanel = settings.TrackId == 0;

			if (settings.TrackId == 0)
			{
				settings.TrackId = tracks.Select(t => t.TrackId).FirstOrDefault();
			}


		}

	}
}
