/*
 * An observable list of pie slices that also reports their summed sweep in degrees.
 */
using System.Collections.ObjectModel;
using System.Linq;

namespace ObriNo.UI.Controls
{
	public class PieSegmentList : ObservableCollection<PieSegment>
	{
		public double TotalDegrees
		{
			get { return (from pieSegment in this select pieSegment.Degrees).Sum(); }
		}
	}
}
