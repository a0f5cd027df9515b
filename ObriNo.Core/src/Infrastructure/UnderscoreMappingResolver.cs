/*
 * Makes Json.NET write property names in lowercase with underscores between words.
 */
using System.Text.RegularExpressions;
using Newtonsoft.Json.Serialization;

namespace ObriNo.Core.Infrastructure
{
    public class UnderscoreMappingResolver : DefaultContractResolver
    {
        readonly Regex _regex = new Regex(@"([A-Z])([A-Z][a-z])|([a-z0-9])([A-Z])");

        protected override string ResolvePropertyName(string propertyName)
        {
            // "OrderID" becomes "Order_ID" and then "order_id"; "HTMLParser" becomes "HTML_Parser"
            // and then "html_parser".
            return _regex.Replace(propertyName, "$1$3_$2$4").ToLower();
        }
    }
}
