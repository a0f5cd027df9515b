using System;
using System.Linq;
using System.Linq.Expressions;
using NHibernate;
using NHibernate.Engine;
using NHibernate.Linq;

namespace RaceManagement.Core.Data.NHibernate
{
    /// <summary>
    /// The querying half of an NHibernate session, which the shared query extensions work on, so
    /// they serve both writable and read-only sessions.
    /// </summary>
    public interface INhSession
    {
        IQueryable<T> Query<T>();

        IQueryOver<T, T> QueryOver<T>() where T : class;

        IQueryOver<T, T> QueryOver<T>(Expression<Func<T>> alias) where T : class;

        T Get<T>(object id);

        T Load<T>(object id);

        ISQLQuery CreateSQLQuery(string queryString);

        ISessionImplementor GetSessionImplementation();

        ITransaction BeginTransaction();
    }
}
