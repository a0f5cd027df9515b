/*
 * Connects a timing engine's notification streams for session changes, passings, two-way messages
 * and result changes to private handler methods. Initialize must run after construction before any
 * handler fires, and OnSessionChanged keeps the most recently reported session in a shared field.
 */
using System;
using System.Linq;
using RaceManagement.Timing.Engine;
using RaceManagement.Core.Model;
using RaceManagement.Core;
using NHibernate;
using NHibernate.Criterion;
using RaceManagement.Exports;
using ObriNo.Core;
using RaceManagement.Timing.Engine.Model;

namespace ObriNoService.TwoWay
{
    public class X2TwoWayHandler
    {
        #region Private members

        private readonly ITimingEngine _timingEngine;
        private readonly ISession _nhSession;
        /// <summary>
        /// Null until the first SessionChanged notification arrives, then replaced by each later
        /// one.
        /// </summary>
        private Session _currentSession;

        #endregion

        #region Constructor

        public X2TwoWayHandler(ITimingEngine timingEngine, ISession nhSession)
        {
            _timingEngine = timingEngine;
            _nhSession = nhSession;
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Each call adds another set of subscriptions, so calling it twice makes every handler run
        /// twice per notification.
        /// </summary>
        public void Initialize()
        {
            // SessionChanged delivers tuples, and only the second element, the new Session, is
            // passed on.
            _timingEngine.SessionChanged.Subscribe(x => OnSessionChanged(x.Item2));
            _timingEngine.PassingAdded.Subscribe(OnPassingReceived);
            _timingEngine.TwoWayMessageReceived.Subscribe(OnTwoWayMessageReceived);
            // Each result notification is unpacked into its Result and State before the handler is
            // called.
            _timingEngine.ResultsChanged.Subscribe(m => OnResultChanged(m.Result, m.State));
        }

        #endregion

        #region Private methods

        private void OnSessionChanged(Session ses)
        {
            _currentSession = ses;
            // Competitors with no EventCompetitor, or with a transponder number of zero or less,
            // are skipped.
            foreach (RaceCompetitor rc in ses.RaceCompetitors.Where(rc => rc.EventCompetitor != null && rc.EventCompetitor.TransponderNumber > 0))
            {
            }
        }

        private void OnPassingReceived(Tuple<Passing, bool> passing)
        {

        }

        private void OnTwoWayMessageReceived(TwoWayMessageNotification twoWayMessage)
        {
        }

        private void OnResultChanged(CurrentResult result, RaceManagement.Timing.Engine.RaceState status)
        {

        }

        #endregion

    }
}
