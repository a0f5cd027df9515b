using System.Text.RegularExpressions;
using Newtonsoft.Json.Serialization;

namespace ObriNo.Core.Serialization.Newtonsoft
{
    // Replace CamelCase and Pascal case with underscore.
    // Example:
    //    "HomeTeam" will replace with "home_team"
    //    "AwayTeamScore" will replace with "away_team_score"
    public class UnderscoreMappingResolver : DefaultContractResolver
    {
        /// <summary>
        /// The first alternative splits an acronym before a capitalised word, the second splits
        /// lower or digit before upper.
        /// </summary>
        private readonly Regex _regex = new Regex("([A-Z])([A-Z][a-z])|([a-z0-9])([A-Z])");

        protected override string ResolvePropertyName(string propertyName)
        {
            // Only one group pair matches each time, so the other pair's references are empty;
            // "HTTPServer2Id" becomes "http_server2_id".
            return _regex.Replace(propertyName, "$1$3_$2$4").ToLower();
        }
    }
}
