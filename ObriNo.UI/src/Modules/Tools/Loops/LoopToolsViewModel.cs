/*
 * Drives the loop analysis tab: it loads passings for a date range from the timing service, lists
 * the loops that have any, and charts one loop's signal and noise over time with OxyPlot. Load
 * raises _isLoading around the service call to drive CanAnalyse. It replaces Loops only when some
 * loop has passings, then selects the first of them. ViewChart builds a new PlotModel on each
 * call. The model holds a noise line and a signal scatter whose colours come from a range colour
 * axis. Each point carries a colour value and a source label from PassingScatterPoint.
 * StatusMessage pairs status text with a severity for display.
 */
using System;
using System.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using ObriNo.Core.Enums;
using ObriNo.UI.Infrastructure;
using ObriNoService.Client;
using ObriNoService.Contracts.Command.Analysis;
using ObriNoService.Contracts.Dto.Analysis;
using Caliburn.Micro;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;

namespace ObriNo.UI.Modules.Tools.Loops
{
    public class LoopToolsViewModel : ScreenEx, IToolsViewModel
    {
        private readonly ITimingServiceClient _timingServiceClient;

        private DateTime _fromDate;
        private DateTime _toDate;

        private StatusMessage _message;
        private bool _isLoading;

        private PassingAnalysisLoop _selectedLoop;

        private bool _showChart;
        private PlotModel _plotModel;

        public LoopToolsViewModel(ITimingServiceClient timingServiceClient)
        {
            _timingServiceClient = timingServiceClient;
            _isLoading = false;
            Loops = new BindableCollection<PassingAnalysisLoop>();

            DisplayName = "Loop analysis";

            PlotController = new PlotController();
            
            // Removes the default left-click binding and shows the tracker on hover, snapped to
            // the nearest point.
            PlotController.UnbindMouseDown(OxyMouseButton.Left);
            PlotController.BindMouseEnter(PlotCommands.HoverSnapTrack);

            // The default range runs from midnight today up to the moment the view model is
            // created.
            FromDate = DateTime.Today;
            ToDate = DateTime.Now;
        }

        public int Order => 20;
        public bool Show => true;
        /// <summary>
        /// Show is fixed at true, so this subject is never fed and visibility never changes.
        /// </summary>
        public IObservable<bool> VisibilityChanged => new Subject<bool>();

        public StatusMessage Message
        {
            get => _message;
            set => Set(ref _message, value);
        }

        public DateTime FromDate
        {
            get => _fromDate;
            set => Set(ref _fromDate, value);
        }

        public DateTime ToDate
        {
            get => _toDate;
            set => Set(ref _toDate, value);
        }

        public PlotModel PlotModel
        {
            get => _plotModel;
            set => Set(ref _plotModel, value);
        }

        public PlotController PlotController { get; }

        public bool ShowChart
        {
            get => _showChart;
            set => Set(ref _showChart, value);
        }

        public IObservableCollection<PassingAnalysisLoop> Loops { get; }

        public PassingAnalysisLoop SelectedLoop
        {
            get => _selectedLoop;
            set
            {
                // CanViewChart is re-announced on every assignment, so the guard follows the
                // selection, including a switch to null.
                Set(ref _selectedLoop, value);
                NotifyOfPropertyChange(nameof(CanViewChart));
            }
        }

        /// <summary>
        /// _isLoading is a plain field, so every change to it must be followed by a manual
        /// notification, as Load does.
        /// </summary>
        public bool CanAnalyse => !_isLoading;

        public async Task Load()
        {
            ShowChart = false;
            _isLoading = true;
            NotifyOfPropertyChange(nameof(CanAnalyse));
            try
            {
                Message = new StatusMessage("Loading loop data", MessageSeverity.Info);
                var result = await _timingServiceClient.Analysis.GetPassingAnalysis(FromDate, ToDate);
                if (!result.Success)
                {
                    Message = new StatusMessage("Unable to get loop data: " + result.Error, MessageSeverity.Warning);
                    return;
                }

                // All returns true for an empty list, so no loops at all also gives this warning.
                // In both early returns, the previous Loops list and selection stay as they were.
                if (result.Loops.All(l => l.Passings.Length == 0))
                {
                    Message = new StatusMessage("No data found for selected dates", MessageSeverity.Warning);
                    return;
                }

                Loops.Clear();

                // Only loops with passings are listed, so SelectedLoop is either null or a loop
                // with at least one passing.
                Loops.AddRange(result.Loops.Where(l => l.Passings.Length > 0));
                SelectedLoop = Loops.FirstOrDefault();
                Message = null;
            }
            catch (Exception e)
            {
                Message = new StatusMessage("Unable to get loop data: " + e.Message, MessageSeverity.Warning);
            }
            finally
            {
                _isLoading = false;
                NotifyOfPropertyChange(nameof(CanAnalyse));
            }
        }

        public bool CanViewChart => SelectedLoop != null;
        
        public void ViewChart()
        {
            // Relies on the Caliburn CanViewChart guard to keep the selection non-null when this
            // runs.
            var loop = SelectedLoop;
            var colorAxis = new RangeColorAxis
            {
                Position = AxisPosition.None,
                Key = "customColors",
            };

            // Each band covers one value that MapColour returns: 0, 0.1, 0.2, 0.3 and 0.4 each
            // fall inside exactly one band. For example, 0.3 lands in the gray band.
            colorAxis.AddRange(0, 0.1, OxyColors.DarkOrange);
            colorAxis.AddRange(0.1, 0.2, OxyColor.FromUInt32(0xFFFFDC14));
            colorAxis.AddRange(0.2, 0.3, OxyColors.Blue);
            colorAxis.AddRange(0.3, 0.4, OxyColors.Gray);
            colorAxis.AddRange(0.4, 0.5, OxyColors.Red);

            // {2} and {4} are the point's X and Y in OxyPlot tracker syntax, and each name in
            // braces reads that property from the hovered PassingScatterPoint.
            var scatterSeries = new ScatterSeries
            {
                Title = "Signal",
                MarkerType = MarkerType.Triangle,
                TrackerFormatString = $"Time: {{2}}\nSignal: {{4}}\nTx: {{{nameof(PassingScatterPoint.TxNumber)}}} [{{{nameof(PassingScatterPoint.Source)}}}, Noise: {{{nameof(PassingScatterPoint.Noise)}}}]\nHits: {{{nameof(PassingScatterPoint.Hits)}}}",
                ColorAxisKey = "customColors",
            };
            
            var noiseSeries = new LineSeries
            {
                MarkerType = MarkerType.None,
                TrackerFormatString = "Time: {2}\nNoise: {4}",
                Color = OxyColors.Aquamarine,
            };

            // Load only lists loops with passings, so the loop below runs at least once and
            // replaces these extremes.
            var minDateTime = DateTime.MaxValue;
            var maxDateTime = DateTime.MinValue;
            // Starting at 0 keeps the signal axis anchored at zero even when all signals are
            // small.
            var maxSignal = 0;

            // Time ordering is needed so the noise line is drawn left to right without doubling
            // back.
            foreach (var pass in loop.Passings.OrderBy(p => p.Time))
            {
                if (pass.Time < minDateTime)
                {
                    minDateTime = pass.Time;
                }

                if (pass.Time > maxDateTime)
                {
                    maxDateTime = pass.Time;
                }

                maxSignal = Math.Max(maxSignal, pass.Signal);
                
                scatterSeries.Points.Add(new PassingScatterPoint(pass.Time, pass.Signal, pass.Noise, pass.Hits, pass.TransponderNumber, pass.Source));
                noiseSeries.Points.Add(new DataPoint(DateTimeAxis.ToDouble(pass.Time), pass.Noise));
            }

            var plotModel = new PlotModel
            {
                Title = loop.LoopName + " analysis",
            };
            
            plotModel.Axes.Clear();
            plotModel.Series.Clear();

            plotModel.Axes.Add(colorAxis);
            // Format "t" labels the time axis in short time format.
            plotModel.Axes.Add(new DateTimeAxis
            {
                Position = AxisPosition.Bottom,
                Minimum = DateTimeAxis.ToDouble(minDateTime),
                Maximum = DateTimeAxis.ToDouble(maxDateTime),
                StringFormat = "t"
            });
            plotModel.Axes.Add(new LinearAxis
            {
                Position = AxisPosition.Left,
                Minimum = 0,
                Maximum = maxSignal,
            });

            // Noise is added first, so the signal markers are drawn on top of the line.
            plotModel.Series.Add(noiseSeries);
            plotModel.Series.Add(scatterSeries);

            // Replacing the whole model, rather than changing the old one, raises the change
            // notification the chart binding needs.
            PlotModel = plotModel;

            ShowChart = true;
        }
    }

    public class PassingScatterPoint: ScatterPoint
    {
        /// <summary>
        /// X is the passing time as an axis double and Y is the signal. Size NaN falls back to the
        /// series marker size, and the value feeds the colour axis.
        /// </summary>
        public PassingScatterPoint(DateTime time, double signal, double noise, int hits, int txNumber, PassingSource source) : base(DateTimeAxis.ToDouble(time), signal, double.NaN, MapColour(signal, noise, source))
        {
            TxNumber = txNumber;
            Source = MapSource(source);
            Noise = noise;
            Hits = hits;
        }

        public int TxNumber { get; }
        public string Source { get; }
        public double Noise { get; }
        public int Hits { get; }

        /// <summary>
        /// A pass counts as valid while the signal stays below the noise plus 60. Example: with
        /// noise 40, a signal of 90 gives 0, while a signal of 110 gives 0.3 for Decoder3 sources.
        /// GeneratedRace2driverlink ignores the check and always gives 0.2.
        /// </summary>
        private static double MapColour(double signal, double noise, PassingSource source)
        {
            var delta = 60;

            var validPass = signal < (noise + delta);
            
            switch (source)
            {
                case PassingSource.Decoder3SignalPrimaryTx:
                case PassingSource.Decoder3SignalSecondaryTx:
                case PassingSource.Decoder3DriverProvidedSecondaryTx:
                case PassingSource.Decoder3DriverProvidedPrimaryTx:
                    return validPass ? 0 : 0.3;
                case PassingSource.CustomtronikCustomisation:
                    return validPass ? 0 : 0.4;
                case PassingSource.GeneratedRace2driverlink:
                    return 0.2;
                default:
                    return validPass ? 0 : 0.1;
            }
        }

        /// <summary>
        /// Groups several sources under one label for the tracker, and falls back to the enum name
        /// for any source not listed.
        /// </summary>
        private static string MapSource(PassingSource source)
        {
            switch (source)
            {
                case PassingSource.Decoder1:
                case PassingSource.DecoderDriverProvidedPrimaryTx:
                case PassingSource.DecoderDriverProvidedSecondaryTx:
                case PassingSource.MyLapsDriverProvidedPrimaryTx:
                    return "MyLaps Tranx";
                case PassingSource.Decoder3SignalPrimaryTx:
                case PassingSource.Decoder3SignalSecondaryTx:
                case PassingSource.Decoder3DriverProvidedSecondaryTx:
                case PassingSource.Decoder3DriverProvidedPrimaryTx:
                    return "MyLaps X2";
                case PassingSource.CustomtronikCustomisation:
                    return "MyLaps Rental Kart";
                case PassingSource.GeneratedRace2driverlink:
                    return "TAG/Chronelec";
                default:
                    return source.ToString();
            }
        }
    }
    
    public class StatusMessage
    {
        public StatusMessage(string text, MessageSeverity severity)
        {
            Text = text;
            Severity = severity;
        }

        public string Text { get; set; }
        public MessageSeverity Severity { get; set; }

        /// <summary>
        /// Returning Text lets bindings that show the object directly display just the message.
        /// </summary>
        public override string ToString()
        {
            return Text;
        }
    }
}
