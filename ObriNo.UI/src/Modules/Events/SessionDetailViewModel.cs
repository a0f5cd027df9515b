/*
 * Holds one session row of an event's session list for editing. Only the name, duration, chosen
 * session type and chosen track raise change notification when set. The other properties, the
 * option lists among them, raise none when reassigned, so a bound view does not see later changes
 * to them.
 */
using System.Collections.Generic;
using ObriNo.Core.UI.Infrastructure;
using ObriNoService.Contracts.Dto;

namespace ObriNo.UI.Modules.Events
{
    /// <summary>
    /// One session of an event in the sessions list, with the session types, tracks and point
    /// schemes it can be given.
    /// </summary>
    public class SessionDetailViewModel : NotifyObject
    {
        private string _sessionName;
        private SessionTypeInfo _selectedSessionType;
        private TrackInfo _selectedTrack;
        private string _duration;

        public int SessionId { get; set; }

        public int Number { get; set; }

        public string SessionName
        {
            get => _sessionName;
            set => Set(ref _sessionName, value);
        }

        public string SessionTypeName { get; set; }

        public string SessionTypeCode { get; set; }

        public string Duration
        {
            get => _duration;
            set => Set(ref _duration, value);
        }

        /// <summary>
        /// These are the choices offered for SelectedSessionType, but nothing here checks that the
        /// selection is one of them.
        /// </summary>
        public IEnumerable<SessionTypeInfo> SessionTypes { get; set; }

        public SessionTypeInfo SelectedSessionType
        {
            get => _selectedSessionType;
            set => Set(ref _selectedSessionType, value);
        }

        public IEnumerable<TrackInfo> Tracks { get; set; }

        public TrackInfo SelectedTrack
        {
            get => _selectedTrack;
            set => Set(ref _selectedTrack, value);
        }

        /// <summary>
        /// Unlike the session types and tracks, the point schemes have no matching selected-item
        /// property in this class.
        /// </summary>
        public IEnumerable<PointSchemeInfo> PointSchemes { get; set; }
    }
}
