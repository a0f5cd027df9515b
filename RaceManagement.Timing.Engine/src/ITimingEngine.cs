/*
 * Declares the timing engine's lifecycle contract, so callers can start and stop an engine through
 * this interface without depending on the concrete TimingEngine class.
 */
using ObriNo.Core.Model;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Disposables;
using NHibernate;
using NHibernate.Criterion;
using RaceManagement.Core.Model;
using RaceManagement.Core.Messages;
using RaceManagement.Core.Data;
using ObriNo.Core;
using ObriNo.Core.Enums;
using RaceManagement.Core;
using System.Collections.Concurrent;
using Maintenance = RaceManagement.Core.Model.Maintenance;
using SafetyLights = RaceManagement.Timing.Engine.SafetyLights;
using System.Reactive.Concurrency;
using NHibernate.Linq;
using System.Runtime.Serialization.Formatters.Binary;

namespace RaceManagement.Timing.Engine
{
    public partial interface ITimingEngine
    {
        void Start();
        void Stop();
    }
}
