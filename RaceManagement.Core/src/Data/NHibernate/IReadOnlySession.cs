using System;

namespace RaceManagement.Core.Data.NHibernate
{
    /// <summary>
    /// A session for reading only: entities it loads are read-only and it never flushes, so
    /// nothing read through it is written back. Dispose closes it.
    /// </summary>
    public interface IReadOnlySession : INhSession, IDisposable
    {
    }
}
