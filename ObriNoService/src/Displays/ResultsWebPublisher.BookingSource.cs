/*
 * Declares the private booking-source enumeration nested in ResultsWebPublisher, with None as the
 * zero default and three further members.
 */
using System.Reactive.Disposables;
using ObriNo.Core.Data;
using ObriNo.Core.Extensions;
using ObriNo.Core.Infrastructure.Logging;
using ObriNo.Core.Model;
using NHibernate;
using NHibernate.Transform;
using Microsoft.CSharp.RuntimeBinder;

namespace ObriNoService.Displays
{
    public partial class ResultsWebPublisher : IResultsWebPublisher
    {
        enum BookingSource
        {
            None = 0,
            Jalnotia,
            Ams,
            Other
        }
    }
}
