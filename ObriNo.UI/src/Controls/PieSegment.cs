/*
 * One pie slice: its sweep in degrees, fill brush and hover-animation flag, with Percentage
 * derived from Degrees.
 */
using System.Windows.Media;

namespace ObriNo.UI.Controls
{
	public class PieSegment
	{
		public double Percentage
		{
			get
			{
				return this.Degrees / 360 * 100;
			}
			set
			{
				// Example: 25 and -25 both store 90 degrees.
				this.Degrees = 360 * (System.Math.Abs(value) / 100); //prevent negative percentage values
			}
		}

		public double Degrees { get; set; }

		public Brush Foreground { get; set; }

		public bool IsAnimating { get; set; }
	}
}
