/*
 * JSON shape of StandardPointsScheme.PointsMap: Pts[0] holds position 1's expression; Ex, Dns and
 * Dnf hold the exclusion, non-starter and non-finisher expressions.
 */
using ObriNo.Core.Model;
using Formatting = Newtonsoft.Json.Formatting;

namespace RaceManagement.Core.Model.PointSchemes
{
    public class PointsDto
    {
        // ReSharper disable InconsistentNaming

        public string[] Pts { get; set; }

        public string Ex { get; set; }

        public string Dns { get; set; }

        public string Dnf { get; set; }
        // ReSharper restore InconsistentNaming
    }
}
