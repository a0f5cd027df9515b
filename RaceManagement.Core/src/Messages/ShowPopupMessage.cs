/*
 * Request to show a popup for a given view-model type and event. It comes with optional named
 * parameters, a callback to run on close and a flag for modal display, and the last two can be set
 * after construction.
 */
using System;
using System.Collections.Generic;

namespace RaceManagement.Core.Messages
{
    public class ShowPopupMessage
    {
        public ShowPopupMessage(Type viewModelType, int eventId, IDictionary<string, object> parameters = null)
        {
            ViewModelType = viewModelType;
            EventId = eventId;
            // A null argument becomes an empty dictionary, so Parameters is never null after
            // construction.
            Parameters = parameters ?? new Dictionary<string, object>();
        }

        public Type ViewModelType { get; private set; }
        public int EventId { get; private set; }
        public IDictionary<string, object> Parameters { get; private set; }
        public Action ClosedCallback { get; set; }
        public bool Modal { get; set; }
    }
}
