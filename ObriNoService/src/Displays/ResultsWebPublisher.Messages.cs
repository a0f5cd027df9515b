/*
 * Provides the change-detection helpers and the message logging for the results web publisher.
 * Set, SetIfNotNull and SetIfNotEmpty compare a new value with the last published one and call the
 * setter only when the value differs, returning whether anything changed. GetLapsDiff and
 * SetSplits use this kind of comparison to build messages that carry only the changed fields.
 * InitializeLogging sets _logDir, _logEnabled and _logSequenceNumber, which the Log overloads then
 * use to write each serialized message to its own numbered file. LiveResult and BestTime define
 * the shape of the published messages.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Dynamic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using ObriNo.Core;
using ObriNo.Core.Data;
using ObriNo.Core.Infrastructure.Logging;
using ObriNo.Core.Model;
using ObriNo.Reports;
using Microsoft.AspNetCore.SignalR.Client;
using Newtonsoft.Json;
using RaceManagement.Core.Model;
using RaceManagement.Timing.Engine;
using SuperSocket.WebSocket;
using SuperSocket.WebSocket.SubProtocol;
using Renci.SshNet;
using Renci.SshNet.Sftp;

namespace ObriNoService.Displays
{
    public partial class ResultsWebPublisher : IResultsWebPublisher, IDisposable
    {
        private static readonly TimeSpan _webTimeout = TimeSpan.FromMilliseconds(15000);
        protected static readonly string[] TimeServers = 
        {
            // https://www.nist.gov/pml/time-and-frequency-division/time-distribution/internet-time-service-its
            "time.nist.gov",
            "time-nw.nist.gov",
            "time-a.nist.gov",
            "time-b.nist.gov",
            "time-a.timefreq.bldrdoc.gov",
            "time-b.timefreq.bldrdoc.gov",
            "time-c.timefreq.bldrdoc.gov",
            "utcnist.colorado.edu",
            // https://www.certifiedtime.com/time-servers/
            "nist1.datum.com",
            "nist1.dc.certifiedtime.com",
            "nist1.nyc.certifiedtime.com",
            "nist1.sjc.certifiedtime.com"
        };

        /// <summary>
        /// Shape of a live results message, serialized as a whole.
        /// </summary>
        class LiveResult
        {
            public LiveResult()
            {
                // Result starts as an empty list, so callers can add competitors without a null
                // check.
                Result = new List<CurrentCompetitorResult>();
            }

            public bool Clear { get; set; }
            public int Sequence { get; set; }
            public int EventId { get; set; }
            public Guid? EventUuid { get; set; }
            public int SessionId { get; set; }
            public Guid? SessionUuid { get; set; }
            public string SessionName { get; set; }
            public string SessionType { get; set; }
            public string BookingEventId { get; set; }
            public BookingSource BookingSource { get; set; }
            public bool ShowNotifications { get; set; }
            public bool ResultAvailable { get; set; }
            public RaceState State { get; set; }
            public DateTime? SessionStartTime { get; set; }
            public string Weather { get; set; }
            public int? Temperature { get; set; }
            public string TrackCondition { get; set; }
            public List<CurrentCompetitorResult> Result { get; set; }
            public bool? IsTeamEvent { get; set; }
            public bool MultiCls { get; set; }
            public string SD { get; set; }
            public bool ShowTyres { get; set; }
            public bool ShowNat { get; set; }
            public double? nto { get; set; }
            public DateTime? ntst { get; set; }
            public string ntsn { get; set; }
            public string ntip { get; set; }

            public string CircuitMap { get; set; }
            public int tl { get; set; }
            public string tn { get; set; }
            public string ns { get; set; }
            public DateTime? nst { get; set; }
            public string bn { get; set; }
            public DateTime? bst { get; set; }
            public DateTime? bet { get; set; }
            public string[] officials { get; set; }
            public bool fcy { get; set; }
            public int dp { get; set; }

            public BestTime blt { get; set; }
            public BestTime bs1 { get; set; }
            public BestTime bs2 { get; set; }
            public BestTime bs3 { get; set; }
            public double? tt { get; set; }
        }

        /// <summary>
        /// Identifies the holder of a best time, so that a change in any field counts as a new
        /// best.
        /// </summary>
        class BestTime
        {
            public string cn;
            public string cnpb;
            public string cnpf;
            public int? ln;
            public TimeStamp? tm;

            /// <summary>
            /// Two instances are equal only when all five fields match, which lets Set treat a
            /// BestTime like a value.
            /// </summary>
            public override bool Equals(object obj)
            {
                BestTime o = obj as BestTime;
                if (o != null
                    && o.tm == tm
                    && o.ln == ln
                    && o.cn == cn
                    && o.cnpf == cnpf
                    && o.cnpb == cnpb)
                    return true;

                return false;
            }

            public override int GetHashCode()
            {
                // Combines the same five fields that Equals compares, multiplying by 397 between
                // each step; a null string contributes 0, as does a null tm.
                return ((((((tm.GetHashCode() * 397) ^ ln.GetHashCode()) * 397) ^ (cn != null ? cn.GetHashCode() : 0)) * 397) ^ (cnpf != null ? cnpf.GetHashCode() : 0)) * 397 ^ (cnpb != null ? cnpb.GetHashCode() : 0);
            }
        }

        /// <summary>
        /// lastResult must not be null. If any one split differs, all three are written together,
        /// so the receiver always gets a complete set; otherwise res is left untouched.
        /// </summary>
        private static bool SetSplits(dynamic res, CurrentCompetitorResult ci, CurrentCompetitorResult lastResult)
        {
            if (ci.Split1 == lastResult.Split1 && ci.Split2 == lastResult.Split2 && ci.Split3 == lastResult.Split3)
                return false;

            res.Split1 = ci.Split1;
            res.Split2 = ci.Split2;
            res.Split3 = ci.Split3;

            return true;
        }

        /// <summary>
        /// Each lap is matched to its last published version by LapNumber. A lap that has not been
        /// published before gets a null lastLap, so every non-null field counts as changed.
        /// </summary>
        private IEnumerable<object> GetLapsDiff(IEnumerable<CompetitorLap> laps, List<CompetitorLap> lastPublishedLaps)
        {
            var data = new List<object>();

            foreach (var l in laps)
            {
                var lastLap = lastPublishedLaps.FirstOrDefault(x => x.LapNumber == l.LapNumber);
                dynamic lap = new ExpandoObject();

                // The single | does not short-circuit, so every Set runs and every changed field
                // is written; with || the evaluation would stop at the first change. Splits are
                // compared only when they have a value, so a split that became null is never sent.
                var lapChanged =
                    Set(v => lap.LapTime = v, l.LapTime, lastLap?.LapTime) |
                    (l.Split1Time.HasValue && Set(v => lap.Split1Time = v, l.Split1Time, lastLap?.Split1Time)) |
                    (l.Split2Time.HasValue && Set(v => lap.Split2Time = v, l.Split2Time, lastLap?.Split2Time)) |
                    (l.Split3Time.HasValue && Set(v => lap.Split3Time = v, l.Split3Time, lastLap?.Split3Time)) |
                    Set(v => lap.Position = v, l.Position, lastLap?.Position) |
                    Set(v => lap.PositionChange = v, l.PositionChange, lastLap?.PositionChange) |
                    Set(v => lap.Gap = v, l.Gap, lastLap?.Gap) |
                    Set(v => lap.Behind = v, l.Behind, lastLap?.Behind);

                if (!lapChanged)
                    continue;

                // A changed lap always carries LapNumber and Position, even when Position itself
                // did not change, so the receiver can place the lap.
                lap.LapNumber = l.LapNumber;
                lap.Position = l.Position;
                data.Add(lap);
            }

            // Returns null rather than an empty list when no lap changed.
            return data.Count > 0 ? data : null;
        }

        /// <summary>
        /// Null, empty and whitespace are treated alike: old "" with new null returns false, while
        /// old "A" with new " " writes " ".
        /// </summary>
        private static bool SetIfNotEmpty(Action<string> setter, string newVal, string oldVal)
        {
            if (string.IsNullOrWhiteSpace(newVal) && string.IsNullOrWhiteSpace(oldVal))
                return false;

            return Set(setter, newVal, oldVal);
        }

        /// <summary>
        /// A null new value never clears an old one; only non-null values reach Set.
        /// </summary>
        private static bool SetIfNotNull<T>(Action<T> setter, T newVal, T oldVal)
        {
            if (newVal == null)
                return false;

            return Set(setter, newVal, oldVal);
        }

        /// <summary>
        /// Moving from a value to null calls the setter with null, so the receiver clears the
        /// field. For example, new 5 with old null gives !5.Equals(null), which is true, so the
        /// setter is called.
        /// </summary>
        private static bool Set<T>(Action<T> setter, T newVal, T oldVal)
        {
            if (newVal == null && oldVal == null)
                return false;

            if (newVal == null && oldVal != null)
            {
                setter(newVal);
                return true;
            }

            var changed = !newVal.Equals(oldVal);
            if (changed)
                setter(newVal);

            return changed;
        }

        private void InitializeLogging(string logDirectory)
        {
            try
            {
                _logDir = logDirectory;

                if (!string.IsNullOrWhiteSpace(_logDir) && !Directory.Exists(_logDir))
                    Directory.CreateDirectory(_logDir);

                _logEnabled = !string.IsNullOrWhiteSpace(_logDir);

                _logger.Info("Message logging " + (_logEnabled ? "enabled to " + _logDir : "disabled"));

                // The counter restarts at zero each time logging is set up, then moves past the
                // highest numeric sequence prefix of the file names already in the directory so
                // that old files are not overwritten.
                _logSequenceNumber = 0;
                if (_logEnabled)
                {
                    foreach (var file in Directory.GetFiles(_logDir))
                    {
                        // Takes the name prefix before the first '-', so "42-7.json" yields "42".
                        // Names without a numeric prefix are skipped.
                        var fn = Path.GetFileNameWithoutExtension(file).Split('-')[0];
                        if (int.TryParse(fn, out int i) && i > _logSequenceNumber)
                            _logSequenceNumber = i;
                    }
                    // Log increments the counter before using it. If the highest existing file is
                    // "42-7.json", the counter becomes 43 here and the first new file is numbered
                    // 44.
                    _logSequenceNumber++;
                }
            }
            catch (Exception)
            {
                // Any failure, such as being unable to create the directory, turns logging off
                // instead of throwing.
                _logEnabled = false;
            }
        }

        private void Log(object delta, int sessionId)
        {
            // Serializes the message first, then writes it with the string overload.
            Log(Serialize(delta), sessionId);
        }


        /// <summary>
        /// Uses the shared _serializer, so the output follows its settings. The writers are
        /// disposed before the text is read, so any buffered output is flushed into sb.
        /// </summary>
        private string Serialize(object msg)
        {
            var sb = new StringBuilder();
            using (var stringWriter = new StringWriter(sb))
            using (var jsonWriter = new JsonTextWriter(stringWriter))
            {
                _serializer.Serialize(jsonWriter, msg);
            }

            return sb.ToString();
        }

        private void Log(string data, int sessionId)
        {
            try
            {
                // Interlocked.Increment gives each call its own number even when calls run
                // concurrently. Files are named "<sequence>-<sessionId>.json".
                using (var file = File.OpenWrite(Path.Combine(_logDir, $"{Interlocked.Increment(ref _logSequenceNumber)}-{sessionId}.json")))
                {
                    var arr = Encoding.UTF8.GetBytes(data);
                    file.Write(arr, 0, arr.Length);
                    file.Flush();
                    file.Close();
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
