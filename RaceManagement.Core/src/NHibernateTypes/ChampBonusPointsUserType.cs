using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using NHibernate.SqlTypes;
using RaceManagement.Core.Model.Championships;

namespace RaceManagement.Core.NHibernateTypes
{
    /// <summary>
    /// Stores a championship's bonus points in one column as JSON, e.g.
    /// [{"RoundNumber":3,"Points":5.0}]. A null column reads as no bonus points.
    /// </summary>
    public class ChampBonusPointsUserType : UserTypeBase<IList<ChampionshipBonusPoints>>
    {
        public ChampBonusPointsUserType() : base(SqlTypeFactory.GetStringClob(int.MaxValue))
        {
        }

        public override bool IsMutable => true;

        protected override object NullValue => new List<ChampionshipBonusPoints>();

        protected override object ToColumn(object value) => JsonConvert.SerializeObject(value);

        protected override object FromColumn(object columnValue)
        {
            var json = Convert.ToString(columnValue);
            return string.IsNullOrWhiteSpace(json)
                ? new List<ChampionshipBonusPoints>()
                : JsonConvert.DeserializeObject<List<ChampionshipBonusPoints>>(json) ?? new List<ChampionshipBonusPoints>();
        }
    }
}
