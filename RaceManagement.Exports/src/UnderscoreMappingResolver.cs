/*
 * Maps a property name to lower snake case for Newtonsoft: BestLapTime becomes Best_Lap_Time and
 * then best_lap_time, and HTMLParser becomes html_parser.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Text.RegularExpressions;

namespace RaceManagement.Exports
{
    public class UnderscoreMappingResolver : DefaultContractResolver
    {
        private readonly Regex _regex = new Regex(@"([A-Z])([A-Z][a-z])|([a-z0-9])([A-Z])");

        protected override string ResolvePropertyName(string propertyName)
        {
            return _regex.Replace(propertyName, "$1$3_$2$4").ToLower();
        }
    }
}
