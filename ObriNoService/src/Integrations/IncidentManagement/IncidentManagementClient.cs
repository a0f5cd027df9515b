using System;
using System.Collections.Generic;
using ObriNo.Core.Infrastructure.Logging;

namespace ObriNoService.Integrations.IncidentManagement
{
    /// <summary>
    /// Keeps the events whose incident decisions are followed. Nothing in the code tells how the
    /// incident management system is reached, so no connection is made: decisions reach timing
    /// only through the incident commands.
    /// </summary>
    public class IncidentManagementClient : IIncidentManagementClient, IDisposable
    {
        private readonly ILogger _logger;
        private readonly HashSet<int> _eventIds = new HashSet<int>();

        public IncidentManagementClient(ILogger logger)
        {
            _logger = logger;
        }

        public void RegisterForIncidentChanges(int eventId)
        {
            lock (_eventIds)
            {
                if (_eventIds.Add(eventId))
                {
                    _logger.Info($"Following incident decisions for event {eventId}");
                }
            }
        }

        public void Dispose()
        {
            lock (_eventIds)
            {
                _eventIds.Clear();
            }
        }
    }
}
