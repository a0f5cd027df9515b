/*
 * Base for PDF reports built with MigraDocCore: a subclass supplies the document through
 * BuildDocument plus a folder and report name, and PrepareDocument must run first to store that
 * document. ExportToPdf, ExportToImage and Print all work from the stored document and throw if it
 * is missing. Export lays pages out with MigraDoc's PdfDocumentRenderer, then draws each formatted
 * page onto a PdfSharpCore page, saving either one PDF or one 300 dpi PNG per page via PDFtoImage.
 * The remaining protected helpers build the parts subclasses share: styles, page setups, headers,
 * footers, striped rows and columns. Cell text is shortened to fit by measuring it on lazily
 * created PdfSharpCore graphics tied to dummy A4-sized pages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ObriNo.Core.Enums;
using ObriNo.Core.Infrastructure;
using ObriNo.Reports.Extensions;
using ObriNo.Reports.Model;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Shapes;
using MigraDocCore.DocumentObjectModel.Tables;
using MigraDocCore.Rendering;
using PdfSharpCore;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;
using PDFtoImage;
using RaceManagement.Core;
using RaceManagement.Core.Model;
using Color = MigraDocCore.DocumentObjectModel.Color;

namespace ObriNo.Reports
{
    /// <summary>
    /// Holds one prepared document per instance; each PrepareDocument call replaces it, and every
    /// later export or print uses whatever was last built.
    /// </summary>
    public abstract class ReportBase : IReport
    {
        /// <summary>
        /// Used only by Print, which hands it the prepared document, the report name and the chosen
        /// printers.
        /// </summary>
        private readonly IPrintProcessor _printProcessor;

        /// <summary>
        /// Grey shared by the header and footer rule lines drawn through SetEdge.
        /// </summary>
        protected static readonly Color HRColour = new Color(185, 185, 185);
        protected static readonly Color HeadingColour = new Color(145, 145, 145);
        protected static readonly Color TableSeparatorColour = new Color(125, 125, 125);
        protected static readonly Color StripedRowColor = new Color(225, 225, 225);
        /// <summary>
        /// Header images are sized to 19.05 by 3.97 cm with aspect ratio locked; 3.97 cm is also
        /// the spacer height used when no header image is found.
        /// </summary>
        protected static readonly Unit HeaderImageWidth = Unit.FromCentimeter(19.05);
        protected static readonly Unit HeaderImageHeight = Unit.FromCentimeter(3.97);
        /// <summary>
        /// Footer images are sized to 15.35 by 1.51 cm with aspect ratio locked, and are placed in
        /// footer rows that are 1.6 cm high.
        /// </summary>
        protected static readonly Unit FooterImageWidth = Unit.FromCentimeter(15.35);
        protected static readonly Unit FooterImageHeight = Unit.FromCentimeter(1.51);
        /// <summary>
        /// Signatures are drawn 8 mm high, the same height as the officials row in the grid footer.
        /// </summary>
        protected static readonly Unit SignatureImageHeight = Unit.FromMillimeter(8);

        protected static readonly Color MustCountScoreColour = new Color(255, 142, 142);
        protected static readonly Color DroppedScoreColour = new Color(176, 224, 230);
        protected static readonly Color BestLapShading = new Color(80, 80, 80);
        protected static readonly Color BestLapForeground = Colors.White;
        /// <summary>
        /// Point sizes for the header title and the full-name text; the title's column width is
        /// measured at the same size so the column fits the title.
        /// </summary>
        private const double HeaderFontSize = 16;
        private const double SubHeaderFontSize = 14;

        /// <summary>
        /// Null until PrepareDocument runs, and stays null if BuildDocument returns null.
        /// </summary>
        private Document _document;

        /// <summary>
        /// Graphics on a throwaway portrait page of 21 by 29.7 cm, used only to measure text width;
        /// the page and graphics are created on the first portrait measurement and then reused for
        /// the life of the instance.
        /// </summary>
        private readonly Lazy<XGraphics> _portraitGraphics = new Lazy<XGraphics>(() =>
        {
            var dummyDocument = new PdfDocument();
            var page = dummyDocument.AddPage();
            page.Orientation = PdfSharpCore.PageOrientation.Portrait;
            page.Width = XUnit.FromCentimeter(21); page.Height = XUnit.FromCentimeter(29.7);
            return XGraphics.FromPdfPage(page);
        });

        /// <summary>
        /// Landscape counterpart, 29.7 by 21 cm, picked by GetTextLength when the page setup is
        /// landscape.
        /// </summary>
        private readonly Lazy<XGraphics> _landscapeGraphics = new Lazy<XGraphics>(() =>
        {
            var dummyDocument = new PdfDocument();
            var page = dummyDocument.AddPage();
            page.Orientation = PdfSharpCore.PageOrientation.Landscape;
            page.Width = XUnit.FromCentimeter(29.7); page.Height = XUnit.FromCentimeter(21);
            return XGraphics.FromPdfPage(page);
        });

        /// <summary>
        /// Returning null makes PrepareDocument report false, and exports and printing then throw.
        /// </summary>
        protected abstract Document BuildDocument();
        /// <summary>
        /// Subfolder used for non-temporary exports and returned to callers in each export result.
        /// </summary>
        protected abstract string FolderName { get; }
        /// <summary>
        /// Base of the saved file names and the name passed with print jobs.
        /// </summary>
        protected abstract string ReportName { get; }


        /// <summary>
        /// C# runs this once, before the first instance or static member of the type is used, so
        /// the font resolver is in place before any text is measured or rendered.
        /// </summary>
        static ReportBase()
        {
            // Reports name Windows fonts; PdfSharpCore must find files for them on any machine.
            ReportFontResolver.Install();
        }

        protected ReportBase(IPrintProcessor printProcessor)
        {
            _printProcessor = printProcessor;
        }

        /// <summary>
        /// Builds the document afresh on every call and keeps it for the export and print methods;
        /// returns false when BuildDocument gave null.
        /// </summary>
        public bool PrepareDocument()
        {
            _document = BuildDocument();
            return _document != null;
        }


        /// <summary>
        /// Lays the document out, renders every page into the renderer's PDF and saves it,
        /// returning its full path. pathOverride, when given, replaces both the temp folder and the
        /// documents folder. Temporary exports use a new GUID as the file name so repeated exports
        /// do not share a file; other exports use the trimmed report name.
        /// </summary>
        public (string TempFilePath, string PageFilename, string ImageFilename, bool IsTempFile) ExportToPdf(
            bool tempFile, string pathOverride = null)
        {
            // All three public output methods share this check, so PrepareDocument must have
            // succeeded first.
            if (_document == null)
                throw new Exception("Document has not been prepared.  Call PrepareDocument() before attempting to print");
            // Create a new MigraDoc renderer
            var renderer = new PdfDocumentRenderer(true) { Document = _document };
            // Layout and render document to PDF
            renderer.PrepareRenderPages();

            // MigraDoc numbers formatted pages from 1, so the loop runs to PageCount inclusive.
            // Each page takes its orientation from the page info, and for landscape pages the
            // info's height becomes the page width and its width the page height.
            for (int page = 1; page <= renderer.DocumentRenderer.FormattedDocument.PageCount; page++)
            {
                var pdfPage = renderer.PdfDocument.AddPage();
                var pageInfo = renderer.DocumentRenderer.FormattedDocument.GetPageInfo(page);
                pdfPage.Orientation = pageInfo.Orientation;
                pdfPage.Width = pageInfo.Orientation == PdfSharpCore.PageOrientation.Landscape ? pageInfo.Height : pageInfo.Width;
                pdfPage.Height = pageInfo.Orientation == PdfSharpCore.PageOrientation.Landscape ? pageInfo.Width : pageInfo.Height;
                // The graphics are disposed after each page is drawn, before the next page is
                // added.
                using (var gfx = XGraphics.FromPdfPage(pdfPage))
                {
                    // The renderer was created with true, its unicode flag, so this picks
                    // PdfFontEncoding.Unicode.
                    gfx.MUH = renderer.Unicode ? PdfFontEncoding.Unicode : PdfFontEncoding.WinAnsi;
                    renderer.DocumentRenderer.RenderPage(gfx, page);
                }
            }


            // Example: with pathOverride null and tempFile false, the documents path for
            // FolderName is used; with tempFile true, the temp directory is used instead.
            var folderPath = pathOverride
                ?? (tempFile ? PrivenexFolders.GetTempDirectory() : PrivenexFolders.GetMyDocumentsPath(FolderName));
            // Strips characters the platform forbids in paths; directory separators are not among
            // them, so the folder structure stays intact.
            var directoryPath = CleanPathString(folderPath);

            // Directory.CreateDirectory also creates any missing parent folders.
            if (!Directory.Exists(directoryPath))
                Directory.CreateDirectory(directoryPath);

            // Save the document...
            var filename = CleanFilenameString((tempFile ? Guid.NewGuid().ToString() : ReportName.Trim()) + ".pdf");
            // niceName is the readable name handed back to callers; for temp exports it differs
            // from the GUID name actually written to disk.
            var niceName = CleanFilenameString((ReportName + ".pdf"));
            var fullPath = Path.Combine(directoryPath, filename);
            renderer.Save(fullPath);

            // Tuple names written here are ignored and the values convert by position, so callers
            // see TempFilePath as the full path, PageFilename as FolderName and ImageFilename as
            // niceName.
            return (filename: fullPath, subfolder: FolderName, name: niceName, tempFile);
        }

        /// <summary>
        /// Renders each page into a single-page PDF of its own and rasterises it to a PNG at 300
        /// dpi, returning one entry per page in page order. Unlike ExportToPdf it has no path
        /// override, and file names for non-temp exports come from the report name plus a page
        /// suffix.
        /// </summary>
        public List<(string TempFilePath, string PageFilename, string ImageFilename, bool IsTempFile)> ExportToImage(
            bool tempFile)
        {
            if (_document == null)
                throw new Exception("Document has not been prepared.  Call PrepareDocument() before attempting to print");
            // Create a new MigraDoc renderer
            var renderer = new PdfDocumentRenderer(true) { Document = _document };
            // Layout and render document to PDF
            renderer.PrepareRenderPages();

            var pageCount = renderer.DocumentRenderer.FormattedDocument.PageCount;
            // Capacity is the page count. The element names differ from those of the return type,
            // and the list converts to it by tuple position.
            var fileInfo = new List<(string filename, string subfolder, string name, bool tempfile)>(pageCount);
            for (int page = 1; page <= pageCount; page++)
            {
                // Each page is drawn into a PDF of its own, which is then rasterised.
                var pdfPage = new PdfDocument().AddPage();
                // Orientation and the width and height swap for landscape pages work as in
                // ExportToPdf.
                var pageInfo = renderer.DocumentRenderer.FormattedDocument.GetPageInfo(page);
                pdfPage.Orientation = pageInfo.Orientation;
                pdfPage.Width = pageInfo.Orientation == PdfSharpCore.PageOrientation.Landscape ? pageInfo.Height : pageInfo.Width;
                pdfPage.Height = pageInfo.Orientation == PdfSharpCore.PageOrientation.Landscape ? pageInfo.Width : pageInfo.Height;

                // At 300 dpi an A4 portrait page of 21 cm (about 8.27 in) comes out about 2480
                // pixels wide.
                var dpi = 300;
                using (var gfx = XGraphics.FromPdfPage(pdfPage))
                {
                    gfx.MUH = renderer.Unicode ? PdfFontEncoding.Unicode : PdfFontEncoding.WinAnsi;
                    renderer.DocumentRenderer.RenderPage(gfx, page);
                }

                // The folder is resolved and created again for every page, giving the same folder
                // each time.
                var folderPath = tempFile ? PrivenexFolders.GetTempDirectory() : PrivenexFolders.GetMyDocumentsPath(FolderName);
                var directoryPath = CleanPathString(folderPath);

                if (!Directory.Exists(directoryPath))
                    Directory.CreateDirectory(directoryPath);

                // Save the document...
                var niceName = ReportName.Trim();
                // Example: a three-page report named "Results" gives "Results Page 1.png" through
                // "Results Page 3.png"; a single page gives "Results.png".
                if (pageCount > 1)
                {
                    niceName += " Page " + page.ToString();
                }
                niceName += ".png";
                // Temp exports get a fresh GUID name for each page; non-temp exports replace any
                // file of the same name, because File.Create truncates an existing file.
                var filename = CleanFilenameString(tempFile ? (Guid.NewGuid() + ".png") : niceName);
                var niceFilename = CleanFilenameString(niceName);
                var fullPath = Path.Combine(directoryPath, filename);
                using (var pdfStream = new MemoryStream())
                using (var pngStream = File.Create(fullPath))
                {
                    // Owner is the single-page document created for this page; passing false
                    // leaves the memory stream open so ToArray can still read it.
                    pdfPage.Owner.Save(pdfStream, false);
                    // Page index 0 is the only page in that document, and the PNG is written
                    // straight into the file opened above.
                    Conversion.SavePng(pngStream, pdfStream.ToArray(), 0, options: new RenderOptions(Dpi: dpi));
                }

                // The same positional mapping as in ExportToPdf applies: full path, FolderName,
                // readable name, temp flag.
                fileInfo.Add((filename: fullPath, subfolder: FolderName, name: niceFilename, tempFile));
            }
            return fileInfo;
        }

        /// <summary>
        /// Printing goes through the injected processor, not through the PDF or image exports.
        /// </summary>
        public void Print(IEnumerable<PrinterInfo> printers)
        {
            if (_document == null)
                throw new Exception("Document has not been prepared.  Call PrepareDocument() before attempting to print");

            _printProcessor.Print(_document, ReportName, printers);
        }

        protected string CleanPathString(string path)
        {
            return CleanString(path, Path.GetInvalidPathChars());
        }

        /// <summary>
        /// Uses the stricter file-name set, so any slash the platform forbids in file names becomes
        /// a dash.
        /// </summary>
        protected string CleanFilenameString(string path)
        {
            return CleanString(path, Path.GetInvalidFileNameChars());
        }

        /// <summary>
        /// Replaces each invalid character wherever it occurs: slashes become '-', every other
        /// invalid character is dropped, and then both ends are trimmed. Example with a file-name
        /// set containing '/': "Heat 1/2 " becomes "Heat 1-2".
        /// </summary>
        protected string CleanString(string path, IEnumerable<char> invalidCharacters)
        {
            var sb = new StringBuilder(path);
            foreach (var c in invalidCharacters)
                sb.Replace(new string(new[] { c }), c == '/' || c == '\\' ? "-" : "");
            return sb.ToString().Trim();
        }

        /// <summary>
        /// Shades a row when its table index minus offset is odd, so offset shifts the pattern past
        /// header rows. Example: with one header row and offset 1, index 1 stays plain and index 2
        /// is shaded. An index below offset gives a negative remainder in C#, so such rows stay
        /// plain.
        /// </summary>
        protected static Row AddStripedRow(Table tbl, int offset = 0)
        {
            var row = tbl.AddRow();
            if ((row.Index - offset) % 2 == 1)
                row.Shading.Color = StripedRowColor;
            return row;
        }

        /// <summary>
        /// Same pattern, but driven by the caller's rowIx instead of the new row's table index, so
        /// the shading follows the caller's count even when the table holds other rows.
        /// </summary>
        protected static Row AddStripedRow(Table tbl, int offset, int rowIx)
        {
            var row = tbl.AddRow();
            if ((rowIx - offset) % 2 == 1)
                row.Shading.Color = StripedRowColor;
            return row;
        }

        /// <summary>
        /// A whole number of centimetres. MigraDocCore converts Unit and double both ways, so
        /// without this overload a whole-number width would fit both overloads below.
        /// </summary>
        protected static Column AddColumn(Table tbl, int width, ParagraphAlignment alignment = ParagraphAlignment.Left)
        {
            return AddColumn(tbl, (double)width, alignment);
        }

        /// <summary>
        /// The double is taken as centimetres.
        /// </summary>
        protected static Column AddColumn(Table tbl, double width, ParagraphAlignment alignment = ParagraphAlignment.Left)
        {
            return AddColumn(tbl, Unit.FromCentimeter(width), alignment);
        }

        /// <summary>
        /// Sets the column's paragraph alignment, which cells in that column inherit unless they
        /// set their own.
        /// </summary>
        protected static Column AddColumn(Table tbl, Unit width, ParagraphAlignment alignment)
        {
            var col = tbl.AddColumn(width);
            col.Format.Alignment = alignment;
            return col;
        }

        /// <summary>
        /// Created on first access from the lazy field; used for measuring text, not for output.
        /// </summary>
        protected XGraphics PortraitGraphics
        {
            get { return _portraitGraphics.Value; }
        }

        protected XGraphics LandscapeGraphics
        {
            get { return _landscapeGraphics.Value; }
        }

        /// <summary>
        /// Adds text to a cell, shortened with the suffix so it fits the cell's width, and returns
        /// the paragraph at the given font size. Width is measured with the document's "Table"
        /// style, which ConfigureStyles creates, and null text is treated as empty.
        /// </summary>
        protected Paragraph AddTextToCell(Document document, Cell cell, string text, Unit fontSize, char suffix = '…')
        {
            var maxWidth = Unit.Zero;
            // The available width sums the cell's own column and each column it merges right into,
            // less each column's left and right padding. Example: columns of 85 and 57 pt with 3
            // pt of padding per side give 142 - 12 = 130 pt.
            for (var cellIx = cell.Column.Index; cellIx <= cell.Column.Index + cell.MergeRight; cellIx++)
            {
                var col = cell.Table.Columns[cellIx];
                maxWidth = (float)maxWidth + (float)col.Width - ((float)col.LeftPadding + (float)col.RightPadding);
            }

            var style = document.Styles["Table"];

            // Measurement follows the document's default page orientation, which selects the
            // portrait or landscape graphics.
            var truncText = TruncateText(document.DefaultPageSetup, text ?? string.Empty, fontSize, maxWidth, style, suffix.ToString());
            var p = cell.AddParagraph(truncText);
            p.Format.Font.Size = fontSize;
            return p;
        }

        /// <summary>
        /// Returns the text unchanged if it fits; otherwise shortens it from the end and appends
        /// the suffix.
        /// </summary>
        private string TruncateText(PageSetup pageSetup, string text, Unit fontsize, Unit maxWidth,
            Style style, string suffix)
        {
            // Text fits when its padded width from GetTextLength is below maxWidth, and no suffix
            // is added then.
            if (GetTextLength(pageSetup, text, fontsize, style) < maxWidth.Value)
                return text;

            var suffixLength = GetTextLength(pageSetup, suffix, fontsize, style);
            // Room left for the text once the suffix is reserved. Example: 130 pt available and a
            // suffix measuring 6 pt leave 124 pt.
            var adjustedMaxWidth = maxWidth.Point - suffixLength.Point;

            var sb = new StringBuilder(text);
            // Shortens the text in steps until its measured width, rounded up, fits within the
            // room left after the suffix. Each pass removes about half the proportional overrun,
            // and always at least one character, but never more than leaves 3. Example: a
            // 40-character string measuring 120pt against 100pt of room removes (40*0.2)-1 = 7
            // characters. The loop stops at 3 characters even if the text still overflows.
            while (sb.Length > 3 && Math.Ceiling(GetTextLength(pageSetup, sb.ToString(), fontsize, style).Point) > Math.Floor(adjustedMaxWidth))
            {
                var factorToMaximum = GetTextLength(pageSetup, sb.ToString(), fontsize, style).Point / adjustedMaxWidth;
                var percentageReductionFromEstablished = (factorToMaximum - 1) * 0.5;
                var charactersToRemove = (int)Math.Min(Math.Max(sb.Length * percentageReductionFromEstablished - 1, 1), sb.Length - 3);
                sb.Remove(sb.Length - charactersToRemove, charactersToRemove);
            }

            // Trailing spaces left by the cut are trimmed before the suffix, and the suffix is
            // added even when the loop stopped at three characters.
            return sb.ToString().Trim() + suffix;
        }

        /// <summary>
        /// Measures text with the given font style at fontsize, using the style's font name, and
        /// adds 10% to the width as a margin. Example: text measured at 50 pt is reported as 55 pt.
        /// </summary>
        private Unit GetTextLength(PageSetup pageSetup, string text, Unit fontsize, Style style, XFontStyle fontStyle = XFontStyle.Regular)
        {
            // When the style's own font name is blank, the base style's font is used; only one
            // level of base style is checked.
            var styleFont = (!string.IsNullOrWhiteSpace(style.Font.Name) ? style.Font : style.GetBaseStyle().Font);

            // Picks the graphics whose dummy page matches the page setup's orientation.
            var graphics = (pageSetup.Orientation == MigraDocCore.DocumentObjectModel.Orientation.Landscape
                ? LandscapeGraphics
                : PortraitGraphics);
            var xFont = new XFont(styleFont.Name, (double)fontsize, fontStyle);
            var width = graphics.MeasureString(text ?? string.Empty, xFont).Width;
            return Unit.FromPoint(width + (width * 0.1));
        }

        /// <summary>
        /// Sets up the styles the other helpers rely on: Normal at 9 pt, a HorizontalRule style
        /// that draws a 0.75 pt black bottom border with no line spacing or space before, and a
        /// Table style based on Normal that AddTextToCell measures with. It must run before
        /// AddTextToCell is used on the document.
        /// </summary>
        protected static void ConfigureStyles(Document doc)
        {
            var style = doc.Styles["Normal"];
            style.Font.Name = "Calibri";
            style.Font.Size = 9;

            var horizontalRuleStyle = doc.AddStyle("HorizontalRule", "Normal");
            var border = new Border { Width = "0.75pt", Color = Colors.Black };
            horizontalRuleStyle.ParagraphFormat.Borders.Bottom = border;
            horizontalRuleStyle.ParagraphFormat.LineSpacing = 0;
            horizontalRuleStyle.ParagraphFormat.SpaceBefore = 0;

            doc.Styles.AddStyle("Table", "Normal");
        }

        protected static PageSetup ConfigurePortraitReport(Document doc, PaperSize paperSize)
        {
            return CommonPageSetup(doc, MigraDocCore.DocumentObjectModel.Orientation.Portrait, paperSize);
        }

        protected static PageSetup ConfigureLandscapeReport(Document doc, PaperSize paperSize)
        {
            return CommonPageSetup(doc, MigraDocCore.DocumentObjectModel.Orientation.Landscape, paperSize);
        }

        /// <summary>
        /// The section gets its own clone of the setup, so one setup can seed several sections and
        /// later edits to it do not reach them.
        /// </summary>
        protected static Section CreateSection(Document doc, PageSetup setup)
        {
            // Each MigraDoc document needs at least one section
            var section = doc.AddSection();
            section.PageSetup = setup.Clone();
            return section;
        }

        /// <summary>
        /// Starts from a clone of the document's default setup, sets orientation and paper, and
        /// gives all four margins 1 cm. Width and height are always the portrait values, with
        /// orientation set separately. On A4 the usable width is then 21 - 2 = 19 cm in portrait
        /// and 29.7 - 2 = 27.7 cm in landscape, the widths the header and footer helpers lay out
        /// against.
        /// </summary>
        private static PageSetup CommonPageSetup(Document doc, MigraDocCore.DocumentObjectModel.Orientation orientation, PaperSize paperSize)
        {
            var pageSetup = doc.DefaultPageSetup.Clone();
            var (pageFormat, width, height) = GetPaperSize(paperSize);
            pageSetup.Orientation = orientation;
            pageSetup.PageFormat = pageFormat;
            pageSetup.PageWidth = width;
            pageSetup.PageHeight = height;

            pageSetup.TopMargin = Unit.FromCentimeter(1);
            pageSetup.LeftMargin = Unit.FromCentimeter(1);
            pageSetup.BottomMargin = Unit.FromCentimeter(1);
            pageSetup.RightMargin = Unit.FromCentimeter(1);

            return pageSetup;
        }

        /// <summary>
        /// Paper sizes in millimetres, portrait way round; any other PaperSize value throws.
        /// </summary>
        private static (PageFormat PageFormat, Unit Width, Unit Height) GetPaperSize(PaperSize paperSize)
        {
            switch (paperSize)
            {
                case PaperSize.A4:
                    return (PageFormat.A4, Unit.FromMillimeter(210), Unit.FromMillimeter(297));
                case PaperSize.Letter:
                    return (PageFormat.Letter, Unit.FromMillimeter(216), Unit.FromMillimeter(279));
                case PaperSize.Legal:
                    return (PageFormat.Legal, Unit.FromMillimeter(216), Unit.FromMillimeter(356));
                default:
                    throw new Exception("Unknown paper size " + paperSize.ToString());
            }
        }

        /// <summary>
        /// Takes the header image from the event's report header image.
        /// </summary>
        protected Unit SetupStandardHeader(Section section, Event evt, string fullName, string headerText, double? headerHeight)
        {
            var headerImage = evt.GetEventReportHeaderImage();

            return SetupStandardHeader(section, headerImage, fullName, headerText, headerHeight);
        }

        /// <summary>
        /// Takes the header image from the promoter's report image instead.
        /// </summary>
        protected Unit SetupStandardHeader(Section section, Promoter defaultPromoter, string fullName, string headerText, double? headerHeight)
        {
            var headerImage = defaultPromoter.ReportImageFullName;

            return SetupStandardHeader(section, headerImage, fullName, headerText, headerHeight);
        }

        /// <summary>
        /// Builds a portrait header: the header image or a spacer, then a two-column table with the
        /// bold title at 16 pt on the left and the full name at 14 pt, shortened to fit, on the
        /// right. Returns the image or spacer height plus 2.13 cm. Example: with the image present,
        /// 3.97 + 2.13 = 6.10 cm; with no image and headerHeight null, 4.27 + 2.13 = 6.40 cm.
        /// </summary>
        private Unit SetupStandardHeader(Section section, string headerImage, string fullName, string headerText, double? headerHeight)
        {
            var headerImageHeight = SetupHeaderImage(section.Headers.Primary, headerImage, headerHeight);
            // The title column is as wide as the bold title measures, plus 10 pt.
            var headerTextWidth = Unit.FromPoint(
                GetTextLength(section.PageSetup, headerText, HeaderFontSize, section.Document.Styles["Normal"], XFontStyle.Bold)
                    .Point + 10);
            // The name column takes the rest of 19 cm as a double, which the double AddColumn
            // overload reads as centimetres. Example: a 110 pt title column is about 3.88 cm,
            // leaving about 15.12 cm.
            var fullNameWidth = Unit.FromCentimeter(19).Centimeter - headerTextWidth.Centimeter;
            var tbl = section.Headers.Primary.AddTable();
            AddColumn(tbl, headerTextWidth, ParagraphAlignment.Left);
            AddColumn(tbl, fullNameWidth, ParagraphAlignment.Left);

            var row = tbl.AddRow();
            var p = row.Cells[0].AddParagraph(headerText);
            p.Format.Font.Size = HeaderFontSize;
            p.Format.Font.Color = HeadingColour;
            p.Format.Font.Bold = true;

            var fullNameParagraph = AddTextToCell(section.Document, row.Cells[1], fullName, SubHeaderFontSize);
            fullNameParagraph.Format.SpaceBefore = Unit.FromMillimeter(0.5);
            fullNameParagraph.Format.Font.Bold = true;

            // Draws rule lines above and below the single row, across both columns.
            tbl.SetEdge(0, 0, 2, 1, Edge.Top | Edge.Bottom, BorderStyle.Single, 0.75, HRColour);

            var paraHeight = headerImageHeight.Centimeter + 2.13;
            return Unit.FromCentimeter(paraHeight);
        }

        /// <summary>
        /// Landscape version of the standard header, laid out against the 27.7 cm usable width; it
        /// takes an image path directly instead of reading it from an event or promoter.
        /// </summary>
        protected Unit SetupLandscapeHeader(Section section, string headerImage, string fullName, string headerText, double? headerHeight)
        {
            var headerImageHeight = SetupHeaderImage(section.Headers.Primary, headerImage, headerHeight);
            var headerTextWidth = Unit.FromPoint(
                GetTextLength(section.PageSetup, headerText, Unit.FromPoint(HeaderFontSize), section.Document.Styles["Normal"], XFontStyle.Bold)
                    .Point + 10);
            var fullNameWidth = Unit.FromCentimeter(27.7).Centimeter - headerTextWidth.Centimeter;
            var tbl = section.Headers.Primary.AddTable();
            AddColumn(tbl, headerTextWidth, ParagraphAlignment.Left);
            AddColumn(tbl, fullNameWidth, ParagraphAlignment.Left);

            var row = tbl.AddRow();
            var p = row.Cells[0].AddParagraph(headerText);
            p.Format.Font.Size = HeaderFontSize;
            p.Format.Font.Color = HeadingColour;
            p.Format.Font.Bold = true;

            var fullNameParagraph = AddTextToCell(section.Document, row.Cells[1], fullName, SubHeaderFontSize);
            fullNameParagraph.Format.SpaceBefore = Unit.FromMillimeter(0.5);
            fullNameParagraph.Format.Font.Bold = true;

            tbl.SetEdge(0, 0, 2, 1, Edge.Top | Edge.Bottom, BorderStyle.Single, 0.75, HRColour);

            var paraHeight = headerImageHeight.Centimeter + 2.13;
            return Unit.FromCentimeter(paraHeight);
        }

        /// <summary>
        /// Adds the header image when its resolved file exists and returns HeaderImageHeight,
        /// ignoring headerHeight. Otherwise adds an empty paragraph whose space after is
        /// headerHeight in centimetres, or 3.97 cm when null, and returns that plus 0.3 cm.
        /// Example: headerHeight 2.5 with no image returns 2.8 cm.
        /// </summary>
        protected Unit SetupHeaderImage(HeaderFooter section, string headerImagePath, double? headerHeight)
        {
            var headerFilepath = PrivenexFolders.GetImageFilePath(headerImagePath);
            if (!string.IsNullOrWhiteSpace(headerFilepath) && File.Exists(headerFilepath))
            {
                var image = section.AddImage(headerFilepath);
                image.Height = HeaderImageHeight;
                image.Width = HeaderImageWidth;
                image.LockAspectRatio = true;
                // Positioned against the line and the margin, centred horizontally, with text kept
                // above and below it.
                image.RelativeVertical = RelativeVertical.Line;
                image.RelativeHorizontal = RelativeHorizontal.Margin;
                image.Top = ShapePosition.Top;
                image.Left = ShapePosition.Center;
                image.WrapFormat.Style = WrapStyle.TopBottom;

                return HeaderImageHeight;
            }

            var heightToUse = headerHeight.HasValue ? Unit.FromCentimeter(headerHeight.Value) : HeaderImageHeight;
            section.AddParagraph().Format.SpaceAfter = heightToUse;

            return Unit.FromCentimeter(heightToUse.Centimeter + 0.3);
        }

        protected Unit SetupResultsHeader(HeaderFooter section, Event evt, string fullName, string headerText,
            bool isOwnerDriver, bool isConfirmed, DateTime? lastIssued, int resultVersion, DateTime? firstIssued, double? headerHeight)
        {
            // 19 cm is the usable portrait width.
            return SetupResultsHeader(section, evt, fullName, headerText, isOwnerDriver, isConfirmed, lastIssued, resultVersion, firstIssued, 19d, headerHeight);
        }
        protected Unit SetupLandscapeResultsHeader(HeaderFooter section, Event evt, string fullName, string headerText,
            bool isOwnerDriver, bool isConfirmed, DateTime? lastIssued, int resultVersion, DateTime? firstIssued, double? headerHeight)
        {
            // 27.7 cm is the usable landscape width.
            return SetupResultsHeader(section, evt, fullName, headerText, isOwnerDriver, isConfirmed, lastIssued, resultVersion, firstIssued, 27.7d, headerHeight);
        }

        /// <summary>
        /// Builds a four-column header row holding the title, the full name, the issue status and a
        /// version box, sized to fill width centimetres. Returns the header image or spacer height
        /// plus 2.23 cm.
        /// </summary>
        protected Unit SetupResultsHeader(HeaderFooter section, Event evt, string fullName, string headerText,
            bool isOwnerDriver, bool isConfirmed, DateTime? lastIssued, int resultVersion, DateTime? firstIssued, double width, double? headerHeight)
        {
            var evenHeaderImage = evt.GetEventReportHeaderImage();
            var headerImageHeight = SetupHeaderImage(section, evenHeaderImage, headerHeight);
            var resultHeight = Unit.FromCentimeter(headerImageHeight.Centimeter + 2.23);
            var resultWidth = Unit.FromCentimeter(4.8);
            var issuedHeightWidth = Unit.FromCentimeter(1);
            // The title width is measured at 16 pt in the regular style, plus 10 pt.
            var headerTextWidth = Unit.FromPoint(
                GetTextLength(section.Section.PageSetup, headerText, HeaderFontSize, section.Document.Styles["Normal"])
                    .Point + 10);
            // The name column takes what is left after the title, the 4.8 cm status column and the
            // 1 cm version column. Example: width 19 and a 3.88 cm title leave 19 - 3.88 - 4.8 - 1
            // = 9.32 cm.
            var fullNameWidth = Unit.FromCentimeter(width).Centimeter - headerTextWidth.Centimeter -
                                resultWidth.Centimeter - issuedHeightWidth.Centimeter;
            var tbl = section.AddTable();
            AddColumn(tbl, headerTextWidth, ParagraphAlignment.Left);
            AddColumn(tbl, fullNameWidth, ParagraphAlignment.Left);
            AddColumn(tbl, resultWidth, ParagraphAlignment.Right);
            AddColumn(tbl, issuedHeightWidth, ParagraphAlignment.Left);

            var row = tbl.AddRow();
            // Unlike the standard header, the title goes through AddTextToCell, so a long title is
            // shortened with the suffix.
            var p = AddTextToCell(section.Document, row.Cells[0], headerText, HeaderFontSize);
            p.Format.Font.Color = HeadingColour;
            p.Format.Font.Bold = true;

            var fullNameParagraph = AddTextToCell(section.Document, row.Cells[1], fullName, SubHeaderFontSize);
            fullNameParagraph.Format.SpaceBefore = Unit.FromMillimeter(0.5);
            fullNameParagraph.Format.Font.Bold = true;

            // Status and version appear only for owner-drivers; otherwise the last two cells stay
            // empty.
            if (isOwnerDriver)
            {
                if (!isConfirmed)
                {
                    // An unconfirmed result shows "Not issued" centred across the status and
                    // version cells, because MergeRight 1 joins cell 2 with cell 3.
                    var notIssued = row.Cells[2].AddParagraph("Not issued");
                    notIssued.Format.Font.Size = 11;
                    notIssued.Format.Alignment = ParagraphAlignment.Center;
                    row.Cells[2].MergeRight = 1;
                }
                else
                {
                    var issued = row.Cells[2].AddParagraph();
                    issued.Format.SpaceBefore = Unit.FromMillimeter(0);
                    issued.Format.SpaceAfter = Unit.FromMillimeter(0);
                    issued.Format.Alignment = ParagraphAlignment.Right;
                    issued.AddFormattedText($"Issued: {lastIssued.FullDate()}");
                    // A first-issued line is added only when both dates are set and the first is
                    // earlier; a null lastIssued makes the lifted comparison false.
                    if (firstIssued.HasValue && firstIssued < lastIssued)
                    {
                        issued.AddLineBreak();
                        issued.AddFormattedText($"First issued: {firstIssued.FullDate()}");
                        issued.Format.LineSpacing = Unit.FromMillimeter(0);
                        issued.Format.LineSpacingRule = LineSpacingRule.Single;
                    }

                    // The version appears as white bold text such as "V3" in a dark grey 9 by 8 mm
                    // box inside the 1 cm column.
                    var versionFrame = row.Cells[3].AddTextFrame();
                    versionFrame.Width = Unit.FromMillimeter(9);
                    versionFrame.Height = Unit.FromMillimeter(8);
                    versionFrame.FillFormat.Color = new Color(94, 94, 94);
                    var versionText = versionFrame.AddParagraph($"V{resultVersion}");
                    versionText.Format.Font.Color = Colors.White;
                    versionText.Format.SpaceBefore = Unit.FromMillimeter(1);
                    versionText.Format.Alignment = ParagraphAlignment.Center;
                    versionText.Format.Font.Size = 12;
                    versionText.Format.Font.Bold = true;
                }
            }

            // Rule lines above and below the row, across all four columns.
            tbl.SetEdge(0, 0, 4, 1, Edge.Top | Edge.Bottom, BorderStyle.Single, 0.75, HRColour);

            return resultHeight;
        }


        protected void SetupStandardFooter(Section resultsSection, Event evt)
        {
            SetupStandardFooter(resultsSection, evt.Name, evt.GetEventReportFooterImage());
        }
        /// <summary>
        /// Builds a two-row footer whose seven columns sum to 19 cm: the event name across the
        /// first five columns with the printed time at the right, then a 1.6 cm row holding the
        /// footer image on the left and the logo in the last column. Rule lines run above both
        /// rows.
        /// </summary>
        protected void SetupStandardFooter(Section resultsSection, string eventName, string footerImage)
        {
            var footerTable = resultsSection.Footers.Primary.AddTable();
            footerTable.Format.Font.Size = 8;
            footerTable.LeftPadding = Unit.Zero;
            footerTable.RightPadding = Unit.Zero;
            footerTable.BottomPadding = Unit.Zero;

            footerTable.AddColumn(Unit.FromCentimeter(4)); //event left.  Span to middle
            footerTable.AddColumn(Unit.FromCentimeter(3.75));
            footerTable.AddColumn(Unit.FromCentimeter(2.55));
            footerTable.AddColumn(Unit.FromCentimeter(2.5));
            footerTable.AddColumn(Unit.FromCentimeter(1));
            footerTable.AddColumn(Unit.FromCentimeter(1.7));
            footerTable.AddColumn(Unit.FromCentimeter(3.5)); //printed date

            var admReportRow1 = footerTable.AddRow();
            admReportRow1.Cells[0].AddParagraph(eventName);  //event left.  Span to middle
            admReportRow1.Cells[0].MergeRight = 4;
            // The printed time is taken when the footer is built, so it records when the document
            // was prepared, not when it is later exported or printed.
            var printedDateTime = DateTime.Now;
            admReportRow1.Cells[6].AddParagraph("Printed: " + printedDateTime.FullDate()).Format.Alignment = ParagraphAlignment.Right;

            var admReportRow2 = footerTable.AddRow();
            admReportRow2.Height = Unit.FromCentimeter(1.6);
            admReportRow2.Cells[0].MergeRight = 1;

            AddFooterImage(footerImage, admReportRow2.Cells[0]);
            AddPrivenexLogo(admReportRow2.Cells[6]);

            footerTable.SetEdge(0, 0, 7, 1, Edge.Top, BorderStyle.Single, 0.5, HRColour);
            footerTable.SetEdge(0, 1, 7, 1, Edge.Top, BorderStyle.Single, 0.5, HRColour);
        }
        /// <summary>
        /// Same layout as the standard footer without the event name, using the promoter's footer
        /// image.
        /// </summary>
        protected void SetupGeneralFooter(Section resultsSection, Promoter promoter)
        {
            //Event details and Privenex logo
            var finalReportFooter = resultsSection.Footers.Primary.AddTable();
            finalReportFooter.Format.Font.Size = 8;
            finalReportFooter.LeftPadding = Unit.Zero;
            finalReportFooter.RightPadding = Unit.Zero;
            finalReportFooter.BottomPadding = Unit.Zero;

            finalReportFooter.AddColumn(Unit.FromCentimeter(4)); //event left.  Span to middle
            finalReportFooter.AddColumn(Unit.FromCentimeter(3.75));
            finalReportFooter.AddColumn(Unit.FromCentimeter(2.55));
            finalReportFooter.AddColumn(Unit.FromCentimeter(2.5));
            finalReportFooter.AddColumn(Unit.FromCentimeter(1));
            finalReportFooter.AddColumn(Unit.FromCentimeter(1.7));
            finalReportFooter.AddColumn(Unit.FromCentimeter(3.5)); //printed date

            var printReportRow0 = finalReportFooter.AddRow();
            var printedDateTime = DateTime.Now;
            printReportRow0.Cells[6].AddParagraph("Printed: " + printedDateTime.FullDate()).Format.Alignment = ParagraphAlignment.Right;

            var printReportRow1 = finalReportFooter.AddRow();
            printReportRow1.Height = Unit.FromCentimeter(1.6);
            printReportRow1.Cells[0].MergeRight = 1;

            AddFooterImage(promoter, printReportRow1.Cells[0]);
            AddPrivenexLogo(printReportRow1.Cells[6]);

            finalReportFooter.SetEdge(0, 0, 7, 1, Edge.Top, BorderStyle.Single, 0.5, HRColour);
            finalReportFooter.SetEdge(0, 1, 7, 1, Edge.Top, BorderStyle.Single, 0.5, HRColour);
        }
        /// <summary>
        /// Builds the grid footer: a tiebreak row, an officials row only when any competitor is an
        /// owner-driver, an event and track row, then the image row. Its seven columns also sum to
        /// 19 cm.
        /// </summary>
        protected void SetupGridFooter(Section resultsSection, Event evt, SessionGrid session)
        {
            //Event details and Privenex logo
            var finalReportFooter = resultsSection.Footers.Primary.AddTable();
            finalReportFooter.Format.Font.Size = 8;
            finalReportFooter.LeftPadding = Unit.Zero;
            finalReportFooter.RightPadding = Unit.Zero;
            finalReportFooter.BottomPadding = Unit.Zero;

            finalReportFooter.AddColumn(Unit.FromCentimeter(3));
            finalReportFooter.AddColumn(Unit.FromCentimeter(3.75));
            finalReportFooter.AddColumn(Unit.FromCentimeter(3));
            finalReportFooter.AddColumn(Unit.FromCentimeter(1));
            finalReportFooter.AddColumn(Unit.FromCentimeter(3.75));
            finalReportFooter.AddColumn(Unit.FromCentimeter(1));
            finalReportFooter.AddColumn(Unit.FromCentimeter(3.5)); //printed date

            var tiebreakRow = finalReportFooter.AddRow();
            tiebreakRow.Cells[0].MergeRight = 3;
            // The tiebreak cell spans four columns and holds an empty paragraph when there is no
            // tiebreak, so the row is always present.
            tiebreakRow.Cells[0].AddParagraph(string.IsNullOrWhiteSpace(session.Tiebreak) ? "" :
                string.Concat("[Tiebreak: ", session.Tiebreak, "]"));

            var hasOwnerDriver = session.Competitors.Any(c => c.IsOwnerDriver);
            if (hasOwnerDriver) {
                var officials = evt.Officials;
                var officialsRow = finalReportFooter.AddRow();
                officialsRow.Height = Unit.FromMillimeter(8);
                // The first official counts as timekeeper when it has a role; otherwise a
                // placeholder with the role "Timekeeper" and no person is used, so the label still
                // prints.
                var timekeeper = officials.Count > 0 && officials[0].Role != null ? officials[0] : new EventOfficial() { Role = new OfficialRole() { Role = "Timekeeper" } };
                officialsRow.Cells[0].AddParagraph(timekeeper.Role.Role);
                officialsRow.Cells[0].Format.Font.Size = 9;
                // Without a name, the cell gets 2 mm of space before in place of a second line.
                if (timekeeper.Official != null && !string.IsNullOrWhiteSpace(timekeeper.Official.Name))
                {
                    officialsRow.Cells[0].AddParagraph(timekeeper.Official.Name);
                }
                else
                {
                    officialsRow.Cells[0].Format.SpaceBefore = Unit.FromMillimeter(2);
                }

                // The signature is added only when the resolved file exists; with the placeholder,
                // a null path is passed here.
                var timeKeeperSignatureFilepath = PrivenexFolders.GetSignatureFilePath(timekeeper?.Official?.SignatureImagePath);
                if (!string.IsNullOrWhiteSpace(timeKeeperSignatureFilepath) && File.Exists(timeKeeperSignatureFilepath))
                {
                    var timeKeeperSignature = officialsRow.Cells[1].AddImage(timeKeeperSignatureFilepath);
                    timeKeeperSignature.Height = SignatureImageHeight;
                    timeKeeperSignature.LockAspectRatio = true;
                    timeKeeperSignature.RelativeVertical = RelativeVertical.Line;
                    timeKeeperSignature.RelativeHorizontal = RelativeHorizontal.Margin;
                    timeKeeperSignature.Left = ShapePosition.Left;
                }

                // A second official is shown only when present, with a role object and non-blank
                // role text; its label spans cells 2 to 4.
                if (officials.Count > 1 && officials[1].Role != null)
                {

                    var official2 = officials[1];
                    if (!string.IsNullOrWhiteSpace(official2.Role.Role))
                    {
                        officialsRow.Cells[2].AddParagraph(official2.Role.Role);
                        officialsRow.Cells[2].Format.Font.Size = 9;
                        officialsRow.Cells[2].MergeRight = 2;
                        if (official2.Official != null && !string.IsNullOrWhiteSpace(official2.Official.Name))
                        {
                            officialsRow.Cells[2].AddParagraph(official2.Official.Name);
                        }
                        else
                        {
                            officialsRow.Cells[2].Format.SpaceBefore = Unit.FromMillimeter(2);
                        }

                        var official2SignatureFilePath = PrivenexFolders.GetSignatureFilePath(official2?.Official?.SignatureImagePath);
                        if (!string.IsNullOrWhiteSpace(official2SignatureFilePath) && File.Exists(official2SignatureFilePath))
                        {
                            var official2Signature = officialsRow.Cells[4].AddImage(official2SignatureFilePath);
                            officialsRow.Cells[4].MergeRight = 2;
                            official2Signature.Height = SignatureImageHeight;
                            official2Signature.LockAspectRatio = true;
                            official2Signature.RelativeVertical = RelativeVertical.Line;
                            official2Signature.RelativeHorizontal = RelativeHorizontal.Margin;
                            official2Signature.Left = ShapePosition.Left;
                        }
                    }
                }
                // A "Posted:" label with no value, in the last column.
                var postedDateCell = officialsRow.Cells[6].AddParagraph("Posted:");
                postedDateCell.Format.Font.Size = 9;
                postedDateCell.Format.SpaceBefore = Unit.FromMillimeter(2);
            }

            // The event name spans cells 0 to 2 and the track spans cells 3 to 5, with the printed
            // time last.
            var eventDetailsRow = finalReportFooter.AddRow();
            eventDetailsRow.Cells[0].AddParagraph(evt.Name);
            eventDetailsRow.Cells[0].MergeRight = 2;
            eventDetailsRow.Cells[3].MergeRight = 2;
            eventDetailsRow.Cells[3].AddParagraph("Track: " + session.TrackName);
            var printedDateTime = DateTime.Now;
            eventDetailsRow.Cells[6].AddParagraph("Printed: " + printedDateTime.FullDate()).Format.Alignment = ParagraphAlignment.Right;

            var admReportRow2 = finalReportFooter.AddRow();
            admReportRow2.Height = Unit.FromCentimeter(1.6);
            // The footer image spans the first six columns; the logo takes the seventh.
            admReportRow2.Cells[0].MergeRight = 5;

            AddFooterImage(evt, admReportRow2.Cells[0]);
            AddPrivenexLogo(admReportRow2.Cells[6]);

            // Row 1 is the officials row when one was added, otherwise the event row; when
            // officials are present, the event row at index 2 also gets a bottom line.
            finalReportFooter.SetEdge(0, 1, 7, 1, Edge.Top | Edge.Bottom, BorderStyle.Single, 0.5, HRColour);
            if (hasOwnerDriver)
            {
                finalReportFooter.SetEdge(0, 2, 7, 1, Edge.Bottom, BorderStyle.Single, 0.5, HRColour);
            }
        }
        /// <summary>
        /// Landscape footer with two columns of 24.2 and 3.5 cm, matching the 27.7 cm usable width:
        /// first the event name and printed time, then the footer image and the logo.
        /// </summary>
        protected void SetupLandscapeFooter(Section resultsSection, string eventName, string footerImage)
        {
            var finalReportFooter = resultsSection.Footers.Primary.AddTable();
            // Centres the table between the margins.
            finalReportFooter.Rows.Alignment = RowAlignment.Center;
            finalReportFooter.Format.Font.Size = 8;
            finalReportFooter.LeftPadding = Unit.Zero;
            finalReportFooter.RightPadding = Unit.Zero;
            finalReportFooter.BottomPadding = Unit.Zero;

            finalReportFooter.AddColumn(Unit.FromCentimeter(24.2));
            finalReportFooter.AddColumn(Unit.FromCentimeter(3.5)); //printed date

            var printReportRow0 = finalReportFooter.AddRow();
            printReportRow0.Cells[0].AddParagraph(eventName);
            var printedDateTime = DateTime.Now;
            printReportRow0.Cells[1].AddParagraph("Printed: " + printedDateTime.FullDate()).Format.Alignment = ParagraphAlignment.Right;

            var printReportRow1 = finalReportFooter.AddRow();
            printReportRow1.Height = Unit.FromCentimeter(1.6);

            AddFooterImage(footerImage, printReportRow1.Cells[0]);
            AddPrivenexLogo(printReportRow1.Cells[1]);

            finalReportFooter.SetEdge(0, 0, 2, 1, Edge.Top, BorderStyle.Single, 0.5, HRColour);
            finalReportFooter.SetEdge(0, 1, 2, 1, Edge.Top, BorderStyle.Single, 0.5, HRColour);

        }

        protected static void AddFooterImage(Event evt, Cell cell)
        {
            AddFooterImage(evt.GetEventReportFooterImage(), cell);
        }
        protected static void AddFooterImage(Promoter promoter, Cell cell)
        {
            AddFooterImage(promoter.ReportFooterImage, cell);
        }
        /// <summary>
        /// Adds the footer image only when the resolved file exists; otherwise the cell is left
        /// unchanged. The image is offset 1 mm down, and the cell is given 1 mm of space before.
        /// </summary>
        private static void AddFooterImage(string footerImageFilename, Cell cell)
        {
            var footerImagePath = PrivenexFolders.GetImageFilePath(footerImageFilename);
            if (!string.IsNullOrWhiteSpace(footerImagePath) && File.Exists(footerImagePath))
            {
                cell.Format.SpaceBefore = Unit.FromMillimeter(1);
                var image = cell.AddImage(footerImagePath);
                image.Height = FooterImageHeight;
                image.Width = FooterImageWidth;
                image.LockAspectRatio = true;
                image.RelativeVertical = RelativeVertical.Line;
                image.RelativeHorizontal = RelativeHorizontal.Margin;
                image.Top = Unit.FromMillimeter(1);
                image.Left = ShapePosition.Left;
            }
        }

        /// <summary>
        /// Adds the logo from a relative path, 3.5 cm wide to match the last footer column,
        /// right-aligned and 3 mm down.
        /// </summary>
        protected static void AddPrivenexLogo(Cell cell)
        {
            var privenexLogo = cell.AddImage(@"Images\PrivenexReportLogo_small.png");
            privenexLogo.Width = "3.5cm";
            privenexLogo.LockAspectRatio = true;
            privenexLogo.RelativeVertical = RelativeVertical.Line;
            privenexLogo.RelativeHorizontal = RelativeHorizontal.Margin;
            privenexLogo.Top = Unit.FromMillimeter(3);
            privenexLogo.Left = ShapePosition.Right;
        }

        /// <summary>
        /// Returns the row at rowIx, first appending empty rows until the table has one. Example: a
        /// table with 2 rows and rowIx 4 gains rows 2, 3 and 4.
        /// </summary>
        protected Row GetRow(Table tbl, int rowIx)
        {
            while (tbl.Rows.Count <= rowIx)
            {
                tbl.AddRow();
            }
            return tbl.Rows[rowIx];
        }

        /// <summary>
        /// Draws a thin 0.25 pt separator on the cell's left edge; SetRightBorder does the same on
        /// the right edge.
        /// </summary>
        protected void SetLeftBorder(Cell cell)
        {
            cell.Borders.Left.Color = TableSeparatorColour;
            cell.Borders.Left.Width = 0.25;
            cell.Borders.Left.Style = BorderStyle.Single;
        }

        protected void SetRightBorder(Cell cell)
        {
            cell.Borders.Right.Color = TableSeparatorColour;
            cell.Borders.Right.Width = 0.25;
            cell.Borders.Right.Style = BorderStyle.Single;
        }

        /// <summary>
        /// Marks novices: "B" becomes "B-N" and a blank subclass becomes just "N"; other
        /// competitors get their subclass unchanged, which may be blank.
        /// </summary>
        protected string FormatSubClass(Competitor competitor)
        {
            if (competitor.IsNovice)
            {
                if (!string.IsNullOrWhiteSpace(competitor.SubClass))
                    return $"{competitor.SubClass}-N";
                return "N";
            }
            return competitor.SubClass;
        }

        /// <summary>
        /// Picks a font size that shrinks as the row count grows: under 20 rows gives 18, 20 to 25
        /// gives 16, 26 to 32 gives 12, and 33 or more gives 11. With scaling disabled it is always
        /// 11.
        /// </summary>
        protected int GetFontSize(int rowcount, bool disableFontScaling)
        {
            if (disableFontScaling)
                return 11;

            if (rowcount >= 20)
            {
                if (rowcount >= 26)
                {
                    if (rowcount >= 33)
                    {
                        return 11;
                    }
                    return 12;
                }
                return 16;
            }
            return 18;
        }
    }
}
