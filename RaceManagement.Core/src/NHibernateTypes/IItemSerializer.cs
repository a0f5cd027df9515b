/*
 * Defines a two-way conversion between a list of T items and a single text value, which the
 * parameter name marks as JSON.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Data.Common;
using NHibernate;
using NHibernate.SqlTypes;
using NHibernate.UserTypes;

namespace RaceManagement.Core.NHibernateTypes
{
    public interface IItemSerializer<T>
    {
        string Serialize(IList<T> items);

        IList<T> Deserialize(string json);
    }
}
