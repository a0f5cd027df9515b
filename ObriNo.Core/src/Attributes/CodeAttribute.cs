using System;

namespace RaceManagement.Core.Attributes
{
    /// <summary>
    ///     The short code of an enum item, read by ChampionshipSessionTypeExtensions.Code.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class CodeAttribute : Attribute
    {
        public CodeAttribute(string code)
        {
            Code = code;
        }

        public string Code { get; }
    }
}
