/*
 * Opens a dedicated session from the factory when constructed and keeps it for this object's
 * lifetime. Every query member is forwarded to that session, and Dispose closes it. The owner must
 * dispose this object, or the session and its connection stay open.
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
    /// An IReadOnlySession over its own session from the factory, opened read-only with flushing
    /// off.
    /// </summary>
    public class ReadOnlySession : IReadOnlySession
    {
        private readonly ISession _session;

        public ReadOnlySession(ISessionFactory sessionFactory)
        {
            _session = sessionFactory.OpenSession();
            // This is set before any query runs, so every entity loaded afterwards is read-only
            // and skipped by dirty checking.
            _session.DefaultReadOnly = true;
            // With Manual flush, neither queries nor a commit push pending changes to the
            // database.
            _session.FlushMode = FlushMode.Manual;
        }

        public IQueryable<T> Query<T>() => _session.Query<T>();

        public IQueryOver<T, T> QueryOver<T>() where T : class => _session.QueryOver<T>();

        public IQueryOver<T, T> QueryOver<T>(Expression<Func<T>> alias) where T : class => _session.QueryOver(alias);

        public T Get<T>(object id) => _session.Get<T>(id);

        public T Load<T>(object id) => _session.Load<T>(id);

        public ISQLQuery CreateSQLQuery(string queryString) => _session.CreateSQLQuery(queryString);

        public ISessionImplementor GetSessionImplementation() => _session.GetSessionImplementation();

        /// <summary>
        /// A transaction begun here still commits without flushing, because the flush mode stays
        /// Manual.
        /// </summary>
        public ITransaction BeginTransaction() => _session.BeginTransaction();

        public void Dispose()
        {
            _session.Dispose();
        }
    }
}
