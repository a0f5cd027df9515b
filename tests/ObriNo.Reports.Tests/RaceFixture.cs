/*
 * Builds an in-memory two-competitor race for the report tests, and adds helpers that read a PDF's
 * page text and make a fresh temp folder. TimedRace sets up class, track, event and session, then
 * enters both competitors. It starts the race at 100 seconds, feeds finish-line passings in time
 * order and recalculates the result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ObriNo.Core.Enums;
using ObriNo.Core.Model;
using RaceManagement.Core.Model;
using RaceManagement.Core.Model.SessionTypes;
using UglyToad.PdfPig;

namespace ObriNo.Reports.Tests
{
    /// <summary>
    /// A two-car race timed from finish-line passings: car 7 leads lap 1, car 12 passes it on
    /// lap 2 and wins by a lap.
    /// </summary>
    public static class RaceFixture
    {
        public static Session TimedRace()
        {
            var raceClass = new RaceClass { Id = 1, Code = "JUN", Name = "Juniors", TimingPrecision = TimeStamp.Precision.Thousandths };
            var track = new Track { Name = "Home Circuit", Length = 1000 };
            var evt = new Event
            {
                Name = "Spring Cup",
                Date = new DateTime(2026, 5, 1),
                Promoter = new Promoter { ClassificationOption = new AllCarsClassification(), PaperSize = PaperSize.A4 },
                Track = track
            };
            var race = new Session { Name = "Final", SessionType = new Race(), Track = track, ConfirmedResults = new List<ConfirmedResult>() };
            evt.AddSession(race);

            // Registers the competitor with the event and then with the session, forcing both ids
            // to the given id so that passings can name it by rc.Id; the short argument comes out
            // as 0 for Ann and 1 for Bob.
            RaceCompetitor Enter(int id, string number, string name)
            {
                var ec = evt.AddCompetitor(new Competitor { Id = id, Number = number, Name = name, RaceClass = raceClass }, null);
                ec.Id = id;
                var rc = race.AddCompetitor(ec, (short)(id - 1), string.Empty, new string[0], new string[0]);
                rc.Id = id;
                return rc;
            }

            var ann = Enter(1, "7", "Ann Driver");
            var bob = Enter(2, "12", "Bob Racer");
            var finish = new Loop { Id = 1, LoopType = LoopType.StartFinish };
            race.SetRaceStartTime(TimeStamp.FromSeconds(100), new DateTime(2026, 5, 1, 12, 0, 0), TimeStamp.FromSeconds(100));
            void Cross(RaceCompetitor rc, double seconds) =>
                race.AddPassing(new Passing(finish, 0, rc.Id, new RawTimeStamp(seconds), null, 10, 80, race, rc), TimeStamp.Zero, ClockStartMode.GreenFlag);

            Cross(ann, 90);     // formation lap, before the start
            Cross(bob, 91);
            Cross(ann, 130.2);  // lap 1: 7 leads
            Cross(bob, 130.9);
            Cross(bob, 159.9);  // lap 2: 12 is by
            Cross(ann, 161.5);
            Cross(bob, 188.4);  // lap 3: 12 a lap up
            // Counted from the 100-second start, Bob crosses at 30.9, 59.9 and 88.4 and Ann at
            // 30.2 and 61.5, which gives Bob three crossings after the start to Ann's two.
            race.RecalculateResult(false);
            return race;
        }

        /// <summary>
        /// The words of each page, in reading order, joined by spaces.
        /// </summary>
        public static List<string> PageTexts(string pdfPath)
        {
            using (var pdf = PdfDocument.Open(pdfPath))
            {
                // ToList builds the whole list inside the using block, so every page is read
                // before the PDF is disposed.
                return pdf.GetPages().Select(p => string.Join(" ", p.GetWords().Select(w => w.Text))).ToList();
            }
        }

        public static string NewFolder()
        {
            // A new GUID for each call keeps the folders of different tests apart.
            var folder = Path.Combine(Path.GetTempPath(), "obrino-reports-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}
