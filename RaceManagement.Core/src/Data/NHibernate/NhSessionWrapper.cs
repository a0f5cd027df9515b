/*
 * Adapts an NHibernate ISession to INhSession by passing each member straight to the wrapped
 * session. No state is added and no call is altered, so shared query code behaves exactly as it
 * would on the session itself.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using NHibernate;
using NHibernate.Engine;
using NHibernate.Linq;

namespace RaceManagement.Core.Data.NHibernate
{
    /// <summary>
    /// Lets an open ISession be used where an INhSession is expected; the session stays the
    /// caller's to close.
    /// </summary>
    public class NhSessionWrapper : INhSession
    {
        private readonly ISession _session;

        /// <summary>
        /// There is no null check, so a null session only shows up at the first forwarded call, as
        /// a NullReferenceException.
        /// </summary>
        public NhSessionWrapper(ISession session)
        {
            _session = session;
        }

        public IQueryable<T> Query<T>() => _session.Query<T>();

        public IQueryOver<T, T> QueryOver<T>() where T : class => _session.QueryOver<T>();

        public IQueryOver<T, T> QueryOver<T>(Expression<Func<T>> alias) where T : class => _session.QueryOver(alias);

        public T Get<T>(object id) => _session.Get<T>(id);

        public T Load<T>(object id) => _session.Load<T>(id);

        public ISQLQuery CreateSQLQuery(string queryString) => _session.CreateSQLQuery(queryString);

        public ISessionImplementor GetSessionImplementation() => _session.GetSessionImplementation();

        /// <summary>
        /// The transaction comes from the wrapped session as it is, with whatever flush mode and
        /// read-only setting that session already has.
        /// </summary>
        public ITransaction BeginTransaction() => _session.BeginTransaction();
    }
}
