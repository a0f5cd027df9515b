/*
 * Declares a PetaPoco database accessor with a lock object and an initialization step.
 */
using PetaPoco;

namespace ObriNo.Web.Private.Core.Data
{
    public interface IDb
    {
        object DbLock { get; }
        void Initialize();
        Database Database();
    }
}
