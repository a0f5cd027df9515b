using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace ObriNo.UI.Controls
{
	/// <summary>
	/// Takes care of generating drawing information for building a Pie Chart.
	/// </summary>
	internal class PieLayoutManager
	{
		private PieChart pieChart;

		internal PieLayoutManager(PieChart targetPieChart)
		{
			if (targetPieChart == null)
			{
				throw new ArgumentNullException("targetPieChart");
			}

			pieChart = targetPieChart;
		}

		/// <summary>
		/// Lays out the Pie Chart
		/// </summary>
		internal void LayoutChart()
		{
			//sanity check - make sure the pieSegment so not total to > 100%, otherwise 
			//some crazy stuff will happen!
			if (Math.Abs(pieChart.Segments.TotalDegrees) > 360.1)
				throw new InvalidOperationException("Total Degrees for PieChart cannot be greater than 360°");

			//clear any existing segments
			pieChart.Children.Clear();

			// Angles are in degrees measured clockwise from the positive X axis (screen Y points
			// down), so -90 puts the first segment's start at twelve o'clock.
			double segmentStart = -90;

			foreach (var segment in pieChart.Segments)
			{
				// Each segment starts where the previous one ended, so segments are laid out in
				// collection order going clockwise.
				var segmentEnd = NextSegmentEnd(segmentStart, segment);

				LayoutSegment(segmentStart, segmentEnd, segment);

				segmentStart = segmentEnd;
			}
		}

		// Add a few degrees (up to 360) to always go clockwise
		private double NextSegmentEnd(double startAngle, PieSegment segment)
		{
			// Degrees comes straight from the segment, so a negative value set directly on Degrees
			// would sweep backwards.
			var segmentEnd = segment.Degrees;

			segmentEnd = startAngle + segmentEnd;

			// Don't make a complete wheel to avoid drawing issues when between 2 neightouring segments a gap is created with the very next segment
			segmentEnd = Math.Min(segmentEnd, 269.999);
			// The clamp at 269.999 is the -90 start plus 359.999, so a full 100% share stops just
			// short of a closed circle; e.g. a single 360° segment ends at 269.999 instead of 270.
			return segmentEnd;
		}

		/// <summary>
		/// Lays out the specified pieSegment
		/// </summary>
		/// <param name="segment">The segment to lay out.</param>
		private void LayoutSegment(double startAngle, double endAngle, PieSegment segment)
		{
			if (segment == null)
				throw new ArgumentNullException("segment");

			var externalRadius = pieChart.Radius; // external radius
			// A GapScale of zero falls back to a hole a quarter of the outer radius; otherwise
			// GapScale is taken as the fraction of the outer radius.
			var internalRadius = externalRadius * (pieChart.GapScale == 0 ? 0.25 : pieChart.GapScale); // internal radius

			// External Radius Starting Point
			var externalRadiusStartingPoint = GetCircumferencePoint(startAngle, externalRadius);

			// Internal Radius Starting Point
			var internalRadiusStartingPoint = pieChart.IsDoughnut ? GetCircumferencePoint(startAngle, internalRadius) : pieChart.Center;

			// Internal Radius Ending Point
			var internalRadiusEndingPoint = GetCircumferencePoint(endAngle, internalRadius);

			// External Radius Ending Point
			var externalRadiusEndingPoint = GetCircumferencePoint(endAngle, externalRadius);

			// An arc sweeping more than half the circle must be flagged large, otherwise WPF draws
			// the shorter arc between the same two points.
			var isLargeArc = (Math.Abs(endAngle - startAngle) > 180);

			//segment's collection of 'visual instructions' (path segments)
			var pathSegments = new PathSegmentCollection();

			//create segment painting instructions                  
			pathSegments.Add(new LineSegment { Point = internalRadiusStartingPoint });

			// For a plain pie the inner start point is the chart center and no inner arc is drawn,
			// so the shape is a wedge from the center.
			if (pieChart.IsDoughnut)
			{
				pathSegments.Add(new ArcSegment
				{
					Size = new Size(internalRadius, internalRadius),
					Point = internalRadiusEndingPoint,
					SweepDirection = SweepDirection.Clockwise,
					IsLargeArc = isLargeArc
				});
			}

			pathSegments.Add(new LineSegment { Point = externalRadiusEndingPoint });
			// The outer arc runs counterclockwise because the figure is traced back from the end
			// angle to the start point.
			pathSegments.Add(new ArcSegment
			{
				Size = new Size(externalRadius, externalRadius),
				Point = externalRadiusStartingPoint,
				SweepDirection = SweepDirection.Counterclockwise,
				IsLargeArc = isLargeArc,
			});

			var segmentPath = new Path()
			{
				StrokeLineJoin = PenLineJoin.Round,
				Stroke = pieChart.Stroke,
				StrokeThickness = pieChart.StrokeThickness,
				Data = new PathGeometry
				{
					Figures = new PathFigureCollection
					{
						new PathFigure
						{
							// Closing the figure adds the edge from the outer start point back to
							// the inner start, completing the segment outline.
							IsClosed = true,
							StartPoint = externalRadiusStartingPoint,
							Segments = pathSegments
						}
					}
				}
			};

			//fill colour
			segmentPath.Fill = segment.Foreground;

			//add labels for Pie Segment.
			var segmentLabel = new TextBlock()
			{
				Text = string.Format("{0:0.##}%", segment.Percentage),
				FontSize = pieChart.FontSize,
				Visibility = pieChart.LabelVisibility,
				Foreground = pieChart.LabelStroke
			};

			var segmentCenterAngle = startAngle + ((endAngle - startAngle) / 2);
			// Labels sit on the bisecting angle at 65% of the radius inside or 125% outside; e.g.
			// radius 100 gives 65 or 125 from the center.
			var innerMarginRelativeRadius = pieChart.Radius * 0.65; //65% of the radius is good for 'internal' labels
			var outerMarginRelativeRadius = pieChart.Radius * 1.25; //125% of the radius is good for 'external' labels

			var radius = pieChart.LabelLocation == Location.Inside
								? innerMarginRelativeRadius
								: outerMarginRelativeRadius;

			var labelCenter = GetCircumferencePoint(segmentCenterAngle, radius); //set where the label is located

			//set label's offset
			segmentLabel.SetValue(Canvas.LeftProperty, labelCenter.X - (segmentLabel.ActualWidth / 2));
			// The label has not been measured yet, so ActualWidth and ActualHeight are still zero
			// here and the label's top-left corner, not its center, lands on labelCenter.
			segmentLabel.SetValue(Canvas.TopProperty, labelCenter.Y - (segmentLabel.ActualHeight / 2));

			segmentPath.MouseEnter += delegate
			{
				// IsAnimating stops a new hover from starting a second storyboard while one is
				// running.
				if (!segment.IsAnimating)
				{
					segment.IsAnimating = true;

					// A point 20 units out along the segment's bisector, taken relative to the
					// center, gives the outward nudge vector.
					var segmentCenterPoint = GetCircumferencePoint(segmentCenterAngle, 20);

					var pieCenterPoint = new Point(segmentCenterPoint.X - pieChart.Center.X, segmentCenterPoint.Y - pieChart.Center.Y);

					var offx = new TranslateTransform();

					segmentPath.RenderTransform = offx;
					// Path and label share one transform so the label moves together with its
					// segment.
					segmentLabel.RenderTransform = offx;

					// The nudge is reached at 0.3 s and held until 3 s; FillBehavior.Stop then
					// snaps both back to their original position.
					var duration = new Duration(TimeSpan.FromSeconds(3));

					var xAnimation = new DoubleAnimationUsingKeyFrames();
					xAnimation.KeyFrames.Add(new LinearDoubleKeyFrame()
					{
						KeyTime = TimeSpan.FromSeconds(0.3),
						Value = pieCenterPoint.X,
					});
					xAnimation.Duration = duration;

					var yAnimation = new DoubleAnimationUsingKeyFrames();
					yAnimation.KeyFrames.Add(new LinearDoubleKeyFrame()
					{
						KeyTime = TimeSpan.FromSeconds(0.3),
						Value = pieCenterPoint.Y,
					});
					yAnimation.Duration = duration;

					var storyboard = new Storyboard { FillBehavior = FillBehavior.Stop, Children = { xAnimation, yAnimation } };

					Storyboard.SetTarget(xAnimation, offx);
					Storyboard.SetTarget(yAnimation, offx);
					Storyboard.SetTargetProperty(xAnimation, new PropertyPath("(TranslateTransform.X)"));
					Storyboard.SetTargetProperty(yAnimation, new PropertyPath("(TranslateTransform.Y)"));

					// Clearing the flag only on completion means the segment can be nudged again
					// after the full 3 s.
					storyboard.Completed += (o, e) =>
					{
						segment.IsAnimating = false;
					};

					storyboard.Begin();
				}
			};

			pieChart.Children.Add(segmentPath);
			// Children were cleared at the start of LayoutChart, so each layout pass rebuilds
			// every path and label.
			pieChart.Children.Add(segmentLabel);
		}

		/// <summary>
		/// Gets a point an angle and radius from the chart's center
		/// </summary>
		/// <param name="angle">The angle from the horizental to the point.</param>
		/// <param name="radius">The radius, or distance from the center.</param>
		private Point GetCircumferencePoint(double angle, double radius)
		{
			//convert the angle to radians
			var theta = 0.017453292519943295 * angle;

			//use polar co-ordinates to find the end point
			var x = pieChart.Center.X + (radius * Math.Cos(theta));
			// With screen Y pointing down, adding the sine moves the point down for positive
			// angles, which makes increasing angles run clockwise.
			var y = pieChart.Center.Y + (radius * Math.Sin(theta));

			return new Point(x, y);
		}
	}
}
