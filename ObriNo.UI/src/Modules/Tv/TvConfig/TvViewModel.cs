/*
 * One TV device as shown in the configuration list: its identity, host details, screen settings,
 * last contact time and assigned playlist.
 */
using ObriNo.Core.UI.Infrastructure;
using System;

namespace ObriNo.UI.Modules.Tv.TvConfig
{
	public class TvViewModel : NotifyObject
	{
		#region Fields

		private bool _configured;

		private bool _selected;

		private int _playlistId;

		private string _playlistName;

		#endregion

		#region Properties

		public int Id
		{
			get; set;
		}

		public string IpAddress
		{
			get; set;
		}

		public string MacAddress
		{
			get; set;
		}

		public string ScreenId
		{
			get; set;
		}

		public string Hostname
		{
			get; set;
		}

		public string FormattedHostName
		{
			get; set;
		}

		public string FriendlyName
		{
			get; set;
		}

		public Int32? ScreenWidth
		{
			get; set;
		}

		public Int32? ScreenHeight
		{
			get; set;
		}

		public Boolean ShowBorder
		{
			get; set;
		}

		public DateTime LastSeen
		{
			get; set;
		}

		/// <summary>
		/// Only Selected, PlaylistId, PlaylistName and Configured raise change notifications; the
		/// auto-properties above do not, so bound views do not see later changes to them.
		/// </summary>
		public Boolean Selected
		{
			get { return _selected; }
			set { Set(ref _selected, value); }
		}

		public Int32 PlaylistId
		{
			get { return _playlistId; }
			set { Set(ref _playlistId, value); }
		}

		public String PlaylistName
		{
			get { return _playlistName; }
			set { Set(ref _playlistName, value); }
		}

		public Boolean Configured
		{
			get { return _configured; }
			set { Set(ref _configured, value); }
		}

		#endregion
	}
}
