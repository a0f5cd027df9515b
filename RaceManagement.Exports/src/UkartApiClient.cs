/*
 * Turns a ResultsUpload into a nested event, session and competitor model and posts it as JSON to
 * a given URL. UploadResult calls MapModel, which builds each session using CalculateLastChange
 * and converts speeds with ToKph. It then serializes the tree and sends it as the file part of a
 * multipart form. One HttpClient is kept in a field between uploads and dropped after any failure,
 * so the next call builds a fresh one. Upload errors are logged rather than thrown, while errors
 * raised during mapping reach the caller.
 */
using System;
using System.Linq;
using ObriNo.Core.Infrastructure.Logging;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization.Json;
using System.Threading.Tasks;
using RaceManagement.Core.ResultsIntegration;
using Newtonsoft.Json;

namespace RaceManagement.Exports
{
    public class UkartApiClient
    {
        /// <summary>
        /// Created lazily on the first upload and reused by later ones. The catch block resets it
        /// to null, so a failed call does not leave the next upload using the same instance.
        /// </summary>
        private HttpClient _httpClient;
        private readonly ILogger _logger;

        public UkartApiClient(ILogger logger)
        {
            _logger = logger;
        }

        public async Task UploadResult(string uploadUrl, ResultsUpload uploadModel)
        {
            // Mapping runs outside the try block. An exception here, such as a null Sessions
            // collection on the upload model, therefore reaches the caller instead of being
            // logged.
            var model = MapModel(uploadModel);

            if (model != null)
            {
                try
                {
                    if (_httpClient == null)
                    {
                        _httpClient = new HttpClient();
                    }

                    // Need to use MultipartFormDataContent here, UKart don't accept raw JSON with their API
                    using (var multipartFormContent = new MultipartFormDataContent())
                    {
                        // Newtonsoft honours the DataContract and DataMember attributes on the
                        // model classes, so the JSON keys are the DataMember names such as
                        // event_id and sessions.
                        var fileContent = new StringContent(JsonConvert.SerializeObject(model));
                        fileContent.Headers.ContentType = new MediaTypeHeaderValue("text/json");

                        multipartFormContent.Add(fileContent, name: "file", fileName: "results.json");

                        // A non-success status does not throw here; it is only recorded, with the
                        // response body, in the info log below.
                        var response = await _httpClient.PostAsync(uploadUrl, multipartFormContent);

                        var sts = response.StatusCode;
                        var content = await response.Content.ReadAsStringAsync();
                        _logger.Info(string.Format("Ukart upload complete: Status {0}, response {1}", sts, content));
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error("Failed to upload to UKart", ex);
                    _httpClient = null;      // Recreate client if something wasn't right
                }
            }
        }

        private UkartEvent MapModel(ResultsUpload uploadModel)
        {
            // Every level is materialised with ToArray, so serialization sees fixed arrays.
            // Session numbers follow the order of uploadModel.Sessions and start at 1, so the
            // third session gets Number 3.
            var evt = new UkartEvent
            {
                Id = uploadModel.EventId,
                Name = uploadModel.EventName,
                Date = uploadModel.EventDate.ToString("yyyy-MM-dd"),
                Track = uploadModel.TrackName,
                Sessions = uploadModel.Sessions.Select((s, ix) => new UkartSession
                {
                    Id = s.TimingId,
                    Name = s.Name,
                    Number = ix + 1,
                    Category = string.Join(",", s.Classes.Where(cls => s.Competitors.Any(c => c.ClassCode == cls.Code)).Select(c => c.Name)),   // Make a string in case more that one category is on the grid
                    StartTime = s.StartTime?.ToUniversalTime().ToString("O"),
                    SessionType = s.SessionType,
                    Status = s.Status,
                    LastChange = CalculateLastChange(s),
                    Competitors = s.Competitors.Select(c =>
                    {
                        // Competitors without a matching result still appear: every result field
                        // falls back to zero, false or an empty string, and Position falls back to
                        // the grid position. Laps numbered zero or below are dropped, and missing
                        // laps, sectors or penalties become empty arrays. The finished competitor
                        // list is ordered by Position, and competitors whose Position is null sort
                        // ahead of all numbered ones.
                        var result = s.Results.FirstOrDefault(r => r.TimingEventCompetitorId == c.TimingEventCompetitorId);
                        return new UkartSessionCompetitor
                        {
                            Id = c.RaceCompetitorId,
                            Position = result?.Position ?? c.GridPosition,
                            Number = c.Number,
                            Name = c.Name,
                            Redact = c.HideName,
                            Class = c.ClassCode,
                            SubClass = c.SubClassCode,
                            Nationality = c.CountryCode,
                            Team = c.TeamName,
                            Chassis = c.Chassis,
                            Engine = c.Engine,
                            GridPosition = c.GridPosition ?? 0,
                            Qualification = c.GridQualification ?? "",
                            Starter = result?.Starter ?? false,
                            Finisher = result?.Finisher ?? false,
                            NumberOfLaps = result?.NumberOfLaps ?? 0,
                            RaceTime = result?.RaceTime.LongValue ?? 0,
                            AvgSpeeed = ToKph(result?.AverageSpeed ?? 0),
                            Gap = result?.BehindLeader ?? "",
                            BestLapTime = result?.BestLapTime.LongValue ?? 0,
                            BestLapNumber = result?.BestLapNumber ?? 0,
                            BestLapSpeed = ToKph(result?.BestLapAverageSpeed ?? 0),
                            GainLoss = result?.GridGainLoss ?? 0,
                            HasPenalty = result?.HasPenalty ?? false,
                            Points = result?.GridPoints ?? 0,
                            ChampPoints = result?.ChampPoints ?? 0,
                            BestSector1 = result?.BestSector1?.LongValue ?? 0,
                            BestSector2 = result?.BestSector2?.LongValue ?? 0,
                            BestSector3 = result?.BestSector3?.LongValue ?? 0,
                            Laps = c.Laps?.Where(l => l.LapNumber > 0).Select(l => new UkartLap
                            {
                                LapNumber = l.LapNumber,
                                LapTime = l.LapTime.LongValue,
                                Position = l.Position,
                                RaceTime = l.RaceTime.LongValue,
                                Sectors = l.SectorTimes?.Select(st => new UkartLapSector
                                {
                                    Id = st.SectorId,
                                    SectorTime = st.SectorTime?.LongValue ?? 0,
                                }).ToArray() ?? Array.Empty<UkartLapSector>()
                            }).ToArray() ?? Array.Empty<UkartLap>(),
                            Penalties = s.Penalties?.Where(p => p.TimingEventCompetitorId == c.TimingEventCompetitorId).Select(p => new UkartCompetitorPenalty
                            {
                                CompetitorId = c.RaceCompetitorId,
                                Penalty = p.Penalty,
                                Comment = p.Comment
                            }).ToArray() ?? Array.Empty<UkartCompetitorPenalty>()
                        };
                    }).OrderBy(x => x.Position).ToArray()
                }).ToArray()
            };

            return evt;
        }

        /// <summary>
        /// Returns whichever of GridLastGenerated and TimeResultsLastIssued is later, or the one
        /// that is set when only one is. For example, a grid at 10:00 and results at 10:05 give
        /// 10:05.
        /// </summary>
        private DateTime CalculateLastChange(ResultSession s)
        {
            if (s.GridLastGenerated == null)
            {
                if (s.TimeResultsLastIssued == null) return new DateTime(2000, 1, 1);     // Generate distant old time
                return s.TimeResultsLastIssued.Value;
            }

            if (s.TimeResultsLastIssued == null) return s.GridLastGenerated.Value;

            return s.TimeResultsLastIssued.Value > s.GridLastGenerated.Value ? s.TimeResultsLastIssued.Value : s.GridLastGenerated.Value;
        }

        /// <summary>
        /// Multiplies by 1.609344 and rounds to two decimals, so 50 becomes 80.4672 and then 80.47.
        /// A missing speed, passed in as 0, stays 0.
        /// </summary>
        private static double ToKph(double speed)
        {
            // Convert MPH to KPH
            return Math.Round(speed * 1.60934400, 2);
        }
    }
}
