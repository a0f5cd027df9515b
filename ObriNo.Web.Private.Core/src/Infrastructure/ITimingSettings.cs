/*
 * Declares an asynchronous source of the timing name string.
 */
using System.Threading.Tasks;

namespace ObriNo.Web.Private.Core.Infrastructure
{
    public interface ITimingSettings
    {
        Task<string> GetTimingName();
    }
}
