/*
 * Builds a PDF analysis document with MigraDoc that gives each selected competitor in each session
 * a section of its own. BuildDocument picks the competitors and their result rows, then fills each
 * section in turn: header, footer, result table, a chart and summary in a floating text frame, and
 * the lap-by-lap grid. The result rows come from GetSessionResults, or from GetRunResult for a
 * single combined arrive-and-drive session, and are mapped into the private ResultCompetitor shape
 * that every later step reads. AddBestLapsInfo returns its row count, and BuildDocument uses that
 * count to pad the result table before adding the grid, so the grid must be added after the
 * summary.
 */
using System;
using System.Collections.Generic;
using System.Text;
using RaceManagement.Core.Extensions;

namespace ObriNo.Reports.CompetitorResult
{
	using System.Drawing;
	using System.IO;
	using System.Linq;

	using Core.Comparers;
	using Core.Enums;
	using Core.Extensions;
	using Core.Infrastructure;
	using Core.Model;

	using Extensions;

	using MigraDocCore.DocumentObjectModel;
	using MigraDocCore.DocumentObjectModel.Shapes;
	using MigraDocCore.DocumentObjectModel.Shapes.Charts;
	using MigraDocCore.DocumentObjectModel.Tables;

	using RaceManagement.Core.Model;

	using Color = MigraDocCore.DocumentObjectModel.Color;
	using Document = MigraDocCore.DocumentObjectModel.Document;
	using Image = MigraDocCore.DocumentObjectModel.Shapes.Image;
	using Paragraph = MigraDocCore.DocumentObjectModel.Paragraph;
	using PdfSharpCore.Pdf;
	using Table = MigraDocCore.DocumentObjectModel.Tables.Table;

	/// <summary>
	/// Gets page setup, styles, column and cell helpers and shared colours from ReportBase.
	/// BuildDocument is the override that assembles all the content.
	/// </summary>
	public class CompetitorResultReport : ReportBase
	{
		/// <summary>
		/// Colour of the Y axis line and its major gridlines in both charts.
		/// </summary>
		private static readonly Color GridlineColour = new Color(150, 150, 150);

		/// <summary>
		/// Line and marker colour of the single series in the plain laptime line chart.
		/// </summary>
		private static readonly Color CompetitorLineColour = new Color(22, 35, 222);

		/// <summary>
		/// Border colour of the plot area in both charts.
		/// </summary>
		private static readonly Color ChartBorderColour = Colors.Black;

		/// <summary>
		/// Supplies the folder date and name, the footer event and track names, and the promoter
		/// settings for paper size and extra text and image.
		/// </summary>
		private readonly Event _evt;

		/// <summary>
		/// Optional filter by event competitor. When null or empty it adds nothing to the
		/// selection. BuildDocument uses it only when the race competitor filter is absent.
		/// </summary>
		private readonly int[] _eventCompetitorIds;

		/// <summary>
		/// Optional filter by race competitor. When given, BuildDocument uses it in place of the
		/// event competitor filter.
		/// </summary>
		private readonly int[] _raceCompetitorIds;

		/// <summary>
		/// Sessions handled in list order. With exactly one session, its full name becomes part of
		/// the report name.
		/// </summary>
		private readonly List<Session> _sessions;

		/// <summary>
		/// When true, the laptime grid shows only lap labels and lap times, with no sector cells.
		/// </summary>
		private readonly bool _hideSectorTimes;

		/// <summary>
		/// Sets the page order of competitors when the event is not arrive-and-drive: by result
		/// position or by number.
		/// </summary>
		private readonly CompetitorResultSort _sortOrder;

		public CompetitorResultReport(
			IPrintProcessor printProcessor,
			Event evt,
			List<Session> sessions,
			bool hideSectorTimes,
			CompetitorResultSort sortOrder,
			int[] eventCompetitorIds = null,
			int[] raceCompetitorIds = null)
			: base(printProcessor)
		{
			_evt = evt;
			_sessions = sessions;
			_hideSectorTimes = hideSectorTimes;
			_sortOrder = sortOrder;
			_eventCompetitorIds = eventCompetitorIds;
			_raceCompetitorIds = raceCompetitorIds;
		}

		/// <summary>
		/// Nests the event's name folder inside a folder named for the event date in yyyy-MM-dd
		/// form. Both parts go through the inherited cleaning helpers.
		/// </summary>
		protected override string FolderName =>
			CleanPathString(Path.Combine(_evt.Date.ToString("yyyy-MM-dd"), CleanFilenameString(_evt.Name)));

		/// <summary>
		/// The name depends on how many distinct competitors match the filters. With one competitor
		/// in one session the result is "{name} Analysis {session}". With none or several it is
		/// "{session} Competitor Analysis". Trim removes the spare space when there are several
		/// sessions and the page name is empty, so one competitor over two sessions gives "{name}
		/// Analysis".
		/// </summary>
		protected override string ReportName
		{
			get
			{
				string pageName = string.Empty;
				var suffix = string.Empty;
				if (_sessions.Count == 1)
				{
					pageName = _sessions.First().FullName;
				}

				// A competitor matches when it is in either ID list, while BuildDocument lets the
				// race IDs take precedence. The lookup keyed by EventCompetitorId keeps one entry
				// per event competitor, so the same driver found in several sessions counts once.
				var competitors = _sessions.SelectMany(s => s.ActiveRaceCompetitors.Where(c =>
				                                                                          c.EventCompetitor != null
				                                                                          && ((_eventCompetitorIds
				                                                                               != null
				                                                                               && _eventCompetitorIds.Length >0
				                                                                               && _eventCompetitorIds.Contains(c.EventCompetitorId))
				                                                                              || (_raceCompetitorIds != null
				                                                                              && _raceCompetitorIds.Length > 0
				                                                                              && _raceCompetitorIds.Contains(
				                                                                                  c.Id))))).ToLookup(c => c.EventCompetitorId)
				                        .ToDictionary( x => x.Key, x => x.First());

				if (competitors.Count == 1)
				{
					var firstCompetitor = competitors.First();

					var competitorName = firstCompetitor.Value.CompetitorName;
					suffix = $"{competitorName} Analysis {pageName}".Trim();
				}
				else
				{
					suffix = $"{pageName} Competitor Analysis".Trim();
				}

				return suffix;
			}
		}

		/// <summary>
		/// Fills one section per matching competitor, session by session. It returns null when the
		/// last session is reached with no page written, and returns an empty document when the
		/// session list is empty, because the loop never runs.
		/// </summary>
		protected override Document BuildDocument()
		{
			var document = new Document { Info = { Title = ReportName } };
			var pageSetup = ConfigurePortraitReport(document, _evt.Promoter.PaperSize);
			ConfigureStyles(document);

			// Stays true until the first competitor section is created. It decides both the single
			// page break and the null return further down.
			var isFirstPage = true;

			// Only for a single session of an arrive-and-drive event not run as separate sessions.
			// In that case each competitor's table shows that competitor's own run result instead
			// of the shared session result.
			var printRunResult = _sessions.Count == 1 && _evt.IsArriveAndDriveEvent
			                     && _evt.RunSeparateSessions == false;

			foreach (Session ses in _sessions)
			{
				// Every time printed for this session is formatted at this precision.
				var precision = ses.MaxPrecision;

				// The race ID filter is checked first. The event ID filter applies only when no
				// race IDs are given. With neither filter, every non-null competitor is selected.
				Func<RaceCompetitor, bool> baseSelector = x => x != null;

				Func<RaceCompetitor, bool> raceCompetitorSelector;
				if (_raceCompetitorIds != null && _raceCompetitorIds.Any())
				{
					raceCompetitorSelector = x => baseSelector(x) && _raceCompetitorIds.Contains(x.Id);
				}
				else if (_eventCompetitorIds != null && _eventCompetitorIds.Any())
				{
					raceCompetitorSelector = x => baseSelector(x) && _eventCompetitorIds.Contains(x.EventCompetitorId);
				}
				else
				{
					raceCompetitorSelector = baseSelector;
				}

				// Computed once per session and shared by all its competitors unless
				// printRunResult swaps in a per-competitor list.
				var sessionResults = GetSessionResults(ses); // This is required for Position calcs

				// Deferred query, run by the ToList calls below. Each competitor is paired with
				// the result list its table will show and with its own row in that list.
				// Competitors with no own row are dropped, for example when GetRunResult returns
				// an empty list.
				var allResults = ses.ActiveRaceCompetitors
				                    .Where(rc => rc.EventCompetitor != null)
				                    .Where(raceCompetitorSelector)
				                    .Select(rc =>
				                            {
					                            ICollection<ResultCompetitor> runResult;
					                            if (printRunResult)
					                            {
						                            runResult = GetRunResult(ses, rc);
					                            }
					                            else
					                            {
						                            runResult = sessionResults;
					                            }

					                            // Matching is by race competitor Id. Rows with no
					                            // RaceCompetitor can never match.
					                            var res = runResult.FirstOrDefault(x => x.RaceCompetitor != null && x.RaceCompetitor.Id == rc.Id);
					                            return new { rc, results = runResult, res };
				                            })
				                    .Where(x => x.res != null);

				// Arrive-and-drive events keep the ActiveRaceCompetitors order and ignore the sort
				// setting. Otherwise pages follow result position or number, using NumberComparer.
				var results = ses.Event.IsArriveAndDriveEvent
					              ? allResults.ToList()
					              : _sortOrder == CompetitorResultSort.Position
						              ? allResults.OrderBy(x => x.res.Position).ToList()
						              : allResults.OrderBy(x => x.res.Number, new NumberComparer()).ToList();

				// If no session has matching competitors, no document is produced at all. A
				// session with no matches simply adds no pages.
				if (isFirstPage && !results.Any() && ses == _sessions[_sessions.Count - 1])
				{
					return null;
				}

				foreach (var result in results)
				{
					var raceCompetitor = result.rc;

					// The full result list for the table. The page's own competitor is picked out
					// by bold type.
					var results2 = result.results.ToList();
					ResultCompetitor res = result.res;

					var section = CreateSection(document, pageSetup);

					// Only the first competitor section in the whole document gets a page break,
					// added before any of its content.
					if (isFirstPage)
					{
						section.AddPageBreak();
						isFirstPage = false;
					}

					// The header and footer heights become the section margins. The header returns
					// a Unit and the footer returns a fixed figure in centimetres.
					var headerHeight = SetupHeader(section, ses, raceCompetitor, ses.Event.GetReportHeaderHeight());

					var footerHeight = SetupFooter(section, ses);
					section.PageSetup.TopMargin = headerHeight;
					section.PageSetup.BottomMargin = Unit.FromCentimeter(footerHeight);

					Table table = section.AddTable();
					table.Style = "Table";
					table.Rows.Alignment = RowAlignment.Left;
					// Six columns totalling 8.95 cm, indented 10 cm. This leaves the left side for
					// the 9 cm chart in the text frame added below.
					table.Rows.LeftIndent = Unit.FromCentimeter(10);

					AddColumn(table, 0.65, ParagraphAlignment.Right);
					AddColumn(table, 0.7, ParagraphAlignment.Right);
					AddColumn(table, 3.7, ParagraphAlignment.Left);
					AddColumn(table, 1, ParagraphAlignment.Right);
					AddColumn(table, 1.3, ParagraphAlignment.Right);
					AddColumn(table, 1.6, ParagraphAlignment.Right);

					Row titleRow = table.AddRow();
					// Merging five cells to the right makes the title span all six columns.
					titleRow.Cells[0].MergeRight = 5;
					titleRow.Cells[0].AddParagraph(ses.SessionType.IsRace ? "Race result" : "Best Laptimes");
					// Heading rows are repeated by MigraDoc when the table runs onto another page.
					titleRow.HeadingFormat = true;
					titleRow.Format.Alignment = ParagraphAlignment.Center;
					titleRow.Format.Font.Bold = true;
					titleRow.Format.Font.Size = 11;

					Row headingRow = table.AddRow();
					headingRow.HeadingFormat = true;
					headingRow.Format.Alignment = ParagraphAlignment.Center;
					headingRow.Format.Font.Bold = true;
					headingRow.Cells[0].AddParagraph("Pos");
					headingRow.Cells[1].AddParagraph("No");
					headingRow.Cells[2].AddParagraph("Name");
					headingRow.Cells[2].Format.Alignment = ParagraphAlignment.Left;
					headingRow.Cells[3].AddParagraph("Laps");
					headingRow.Cells[4].AddParagraph("Best");
					headingRow.Cells[5].AddParagraph("Gap");
					// Draws a rule under row 1, the column headings, across all six columns.
					table.SetEdge(
						0,
						1,
						6,
						1,
						Edge.Bottom,
						BorderStyle.Single,
						0.5,
						Colors.Black);

					// Rows with an even index are shaded, so the first result row is striped.
					int iRow = 0;
					foreach (ResultCompetitor res2 in results2)
					{
						Row itemRow = table.AddRow();
						// Bolds the row of the competitor this section is about.
						if (res2.RaceCompetitor != null && res2.RaceCompetitor.Id == raceCompetitor.Id)
						{
							itemRow.Format.Font.Bold = true;
						}

						if (iRow % 2 == 0)
						{
							itemRow.Shading.Color = StripedRowColor;
						}

						itemRow.Cells[0].AddParagraph(res2.FormattedPosition);
						itemRow.Cells[1].AddParagraph(res2.Number ?? string.Empty);
						AddTextToCell(
							section.Document,
							itemRow.Cells[2],
							res2.Name,
							9,
							'…');
						itemRow.Cells[3].AddParagraph(res2.Laps.ToString());
						itemRow.Cells[4].AddParagraph(res2.BestLapTime.ToString(precision));
						itemRow.Cells[5].AddParagraph(res2.GapToLeader);

						iRow += 1;
					}

					TextFrame frame = section.AddTextFrame();
					// Through wrapping positions the frame against the margin without pushing the
					// table or the later content aside.
					frame.WrapFormat.Style = WrapStyle.Through;
					frame.RelativeHorizontal = RelativeHorizontal.Margin;
					frame.RelativeVertical = RelativeVertical.Margin;
					frame.Left = ShapePosition.Undefined;

					// The lap-zero removal below happens before the chart and the grid are drawn,
					// so neither of them shows that lap.
					var laptimes = ses.GetRaceLapsForCompetitor(raceCompetitor).ToList();
					if (laptimes.Count > 0)
					{
						// A lap numbered zero is dropped only when it is the first lap and has
						// Valid status.
						if (laptimes[0].Status == LapStatus.Valid && laptimes[0].LapNumber == 0)
						{
							// Remove lap zero
							laptimes.RemoveAt(0);
						}
					}

					// The sector count comes from which best-sector laps exist. A best sector 3
					// lap gives 3. Otherwise a best sector 2 lap gives 2. With neither the count
					// is 1 and the plain line chart is used.
					var numberOfSectors = res.BestSector3Lap.HasValue ? 3 : res.BestSector2Lap.HasValue ? 2 : 1;
					// The chart plots only Valid laps, while the grid gets every lap, including
					// Ignored and Invalid ones.
					var validLaptimes = laptimes.Where(l => l.Status == LapStatus.Valid).ToList();
					if (numberOfSectors > 1)
					{
						AddLaptimeChartWithSectors(frame, res, validLaptimes, numberOfSectors);
					}
					else
					{
						AddLaptimeChart(frame, res, validLaptimes);
					}

					section.AddParagraph();

					// The table is padded with empty rows up to 15 plus the summary row count. For
					// example, 2 heading rows, 8 results and a 5-row summary make 10 rows, so 10
					// empty rows are added to reach 20. A longer summary therefore lengthens the
					// table before the grid starts.
					var rowsToAdd = AddBestLapsInfo(frame, ses.Event.Promoter, res, results2, laptimes, ses, ses.Track, precision);
					while (table.Rows.Count < 15 + rowsToAdd)
					{
						table.AddRow();
					}

					AddLaptimes(precision, res, section, laptimes, numberOfSectors);

					// The promoter's optional text and image follow the grid on every competitor
					// section.
					if (!string.IsNullOrEmpty(_evt.Promoter.CompetitorResultReportText))
					{
						AddExtraText(section, _evt.Promoter.CompetitorResultReportText);
					}

					if (!string.IsNullOrEmpty(_evt.Promoter.CompetitorResultReportImage))
					{
						AddExtraImage(section, _evt.Promoter.CompetitorResultReportImage);
					}
				}
			}

			return document;
		}

		/// <summary>
		/// Adds nothing when the resolved path is blank or no file exists there. Otherwise the
		/// image is centred under the grid, 8 mm below it, with its aspect ratio locked.
		/// </summary>
		private void AddExtraImage(Section mainSection, string competitorResultReportImage)
		{
			var imagePath = PrivenexFolders.GetImageFilePath(competitorResultReportImage);
			if (!string.IsNullOrWhiteSpace(imagePath) && File.Exists(imagePath))
			{
				var imageParagraph = mainSection.AddParagraph();
				imageParagraph.Format.SpaceBefore = Unit.FromMillimeter(8);
				imageParagraph.Format.Alignment = ParagraphAlignment.Center;
				Image img = imageParagraph.AddImage(imagePath);
				img.LockAspectRatio = true;
				img.RelativeVertical = RelativeVertical.Line;
				img.RelativeHorizontal = RelativeHorizontal.Margin;
				img.Top = ShapePosition.Top;
				img.Left = ShapePosition.Center;
				img.WrapFormat.Style = WrapStyle.TopBottom;
			}
		}

		/// <summary>
		/// Adds the promoter text as one centred 14 pt paragraph with 8 mm space above and below.
		/// </summary>
		private void AddExtraText(Section mainSection, string competitorResultReportText)
		{
			var competitorResultReportTextPar = mainSection.AddParagraph(competitorResultReportText);
			competitorResultReportTextPar.Format.Font.Size = 14;
			competitorResultReportTextPar.Format.Alignment = ParagraphAlignment.Center;
			competitorResultReportTextPar.Format.SpaceBefore = Unit.FromMillimeter(8);
			competitorResultReportTextPar.Format.SpaceAfter = Unit.FromMillimeter(8);
		}

		/// <summary>
		/// Lays out the laps as a 20-column table of 10 pairs. Each lap takes a narrow label cell
		/// (s1 to s3 when sectors are shown, then the lap label) and a wider value cell holding the
		/// matching times. A new row starts after 10 laps, so 23 laps fill rows of 10, 10 and 3.
		/// With no laps only the header row is added.
		/// </summary>
		private void AddLaptimes(
			ObriNo.Core.Model.TimeStamp.Precision precision,
			ResultCompetitor res,
			Section mainSection,
			List<CompetitorLap> laptimes,
			int numberOfSectors)
		{
			Table dataTable = mainSection.AddTable();
			dataTable.Style = "Table";
			dataTable.Rows.Alignment = RowAlignment.Right;

			for (var i = 0; i < 10; i++)
			{
				AddColumn(dataTable, 0.5, ParagraphAlignment.Right);
				AddColumn(dataTable, 1.4, ParagraphAlignment.Right);
			}

			var laptimesTableHeaderRow = dataTable.AddRow();
			// Merging 19 cells to the right makes the header span all 20 columns.
			laptimesTableHeaderRow.Cells[0].MergeRight = 19;
			laptimesTableHeaderRow.Cells[0].AddParagraph("Your Laptimes");
			laptimesTableHeaderRow.HeadingFormat = true;
			laptimesTableHeaderRow.Format.Alignment = ParagraphAlignment.Center;
			laptimesTableHeaderRow.Format.Font.Bold = true;
			laptimesTableHeaderRow.Format.Font.Size = 11;
			dataTable.SetEdge(
				0,
				laptimesTableHeaderRow.Index,
				19,
				1,
				Edge.Bottom,
				BorderStyle.Single,
				0.5,
				Colors.Black);

			// row counts data rows for striping, and position is the next cell index in the
			// current row. lapsRow stays null until the first lap forces a row to be created.
			var row = 0;
			var position = 0;
			Row lapsRow = null;
			foreach (CompetitorLap lap in laptimes)
			{
				if (lapsRow == null || position >= 20)
				{
					lapsRow = dataTable.AddRow();
					// row is tested before it is incremented, so the first data row is shaded.
					if (row % 2 == 0)
					{
						lapsRow.Shading.Color = StripedRowColor;
					}

					position = 0;
					row++;
				}

				lapsRow.Cells[position].Format.Font.Size = 6;

				if (!_hideSectorTimes && numberOfSectors > 1)
				{
					Paragraph toAddMulti = lapsRow.Cells[position].AddParagraph("s1");
					toAddMulti.Format.SpaceBefore = Unit.FromMillimeter(0.75);
					toAddMulti.Format.SpaceAfter = Unit.FromMillimeter(0.75);
					Paragraph toAddMulti2 = lapsRow.Cells[position].AddParagraph("s2");
					toAddMulti2.Format.SpaceBefore = Unit.FromMillimeter(0.75);
					toAddMulti2.Format.SpaceAfter = Unit.FromMillimeter(0.75);
					if (numberOfSectors > 2)
					{
						Paragraph toAddMulti3 = lapsRow.Cells[position].AddParagraph("s3");
						toAddMulti3.Format.SpaceBefore = Unit.FromMillimeter(0.75);
						toAddMulti3.Format.SpaceAfter = Unit.FromMillimeter(0.75);
					}
				}

				// Ignored and Invalid laps show as "DEL". These laps, and disallowed laps, appear
				// in parentheses, in italics, and are never highlighted as the best lap.
				var delete = lap.Status == LapStatus.Ignored || lap.Status == LapStatus.Invalid;
				Paragraph lapNumberPara =
					lapsRow.Cells[position].AddParagraph(delete ? "DEL" : $"L{lap.LapNumber}");
				lapNumberPara.Format.SpaceBefore = Unit.FromMillimeter(0.75);
				lapNumberPara.Format.SpaceAfter = Unit.FromMillimeter(0.75);
				// Moves from the label cell to the value cell of the same lap.
				position++;

				if (!_hideSectorTimes && numberOfSectors > 1)
				{
					// If a lap has several matching entries, the last one is used. A missing time
					// prints as "-".
					var sector1 = lap.SectorTimes.LastOrDefault(x => x.Loop != null && x.Loop.IsSector && x.Loop.Sequence == 1);
					Paragraph para = lapsRow.Cells[position].AddParagraph(sector1?.SectorTime?.ToString(precision) ?? "-");
					para.Format.Font.Size = 8;
					// A sector time equal to the competitor's best for that sector is shaded, so
					// every tied lap is marked.
					if (sector1?.SectorTime != null && sector1.SectorTime == res.Sector1Time)
					{
						para.Format.Shading.Color = BestLapShading;
						para.Format.Font.Color = BestLapForeground;
					}

					// With two sectors, the second sector is the entry recorded at the finish
					// loop. With three, it is the sector loop with sequence 2, and the third
					// sector comes from the finish loop.
					Func<LapSectorTime, bool> predicate2 = x => x.Loop != null && (numberOfSectors == 2 ? x.Loop?.IsFinish == true : x.Loop.IsSector && x.Loop.Sequence == 2);
					
					
					var sector2 = lap.SectorTimes.LastOrDefault(predicate2);
					Paragraph para2 = lapsRow.Cells[position].AddParagraph(sector2?.SectorTime?.ToString(precision)  ?? "-");
					para2.Format.Font.Size = 8;
					if (sector2?.SectorTime != null && sector2.SectorTime == res.Sector2Time)
					{
						para2.Format.Shading.Color = BestLapShading;
						para2.Format.Font.Color = BestLapForeground;
					}

					if (numberOfSectors > 2)
					{
						Func<LapSectorTime, bool> predicate3 = x => x.Loop != null && (numberOfSectors == 3 ? x.Loop?.IsFinish == true : x.Loop.IsSector && x.Loop.Sequence == 3);
						var sector3 = lap.SectorTimes.LastOrDefault(predicate3);
						Paragraph para3 = lapsRow.Cells[position].AddParagraph(sector3?.SectorTime?.ToString(precision) ?? "-");
						para3.Format.Font.Size = 8;
						if (sector3?.SectorTime != null && sector3.SectorTime == res.Sector3Time)
						{
							para3.Format.Shading.Color = BestLapShading;
							para3.Format.Font.Color = BestLapForeground;
						}
					}
				}

				Paragraph para4 = lapsRow.Cells[position].AddParagraph(delete || lap.LapTimeDisallowed ? $"({lap.LapTime.ToString(precision)})" : lap.LapTime.ToString(precision));
				if (delete || lap.LapTimeDisallowed)
				{
					para4.Format.Font.Size = 7;
					para4.Format.Font.Italic = true;
					para4.Format.Font.Color = HeadingColour;
				}
				else
				{
					// Only counted laps can be shaded, and every lap whose time equals the
					// result's best lap time is marked.
					if (lap.LapTime.Time == res.BestLapTime)
					{
						para4.Format.Shading.Color = BestLapShading;
						para4.Format.Font.Color = BestLapForeground;
					}
				}

				// Moves past the value cell, so each lap consumes two of the 20 cells.
				position += 1;
			}
		}

		/// <summary>
		/// Tries the competitor's own run result first and falls back to the whole session result.
		/// If neither has a value, the empty list makes BuildDocument skip that competitor. Rows
		/// are ordered by position.
		/// </summary>
		private ICollection<ResultCompetitor> GetRunResult(Session ses, RaceCompetitor rc)
		{
			var result = ses.CalculateRunResult(rc) ?? ses.GetSessionResult();

			if (result.HasValue)
			{
				return result.Value.Result.Select(cr => MapResultCompetitor(cr, ses.Event.NumberDisplayMode))
					.OrderBy(cr => cr.Position)
				             .ToList();
			}

			return new List<ResultCompetitor>();
		}

		/// <summary>
		/// Converts a calculated result row into ResultCompetitor. The number shown follows the
		/// event's display mode. Laps holds the adjusted count, and TrueLaps holds the raw lap
		/// count that sets the chart's X axis length.
		/// </summary>
		private static ResultCompetitor MapResultCompetitor(
			CompetitorInfo cr,
			NumberDisplayMode numberDisplayMode) =>
			new ResultCompetitor
			{
				RaceCompetitor = cr.Competitor,
				EventCompetitorId = cr.EventCompetitorId,
				Name = cr.CompetitorName,
				Number = cr.CompetitorOrKartNumber(numberDisplayMode),
				Position = cr.Position,
				FormattedPosition = cr.Position.ToPosition(),
				TrueLaps = cr.NumberOfLaps,
				Laps = cr.AdjustedLaps,
				GapToLeader = cr.Behind,
				BestLapTime = cr.BestLaptime,
				BestLapNumber = cr.BestLapNumber,
				Sector1Time = cr.BestSector1Time,
				BestSector1Lap = cr.BestSector1Lap,
				Sector2Time = cr.BestSector2Time,
				BestSector2Lap = cr.BestSector2Lap,
				Sector3Time = cr.BestSector3Time,
				BestSector3Lap = cr.BestSector3Lap,
				BestLapStatus = cr.BestLapStatus
			};

		/// <summary>
		/// A confirmed session outside arrive-and-drive events uses the stored confirmed rows,
		/// skipping nulls and ordered by position. Any other session uses the calculated session
		/// result, in the order it returns, or an empty list when there is none.
		/// </summary>
		private IList<ResultCompetitor> GetSessionResults(
			Session ses)
		{
			IList<ResultCompetitor> result;
			if (ses.Status == RaceStatus.ResultConfirmed && !_evt.IsArriveAndDriveEvent)
			{
				result = ses.ConfirmedResults.Where(cr => cr != null)
				            .Select(cr => new ResultCompetitor
				                          {
					                          RaceCompetitor = cr.RaceCompetitor,
					                          EventCompetitorId = cr.EventCompetitorId,
					                          Name = cr.Name,
					                          Number = cr.Number,
					                          Position = cr.Position,
					                          FormattedPosition = cr.FormattedPosition,
					                          TrueLaps = cr.TrueLaps,
					                          Laps = cr.Laps,
					                          GapToLeader = cr.Gap,
					                          BestLapTime = cr.BestLapTime,
					                          BestLapNumber = cr.BestLapNumber,
					                          Sector1Time = cr.Sector1Time,
					                          BestSector1Lap = cr.BestSector1Lap,
					                          Sector2Time = cr.Sector2Time,
					                          BestSector2Lap = cr.BestSector2Lap,
					                          Sector3Time = cr.Sector3Time,
					                          BestSector3Lap = cr.BestSector3Lap,
					                          BestLapStatus = cr.BestLapStatus
				                          }).OrderBy(cr => cr.Position)
				            .ToList();
			}
			else
			{
				var sessionResult = ses.GetSessionResult();
				result = sessionResult != null
					         ? sessionResult.Value.Result.Select(
						          cr => MapResultCompetitor(cr, ses.Event.NumberDisplayMode))
					         .ToList()
					         : new List<ResultCompetitor>();
			}

			return result;
		}

		/// <summary>
		/// Fills the summary table inside the chart frame and returns its row count. The order is:
		/// overall best, overall ultimate, your best (always present), your ultimate, your average,
		/// track records and weather, with each row except "your best" optional. Laps that are not
		/// Valid, or whose time is disallowed, are left out here.
		/// </summary>
		private int AddBestLapsInfo(
			TextFrame infoFrame,
			Promoter promoter,
			ResultCompetitor res,
			IReadOnlyCollection<ResultCompetitor> results,
			IReadOnlyCollection<CompetitorLap> laptimesAll,
			Session ses,
			Track track,
			ObriNo.Core.Model.TimeStamp.Precision precision)
		{
			var laptimes = laptimesAll.Where(l => l.Status == LapStatus.Valid && !l.LapTimeDisallowed).ToList();

			infoFrame.AddParagraph();
			Table summaryTable = infoFrame.AddTable();
			summaryTable.Style = "Table";
			summaryTable.Rows.Alignment = RowAlignment.Left;
			summaryTable.Format.LeftIndent = 0;
			summaryTable.Format.RightIndent = 0;
			summaryTable.Format.Borders.Left.Width = 0;
			summaryTable.Format.Borders.Right.Width = 0;
			AddColumn(summaryTable, 3.2, ParagraphAlignment.Left);
			AddColumn(summaryTable, 1.2, ParagraphAlignment.Right);
			AddColumn(summaryTable, 1.1, ParagraphAlignment.Center);
			AddColumn(summaryTable, 4.2, ParagraphAlignment.Left);

			// Best overall lap
			var rankedResults = results
			    .Where(x => x.BestLapTime > TimeStamp.FromSeconds(5) && x.BestLapNumber > 0)
			    .OrderBy(x => x.BestLapTime)
			    .ToList();
			var overallBestResult = rankedResults.FirstOrDefault();

			// When nobody qualifies, the overall row is left out, and the "your best" gap cell
			// shows only the record placing.
			if (overallBestResult != null)
			{
				Row overallRow = summaryTable.AddRow();
				overallRow.Format.Font.Size = 8;
				overallRow.Format.Alignment = ParagraphAlignment.Left;
				overallRow.VerticalAlignment = VerticalAlignment.Center;
				overallRow.Cells[0].AddParagraph("Overall best laptime");
				overallRow.Cells[0].Format.Font.Bold = true;
				overallRow.Cells[1].AddParagraph(overallBestResult.BestLapTime.ToString(precision));
				Paragraph pNoteBest = overallRow.Cells[2].AddParagraph($"(Lap {overallBestResult.BestLapNumber})");
				pNoteBest.Format.Font.Size = 6;
				pNoteBest.Format.Alignment = ParagraphAlignment.Center;
				AddTextToCell(
					infoFrame.Document,
					overallRow.Cells[3],
					$"by {overallBestResult.Number} {overallBestResult.Name}".Trim(),
					9,
					'…');
			}

			// Folds the best time of each sector across all results, using Zero to mean "not set
			// yet". For example, sector 1 times of 30.1, 29.8 and none give 29.8. A session with
			// no sector times sums to Zero and adds no row.
			var bestResults = results.Aggregate(
					new Tuple<TimeStamp, TimeStamp, TimeStamp>(TimeStamp.Zero, TimeStamp.Zero, TimeStamp.Zero),
					(acc, rc) =>
					{
						var sector1 = rc.Sector1Time.HasValue
							              ? (acc.Item1 != TimeStamp.Zero
							                 && acc.Item1 <= rc.Sector1Time.Value)
								                ? acc.Item1
								                : rc.Sector1Time.Value
							              : acc.Item1;
						var sector2 = rc.Sector2Time.HasValue
							              ? (acc.Item2 != TimeStamp.Zero
							                 && acc.Item2 <= rc.Sector2Time.Value)
								                ? acc.Item2
								                : rc.Sector2Time.Value
							              : acc.Item2;
						var sector3 = rc.Sector3Time.HasValue
							              ? (acc.Item3 != TimeStamp.Zero
							                 && acc.Item3 <= rc.Sector3Time.Value)
								                ? acc.Item3
								                : rc.Sector3Time.Value
							              : acc.Item3;
						return Tuple.Create(sector1, sector2, sector3);
					});
			var ultimate = bestResults.Item1 + bestResults.Item2 + bestResults.Item3;

			if (ultimate > TimeStamp.Zero)
			{
				Row ultimateRow = summaryTable.AddRow();
				ultimateRow.Format.Font.Size = 8;
				ultimateRow.Format.Alignment = ParagraphAlignment.Left;
				ultimateRow.VerticalAlignment = VerticalAlignment.Center;
				ultimateRow.Cells[0].AddParagraph("Overall ultimate laptime");
				ultimateRow.Cells[0].Format.Font.Bold = true;
				ultimateRow.Cells[1].AddParagraph(ultimate.ToString(precision));
			}

			Row itemRowBest = summaryTable.AddRow();
			itemRowBest.Format.Font.Size = 8;
			itemRowBest.Format.Alignment = ParagraphAlignment.Left;
			itemRowBest.VerticalAlignment = VerticalAlignment.Center;
			itemRowBest.Cells[0].AddParagraph("Your best laptime");
			itemRowBest.Cells[0].Format.Font.Bold = true;
			itemRowBest.Cells[1].AddParagraph(res.BestLapTime.ToString(precision));
			Paragraph pNote = itemRowBest.Cells[2].AddParagraph($"(Lap {res.BestLapNumber})");
			pNote.Format.Font.Size = 6;
			pNote.Format.Alignment = ParagraphAlignment.Center;
			// Records join the track's class records for the competitor's class and subclass, all
			// marked confirmed, with this session's ranked laps that are not Ignore status.
			// Session laps are dated by race start or event date and count as confirmed only when
			// Proposed. The list is sorted by time, then date, and cut to the promoter's count.
			var records = res.RaceCompetitor != null
				              ? track.GetClassRecords(res.RaceCompetitor.EventCompetitor.RaceClass, res.RaceCompetitor.EventCompetitor.SubClass)
				                     .Select(x => new Record(x.LapTime, x.WhenSet, x.CompetitorName, true))
				                     .Concat(
					                      rankedResults.Where(x => x.BestLapStatus != ResultBestLapStatus.Ignore)
					                             .Select(
						                              x => new Record(
							                                   x.BestLapTime,
							                                   ses.RaceStartTime ?? ses.Event.Date,
							                                   x.Name,
							                                   x.BestLapStatus == ResultBestLapStatus.Proposed)))
				                     .OrderBy(x => x.LapTime)
				                     .ThenBy(x => x.WhenSet)
				                     .Take(promoter.NumberOfRecordsToPrint)
				                     .ToList()
				              : new List<Record>();

			// Record Position
			var position = string.Empty;
			// Records at or slower than the best lap are subtracted from the total, leaving the
			// number strictly faster. Example: with records 50.0, 50.5 and 51.0 and a best of
			// 50.5, two are at or slower, so 3 - 2 + 1 = 2 gives "new record - 2nd place". The
			// competitor's own session lap sits in the list, so a lap that is first overall gives
			// "new track record".
			if (res.BestLapStatus != ResultBestLapStatus.Ignore && records.Any())
			{
				var lastRecord = records.Last().LapTime;
				if (res.BestLapTime <= lastRecord || records.Count < promoter.NumberOfRecordsToPrint)
				{
					var lapsFaster = records.Where(r => r.LapTime >= res.BestLapTime).ToList();
					var recordPosition = records.Count - lapsFaster.Count + 1;
					position = recordPosition == 1 ? "new track record" : $"new record - {recordPosition.ToPosition()} place";
				}
			}
			
			if (overallBestResult != null)
			{
				// The gap is the competitor's best minus the overall best, always shown with a
				// "+". The record placing, if any, follows in brackets.
				var gap = res.BestLapTime - overallBestResult.BestLapTime;
				itemRowBest.Cells[3].AddParagraph(
					string.IsNullOrWhiteSpace(position) ? $"+{gap.ToString(precision)}" : $"+{gap.ToString(precision)} ({position})");
			}
			else
			{
				itemRowBest.Cells[3].AddParagraph(position);
			}

			// Ultimate for this laptimes...
			if (laptimes.Any(l => l.NumberOfSectors > 1))
			{
				var s = new List<TimeStamp>();
				foreach (CompetitorLap lap in laptimes)
				{
					for (int loop = 0; loop < lap.SectorTimes.Count; loop++)
					{
						
						if (lap.SectorTimes[loop]?.SectorTime != null && lap.SectorTimes[loop].SectorTime > TimeStamp.Zero)
						{
							while (s.Count < loop + 1)
							{
								s.Add(TimeStamp.Zero);
							}

							if (s[loop] == TimeStamp.Zero || s[loop] > lap.SectorTimes[loop].SectorTime)
							{
								s[loop] = lap.SectorTimes[loop].SectorTime.Value;
							}
						}
					}
				}

				if (s.Count > 0)
				{
					var ultimateTime = s.Aggregate(TimeStamp.Zero, (acc, x) => acc + x);

					Row itemRowUltimate = summaryTable.AddRow();
					itemRowUltimate.Format.Font.Size = 8;
					itemRowUltimate.Format.Alignment = ParagraphAlignment.Left;
					itemRowUltimate.VerticalAlignment = VerticalAlignment.Center;
					itemRowUltimate.Cells[0].AddParagraph("Your ultimate laptime");
					itemRowUltimate.Cells[0].Format.Font.Bold = true;
					itemRowUltimate.Cells[1].AddParagraph(ultimateTime.ToString(precision));
				}
			}


			// Do not include slow laps
			var maxToSkip = laptimes.Count / 10;
			var considered = laptimes.OrderByDescending(x => x.LapTime.Time)
			                         .SkipWhile(
				                          (x, i) => i < maxToSkip
				                                    && x.LapTime.Time > res.BestLapTime + TimeStamp.FromSeconds(5))
			                         .ToList();
			// No counted laps gives Zero, and the average row is then left out.
			var average = considered.Count == 0
				              ? TimeStamp.Zero
				              : new TimeStamp(considered.Average(x => x.LapTime.Time.DoubleValue));

			if (average > TimeStamp.Zero)
			{
				Row itemRowAverage = summaryTable.AddRow();
				itemRowAverage.Format.Font.Size = 8;
				itemRowAverage.Format.Alignment = ParagraphAlignment.Left;
				itemRowAverage.VerticalAlignment = VerticalAlignment.Center;
				itemRowAverage.Cells[0].AddParagraph("Your average laptime");
				itemRowAverage.Cells[0].Format.Font.Bold = true;
				itemRowAverage.Cells[1].AddParagraph(average.ToString(precision));
			}


			// Only confirmed records are listed. The label appears on the first record row only
			// and is plural when more than one record is shown. Dates print as dd/MM/yy.
			var confirmedRecords = records.Where(r => r.Confirmed).ToList();
			var head = confirmedRecords.Count > 1 ? "Track records" : "Track record";
			foreach (var record in confirmedRecords)
			{
				Row recordRow = summaryTable.AddRow();
				recordRow.Format.Font.Size = 8;
				recordRow.Format.Alignment = ParagraphAlignment.Left;
				recordRow.VerticalAlignment = VerticalAlignment.Center;
				recordRow.Cells[0].AddParagraph(head);
				recordRow.Cells[0].Format.Font.Bold = true;

				recordRow.Cells[1].AddParagraph(record.LapTime.ToString(precision));
				recordRow.Cells[2].AddParagraph(record.WhenSet.ToString("dd/MM/yy")).Format.Font.Size = 6;
				AddTextToCell(infoFrame.Document, recordRow.Cells[3], $"by {record.CompetitorName}", 9, '…');
				head = string.Empty;
			}

			// Put weather last to make it more likely to fit at the bottom of the page...

			if (ses.WeatherStatus != null && (ses.WeatherStatus.TrackCondition != TrackCondition.Unknown || ses.WeatherStatus.Weather != Weather.Unknown))
			{
				Row weatherInfoRow = summaryTable.AddRow();
				weatherInfoRow.Format.Font.Size = 8;
				weatherInfoRow.Format.Alignment = ParagraphAlignment.Left;
				weatherInfoRow.VerticalAlignment = VerticalAlignment.Center;
				weatherInfoRow.Cells[0].AddParagraph("Weather");
				weatherInfoRow.Cells[0].Format.Font.Bold = true;
				var weatherInfo = new List<string>();
				if (ses.WeatherStatus.Weather != Weather.Unknown)
				{
					weatherInfo.Add(ses.WeatherStatus.Weather.Description());
				}

				// The track part appears when the condition is known or an end temperature exists.
				// Parts are joined with ", ", for example weather, then "Track: ..." then "Air:
				// ...".
				if (ses.WeatherStatus.TrackCondition != TrackCondition.Unknown || ses.EndTrackTemp != null)
				{
					var builder = new StringBuilder();
					builder.Append("Track: ");
					if (ses.WeatherStatus.TrackCondition != TrackCondition.Unknown)
					{
						builder.Append($"{ses.WeatherStatus.TrackCondition.Description()} ");
					}

					if (ses.EndTrackTemp != null)
					{
						builder.Append(FormatTrackTemp(ses));
					}

					weatherInfo.Add(builder.ToString());
				}

				if (ses.WeatherStatus.Temperature != null)
				{
					weatherInfo.Add($"Air: {ses.WeatherStatus.Temperature}°c");
				}

				weatherInfoRow.Cells[1].AddParagraph(string.Join(", ", weatherInfo));
				// The merge makes the weather text span cells 1 to 3.
				weatherInfoRow.Cells[1].MergeRight = 2;
			}
			else if (ses.EndTrackTemp != null)
			{
				Row weatherInfoRow = summaryTable.AddRow();
				weatherInfoRow.Format.Font.Size = 8;
				weatherInfoRow.Format.Alignment = ParagraphAlignment.Left;
				weatherInfoRow.VerticalAlignment = VerticalAlignment.Center;
				weatherInfoRow.Cells[0].AddParagraph("Track temp: ");
				weatherInfoRow.Cells[0].Format.Font.Bold = true;
				weatherInfoRow.Cells[1].AddParagraph(FormatTrackTemp(ses));
				weatherInfoRow.Cells[1].MergeRight = 2;
			}

			// At least 1, since the "your best" row is always added. BuildDocument pads the result
			// table by this count.
			return summaryTable.Rows.Count;
		}

		/// <summary>
		/// Rounds both readings to whole degrees with Math.Round's default to-even rounding. Only
		/// the end value is shown when the start is missing or rounds to the same value. For
		/// example, 24.6 and 28.2 give "25-28°c".
		/// </summary>
		private static string FormatTrackTemp(Session ses)
		{
			var start = ses.StartTrackTemp.HasValue ? (int?)Math.Round(ses.StartTrackTemp.Value) : null;
			var end = ses.EndTrackTemp.HasValue ? (int?)Math.Round(ses.EndTrackTemp.Value) : null;

			var temp = !start.HasValue || start == end
				           ? $"{end}"
				           : $"{start}-{end}";

			return $"{temp}{'°'}c";
		}

		/// <summary>
		/// Draws a 9 by 6 cm chart split by sector. Up to 100 laps use stacked columns and more use
		/// an area chart. The X axis has one slot per lap up to TrueLaps, while the series hold one
		/// value per valid lap passed in.
		/// </summary>
		private static void AddLaptimeChartWithSectors(
			TextFrame frame,
			ResultCompetitor res,
			List<CompetitorLap> laptimes,
			int numberOfSectors)
		{
			var chartType = laptimes.Count < 101 ? ChartType.ColumnStacked2D : ChartType.Area2D;
			var laptimesChart = frame.AddChart(
				                          chartType);
			laptimesChart.Width = Unit.FromCentimeter(9);
			laptimesChart.Height = Unit.FromCentimeter(6);

			Paragraph graphheader2 = laptimesChart.HeaderArea.AddParagraph("Laptime analysis");
			graphheader2.Format.Alignment = ParagraphAlignment.Center;
			graphheader2.Format.Font.Size = 11;
			graphheader2.Format.Font.Bold = true;

			XSeries xseries = laptimesChart.XValues.AddXSeries();
			// Only every interval-th lap is labelled: 20 above 200 laps, 10 above 99, 5 above 25,
			// otherwise every lap. For example, 40 laps show 5, 10, up to 40.
			var interval = 1;
			if (res.TrueLaps > 200)
			{
				interval = 20;
			}
			else if (res.TrueLaps > 99)
			{
				interval = 10;
			}
			else if (res.TrueLaps > 25)
			{
				interval = 5;
			}
			var lapTimes = laptimes.Select(l => l.LapTime.Time.DoubleValue).ToArray();
			xseries.Add(
				Enumerable.Range(1, res.TrueLaps)
				          .Select(x => x % interval == 0 ? x.ToString() : string.Empty)
				          .ToArray());

			// Every plotted value is capped at 120 before being added, so one very long time
			// cannot stretch the axis.
			const int maxSectorTime = 120;

			// Adds one named series per sector, with a fill colour for either of the two chart
			// types chosen above.
			Action<double[], string, Color> addSector = (vals, sector, colour) =>
			{
				Series graphSeriesAll = laptimesChart.SeriesCollection.AddSeries();
				graphSeriesAll.Name = sector;

				if (chartType == ChartType.ColumnStacked2D)
				{
					graphSeriesAll.FillFormat.Color = colour;
				}

				if (chartType == ChartType.Area2D)
				{
					graphSeriesAll.FillFormat.Color = colour;
				}
				else if (chartType == ChartType.Line)
				{
					graphSeriesAll.MarkerStyle = MarkerStyle.None;
					graphSeriesAll.MarkerForegroundColor = colour;
					graphSeriesAll.LineFormat.Color = colour;
					graphSeriesAll.LineFormat.Width = Unit.FromMillimeter(0.5);
				}

				graphSeriesAll.Add(vals.Select(
					x => Math.Min(x, maxSectorTime)).ToArray());
			};

			// Indexed by sector number minus one, with S1 the darkest and S3 the lightest.
			var graphColours = new[]
			                   {
				                   new Color(4, 83, 194),
				                   new Color(75, 145, 242),
				                   new Color(164, 198, 245)
			                   };
			// With a single lap or none, no series is added and only the empty axes are drawn.
			if (lapTimes.Length > 1)
			{
				// The area chart adds series from the last sector down. Each value is the
				// cumulative time up to that sector, and the last sector uses the full lap time.
				// Missing times plot as zero.
				if (chartType == ChartType.Area2D)
				{
					for (var loop = numberOfSectors; loop >= 1; loop--)
					{
						addSector(
							laptimes.Select(
									l =>
									{
										var secTime = chartType == ChartType.ColumnStacked2D
											              ? l.LapTimes.GetSectorTime(loop).Item1
											              : loop < numberOfSectors
												              ? l.LapTimes.GetCumulativeSectorTime(loop)
												              : l.LapTime.Time;
										return (secTime ?? TimeStamp.Zero).DoubleValue;
									})
							        .ToArray(),
							$"S{loop}",
							graphColours[loop - 1]);
					}
				}
				else
				{
					// The stacked columns use each sector's own time, so a lap's column stacks S1,
					// S2 and S3 in order. Missing times plot as zero.
					for (var loop = 1; loop <= numberOfSectors; loop++)
					{
						addSector(
							laptimes.Select(
									l =>
									{
										var secTime = chartType == ChartType.ColumnStacked2D
											              ? l.LapTimes.GetSectorTime(loop).Item1
											              : loop < numberOfSectors
												              ? l.LapTimes.GetCumulativeSectorTime(loop)
												              : l.LapTime.Time;
										return (secTime ?? TimeStamp.Zero).DoubleValue;
									})
							        .ToArray(),
							$"S{loop}",
							graphColours[loop - 1]);
					}
				}
			}

			laptimesChart.XAxis.MajorTickMark = TickMarkType.Outside;
			laptimesChart.XAxis.TickLabels.Font.Size = 6;

			laptimesChart.YAxis.MajorTickMark = TickMarkType.Outside;
			laptimesChart.YAxis.HasMajorGridlines = true;
			laptimesChart.YAxis.LineFormat.Color = GridlineColour;
			laptimesChart.YAxis.MajorGridlines.LineFormat.Color = GridlineColour;
			laptimesChart.YAxis.TickLabels.Font.Size = 6;
			laptimesChart.YAxis.TickLabels.Format = "0.0";

			laptimesChart.PlotArea.LineFormat.Color = ChartBorderColour;
		}

		/// <summary>
		/// Draws a line chart of valid lap times. The Y scale is fitted to laps within 8 seconds of
		/// midLaptime, and laps beyond that are pinned just above it. Its label intervals match the
		/// sector chart's except that 20 is used only above 300 laps.
		/// </summary>
		private static void AddLaptimeChart(
			TextFrame frame,
			ResultCompetitor res,
			List<CompetitorLap> laptimes)
		{
			var laptimesChart = frame.AddChart(ChartType.Line);
			laptimesChart.Width = Unit.FromCentimeter(9);
			laptimesChart.Height = Unit.FromCentimeter(6);

			Paragraph graphheader2 = laptimesChart.HeaderArea.AddParagraph("Laptime analysis");
			graphheader2.Format.Alignment = ParagraphAlignment.Center;
			graphheader2.Format.Font.Size = 11;
			graphheader2.Format.Font.Bold = true;

			XSeries xseries = laptimesChart.XValues.AddXSeries();

			var interval = 1;
			if (res.TrueLaps > 300)
			{
				interval = 20;
			}
			else if (res.TrueLaps > 99)
			{
				interval = 10;
			}
			else if (res.TrueLaps > 25)
			{
				interval = 5;
			}

			var lapTimes = laptimes.Select(l => l.LapTime.Time.DoubleValue).ToArray();
			xseries.Add(
				Enumerable.Range(1, res.TrueLaps)
				          .Select(x => x % interval == 0 ? x.ToString() : string.Empty)
				          .ToArray());

			// Example with laps 50.3, 50.8, 51.2, 51.9 and 62.0 and a midLaptime of 51.2: the
			// window runs from 43.2 to 59.2 and excludes 62.0. The minimum is floor(50.3) = 50,
			// lowered to 49.5 because 50.3 is under 50.5. The maximum is ceil(51.9) = 52, raised
			// to 52.5. The range of 3 gives 0.5 ticks.
			var midLaptime = lapTimes.Median();
			var areaWithoutSlowLaps = lapTimes.Where(l => l >= midLaptime - 8 && l <= midLaptime + 8).ToList();

			// When no lap lies in the window, the Y scale is left to the chart's automatic
			// settings.
			if (areaWithoutSlowLaps.Any())
			{
				// The minimum is taken from all laps, not just those in the window.
				var fastestLaptime = Math.Floor(lapTimes.Min());
				if (lapTimes.Min() < fastestLaptime + 0.5)
				{
					fastestLaptime -= 0.5;
				}

				var slowestLaptime = areaWithoutSlowLaps.Max();
				var max = Math.Ceiling(areaWithoutSlowLaps.Max());

				if (slowestLaptime > max - 0.5)
				{
					max += 0.5;
				}

				laptimesChart.YAxis.MinimumScale = fastestLaptime;
				laptimesChart.YAxis.MaximumScale = max;

				var midRange = max - fastestLaptime;
				if (midRange < 5)
				{
					laptimesChart.YAxis.MajorTick = 0.5;
				}
				else if (midRange < 10)
				{
					laptimesChart.YAxis.MajorTick = 1;
				}
				else
				{
					laptimesChart.YAxis.MajorTick = 2;
				}
			}

			if (lapTimes.Length > 1)
			{
				var graphSeriesAll = laptimesChart.SeriesCollection.AddSeries();
				// Laps more than 8 s above midLaptime are drawn at midLaptime + 8.75 rather than
				// their true value.
				graphSeriesAll.Add(lapTimes.Select(l => l > midLaptime + 8 ? midLaptime + 8.75 : l).ToArray());
				graphSeriesAll.MarkerStyle = MarkerStyle.Circle;
				graphSeriesAll.MarkerForegroundColor = CompetitorLineColour;
				graphSeriesAll.MarkerSize = Unit.FromMillimeter(0.25);
				graphSeriesAll.LineFormat.Color = CompetitorLineColour;
				graphSeriesAll.LineFormat.Width = Unit.FromMillimeter(0.5);
			}

			laptimesChart.XAxis.MajorTickMark = TickMarkType.Outside;
			laptimesChart.XAxis.TickLabels.Font.Size = 6;

			laptimesChart.YAxis.MajorTickMark = TickMarkType.Outside;
			laptimesChart.YAxis.HasMajorGridlines = true;
			laptimesChart.YAxis.LineFormat.Color = GridlineColour;
			laptimesChart.YAxis.MajorGridlines.LineFormat.Color = GridlineColour;
			laptimesChart.YAxis.TickLabels.Font.Size = 6;
			laptimesChart.YAxis.TickLabels.Format = "0.0";

			laptimesChart.PlotArea.LineFormat.Color = ChartBorderColour;
		}

		/// <summary>
		/// Returns the header height for the top margin. This is the image height from
		/// SetupHeaderImage plus 2.83 cm for the text rows, plus 0.4 cm when a results URL row is
		/// added. For example, a 3 cm image with a URL gives 6.23 cm.
		/// </summary>
		private Unit SetupHeader(Section section, Session session, RaceCompetitor competitor, double? headerHeight)
		{
			var height = SetupHeaderImage(section.Headers.Primary, session.Event.GetEventReportHeaderImage(), headerHeight);

			var headerAreaHeight = Unit.FromCentimeter(height.Centimeter + 2.83);

			Table pageHeaderTable = section.Headers.Primary.AddTable();
			AddColumn(pageHeaderTable, 2.2, ParagraphAlignment.Left);
			// The two columns total 19 cm. The first holds the "Analysis" label and the second the
			// competitor and session lines.
			AddColumn(pageHeaderTable, 16.8, ParagraphAlignment.Left);

			Row infoRow = pageHeaderTable.AddRow();
			infoRow.Format.LineSpacing = Unit.Zero;
			infoRow.TopPadding = Unit.Zero;
			infoRow.BottomPadding = Unit.Zero;
			Paragraph p1 = AddTextToCell(section.Document, infoRow.Cells[0], "Analysis", 16, '…');
			p1.Format.Font.Color = HeadingColour;
			p1.Format.SpaceBefore = Unit.FromMillimeter(0.6);
			p1.Format.Font.Bold = true;

			Paragraph p2 = AddTextToCell(section.Document, infoRow.Cells[1], competitor.NumberAndName, 14, '…');
			p2.Format.Font.Bold = true;
			// Negative space before pulls the name, and then the session line below it, closer to
			// the row above.
			p2.Format.SpaceBefore = Unit.FromMillimeter(-0.5);
			p2.Format.SpaceAfter = Unit.Zero;

			AddTextToCell(
				      section.Document,
				      infoRow.Cells[1],
				      session.FullName,
				      10,
				      '…')
			      .Format.SpaceBefore = Unit.FromMillimeter(-1.5);

			Row secondInfoRow = pageHeaderTable.AddRow();
			secondInfoRow.Format.Font.Color = HeadingColour;
			Promoter promoter = session.Event.Promoter;
			// Contact items with blank values are left out. The rest are joined with a spaced
			// middle dot, as "web: ... · tel: ...".
			List<Tuple<string, string>> promoterInfo = new List<Tuple<string, string>>
			                                           {
				                                           Tuple.Create("web", promoter.Website),
				                                           Tuple.Create("tel", promoter.PhoneNumber),
				                                           Tuple.Create("email", promoter.Email)
			                                           };

			secondInfoRow.Cells[0].MergeRight = 1;
			secondInfoRow.Cells[0].AddParagraph(
					 string.Join(
						 $"      {'·'}      ",
						 promoterInfo.Where(x => !string.IsNullOrWhiteSpace(x.Item2))
						             .Select(x => string.Format("{0}: {1}", x.Item1, x.Item2))))
			             .Format.Alignment = ParagraphAlignment.Center;
			var resultUrl = session.Event.GetResultsUrl();
			if (!string.IsNullOrWhiteSpace(resultUrl))
			{
				var resultString = $"Full results at: {resultUrl}";
				Row thirdInfoRow = pageHeaderTable.AddRow();

				thirdInfoRow.Cells[0].MergeRight = 1;
				thirdInfoRow.Format.Font.Color = HeadingColour;
				thirdInfoRow.Cells[0].AddParagraph(resultString).Format.Alignment =
					ParagraphAlignment.Center;
				headerAreaHeight = Unit.FromCentimeter(headerAreaHeight.Centimeter + 0.4);
			}

			// Both rules use row 0 only, framing the title row above and below. Column count 2,
			// row count 1.
			pageHeaderTable.SetEdge(
				0,
				0,
				2,
				1,
				Edge.Top,
				BorderStyle.Single,
				0.75,
				HRColour);

			pageHeaderTable.SetEdge(
				0,
				0,
				2,
				1,
				Edge.Bottom,
				BorderStyle.Single,
				0.75,
				HRColour);

			return headerAreaHeight;
		}

		/// <summary>
		/// The footer has six columns totalling 19 cm: an info row, then a 1.6 cm logo row. The
		/// weather cells are filled only when the weather is known. The returned 3.5 cm becomes the
		/// bottom margin whatever the content.
		/// </summary>
		private double SetupFooter(Section section, Session session)
		{
			Table footerTable = section.Footers.Primary.AddTable();
			footerTable.Format.Font.Size = 8;

			footerTable.LeftPadding = Unit.Zero;
			footerTable.RightPadding = Unit.Zero;
			footerTable.BottomPadding = Unit.Zero;
			footerTable.AddColumn(Unit.FromCentimeter(6.35));
			footerTable.AddColumn(Unit.FromCentimeter(4));
			footerTable.AddColumn(Unit.FromCentimeter(2.45));
			footerTable.AddColumn(Unit.FromCentimeter(1));
			footerTable.AddColumn(Unit.FromCentimeter(1.7));
			footerTable.AddColumn(Unit.FromCentimeter(3.5));
			Row infoRow = footerTable.AddRow();

			AddTextToCell(section.Document, infoRow.Cells[0], _evt.Name, 8, '…');
			infoRow.Cells[1].AddParagraph("Track: " + _evt.Track.Name);
			if (session.WeatherStatus != null && session.WeatherStatus.Weather != Weather.Unknown)
			{
				infoRow.Cells[2].AddParagraph(string.Format("Weather: {0}", session.WeatherStatus.Weather.Description()));
				infoRow.Cells[2].Format.Alignment = ParagraphAlignment.Center;
				infoRow.Cells[3].AddParagraph(
					session.WeatherStatus.Temperature != null
						? string.Format("Air: {0}°c", session.WeatherStatus.Temperature)
						: string.Empty);
				infoRow.Cells[4].AddParagraph(
					session.WeatherStatus.TrackCondition == TrackCondition.Unknown
						? string.Empty
						: string.Format("Track: {0}", session.WeatherStatus.TrackCondition));
			}

			infoRow.Cells[5].AddParagraph("Printed: " + DateTime.Now.FullDate()).Format.Alignment = ParagraphAlignment
				.Right;

			Row logoRow = footerTable.AddRow();
			logoRow.Height = Unit.FromCentimeter(1.6);
			logoRow.Cells[0].MergeRight = 1;
			// The event footer image spans the first two cells, and the logo goes in the last
			// cell.
			AddFooterImage(_evt, logoRow.Cells[0]);
			AddPrivenexLogo(logoRow.Cells[5]);

			footerTable.SetEdge(
				0,
				0,
				6,
				1,
				Edge.Top,
				BorderStyle.Single,
				0.5,
				HRColour);
			footerTable.SetEdge(
				0,
				infoRow.Index,
				6,
				1,
				Edge.Bottom,
				BorderStyle.Single,
				0.5,
				HRColour);
			return 3.5;
		}

		/// <summary>
		/// The common shape for both confirmed and calculated result rows, used by the tables, the
		/// charts and the summary. Which BestSector lap values are set decides how many sectors a
		/// page shows. TrueLaps sets the chart X axis, while Laps is what the table prints.
		/// </summary>
		private class ResultCompetitor
		{
			public RaceManagement.Core.Model.RaceCompetitor RaceCompetitor { get; set; }

			public int EventCompetitorId { get; set; }

			public int Position { get; set; }

			public string FormattedPosition { get; set; }

			public string Number { get; set; }

			public string Name { get; set; }

			public int Laps { get; set; }

			public int BestLapNumber { get; set; }

			public TimeStamp BestLapTime { get; set; }

			public string GapToLeader { get; set; }

			public int? BestSector1Lap { get; set; }

			public int? BestSector3Lap { get; set; }

			public int? BestSector2Lap { get; set; }

			public TimeStamp? Sector1Time { get; set; }

			public TimeStamp? Sector2Time { get; set; }

			public TimeStamp? Sector3Time { get; set; }

			public int TrueLaps { get; set; }

			public ResultBestLapStatus BestLapStatus { get; set; }
		}

		/// <summary>
		/// A lap-time record entry used for placing and listing. Confirmed is true for track class
		/// records and for this session's Proposed best laps, and only confirmed entries are listed
		/// as track records.
		/// </summary>
		private struct Record
		{
			public Record(TimeStamp laptime, DateTime whenSet, string competitorName, bool confirmed)
			{
				LapTime = laptime;
				WhenSet = whenSet;
				CompetitorName = competitorName;
				Confirmed = confirmed;
			}

			public TimeStamp LapTime { get; }

			public DateTime WhenSet { get; }

			public string CompetitorName { get; }

			public bool Confirmed { get; }
		}
	}
}
