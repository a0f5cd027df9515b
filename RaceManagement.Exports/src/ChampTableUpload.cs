/*
 * Declares an internal class whose only constructor does nothing.
 */
using RaceManagement.Core.Model.Championships;

namespace RaceManagement.Exports
{
    internal class ChampTableUpload
    {
        public ChampTableUpload()
        {

        }
    }
}
