/*
 * Provides a pie chart control in which every registered property shares one change callback, so
 * changing the segments, doughnut mode, gap, strokes or label settings triggers a new layout.
 * FontSize is taken over from TextElement without that callback. Replacing the Segments list moves
 * the CollectionChanged handler from the old list to the new one, so adding or removing segments
 * also triggers a layout. The drawing itself is done by a PieLayoutManager built fresh for each
 * layout, and layout is skipped while the control has no size or no segment list.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ObriNo.UI.Controls
{
    /// <summary>
    /// Draws its segments as a pie, or a doughnut, centred in the control; it is laid out again
    /// when the segments or its size change.
    /// </summary>
    public class PieChart : Canvas
    {
        /// <summary>
        /// The metadata default is null, but the constructor replaces it with an empty list at
        /// once.
        /// </summary>
        public static readonly DependencyProperty SegmentsProperty =
            DependencyProperty.Register(nameof(Segments), typeof(PieSegmentList), typeof(PieChart), new PropertyMetadata(null, OnLayoutPropertyChanged));

        public static readonly DependencyProperty IsDoughnutProperty =
            DependencyProperty.Register(nameof(IsDoughnut), typeof(bool), typeof(PieChart), new PropertyMetadata(false, OnLayoutPropertyChanged));

        public static readonly DependencyProperty GapScaleProperty =
            DependencyProperty.Register(nameof(GapScale), typeof(double), typeof(PieChart), new PropertyMetadata(0.25, OnLayoutPropertyChanged));

        public static readonly DependencyProperty StrokeProperty =
            DependencyProperty.Register(nameof(Stroke), typeof(Brush), typeof(PieChart), new PropertyMetadata(Brushes.White, OnLayoutPropertyChanged));

        public static readonly DependencyProperty StrokeThicknessProperty =
            DependencyProperty.Register(nameof(StrokeThickness), typeof(double), typeof(PieChart), new PropertyMetadata(1.0, OnLayoutPropertyChanged));

        /// <summary>
        /// AddOwner inherits TextElement's font size metadata with no change callback here, so a
        /// font size change alone does not lay the chart out again.
        /// </summary>
        public static readonly DependencyProperty FontSizeProperty =
            System.Windows.Documents.TextElement.FontSizeProperty.AddOwner(typeof(PieChart));

        public static readonly DependencyProperty LabelVisibilityProperty =
            DependencyProperty.Register(nameof(LabelVisibility), typeof(Visibility), typeof(PieChart), new PropertyMetadata(Visibility.Visible, OnLayoutPropertyChanged));

        public static readonly DependencyProperty LabelStrokeProperty =
            DependencyProperty.Register(nameof(LabelStroke), typeof(Brush), typeof(PieChart), new PropertyMetadata(Brushes.Black, OnLayoutPropertyChanged));

        public static readonly DependencyProperty LabelLocationProperty =
            DependencyProperty.Register(nameof(LabelLocation), typeof(Location), typeof(PieChart), new PropertyMetadata(Location.Inside, OnLayoutPropertyChanged));

        public PieChart()
        {
            // Assigning Segments goes through OnLayoutPropertyChanged, which hooks the list's
            // CollectionChanged; the layout call it makes returns early because the control has no
            // size yet.
            Segments = new PieSegmentList();
            // A new layout on every resize keeps Radius and Center in step with the actual size.
            SizeChanged += (s, e) => LayoutChart();
        }

        public PieSegmentList Segments
        {
            get => (PieSegmentList)GetValue(SegmentsProperty);
            set => SetValue(SegmentsProperty, value);
        }

        public bool IsDoughnut
        {
            get => (bool)GetValue(IsDoughnutProperty);
            set => SetValue(IsDoughnutProperty, value);
        }

        public double GapScale
        {
            get => (double)GetValue(GapScaleProperty);
            set => SetValue(GapScaleProperty, value);
        }

        public Brush Stroke
        {
            get => (Brush)GetValue(StrokeProperty);
            set => SetValue(StrokeProperty, value);
        }

        public double StrokeThickness
        {
            get => (double)GetValue(StrokeThicknessProperty);
            set => SetValue(StrokeThicknessProperty, value);
        }

        public double FontSize
        {
            get => (double)GetValue(FontSizeProperty);
            set => SetValue(FontSizeProperty, value);
        }

        public Visibility LabelVisibility
        {
            get => (Visibility)GetValue(LabelVisibilityProperty);
            set => SetValue(LabelVisibilityProperty, value);
        }

        public Brush LabelStroke
        {
            get => (Brush)GetValue(LabelStrokeProperty);
            set => SetValue(LabelStrokeProperty, value);
        }

        public Location LabelLocation
        {
            get => (Location)GetValue(LabelLocationProperty);
            set => SetValue(LabelLocationProperty, value);
        }

        /// <summary>
        /// The pie fills the smaller side of the control, less room for outside labels.
        /// </summary>
        public double Radius => System.Math.Max(0, System.Math.Min(ActualWidth, ActualHeight) / (LabelLocation == Location.Outside ? 2.6 : 2));

        /// <summary>
        /// The middle of the control's actual size; a 200 by 100 control gives (100, 50).
        /// </summary>
        public Point Center => new Point(ActualWidth / 2, ActualHeight / 2);

        /// <summary>
        /// WPF only calls this when a value actually changes, so setting a property to its current
        /// value does not trigger a layout.
        /// </summary>
        private static void OnLayoutPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var chart = (PieChart)d;
            // Only a Segments change needs the event handlers re-wired; other properties just lay
            // out again.
            if (e.Property == SegmentsProperty)
            {
                if (e.OldValue is PieSegmentList oldSegments)
                {
                    // Detaching keeps a discarded list from still triggering layouts of this
                    // chart.
                    oldSegments.CollectionChanged -= chart.OnSegmentsChanged;
                }

                if (e.NewValue is PieSegmentList newSegments)
                {
                    newSegments.CollectionChanged += chart.OnSegmentsChanged;
                }
            }

            chart.LayoutChart();
        }

        private void OnSegmentsChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            LayoutChart();
        }

        private void LayoutChart()
        {
            // Before the first layout pass, or with Segments set to null, there is nothing to
            // draw, so the call returns.
            if (Segments == null || ActualWidth <= 0 || ActualHeight <= 0)
            {
                return;
            }

            new PieLayoutManager(this).LayoutChart();
        }
    }
}
