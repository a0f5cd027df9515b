/*
 * Declares a disposable client that uploads an event's results or a promoter's championship table,
 * with each call returning an UploadResult.
 */
using System;
using System.Threading.Tasks;
using ObriNo.Core.Enums;
using RaceManagement.Core.Model;
using RaceManagement.Exports.Excel.ChampTable;

namespace RaceManagement.Exports
{
    public interface IResultApiClient : IDisposable
    {
        /// <summary>
        /// Reports progress through the callback as a ResultUploadState together with a message.
        /// </summary>
        Task<UploadResult> UploadResults(
            int eventId,
            string eventCode,
            string eventName,
            bool provisional,
            bool hide,
            Action<ResultUploadState, string> uploadProgressStatus);

        /// <summary>
        /// Takes a URL override first, plus optional site and token overrides that default to null,
        /// and has no progress callback.
        /// </summary>
        Task<UploadResult> UploadResults(
            string urlOverride,
            int eventId,
            string eventCode,
            string eventName,
            bool provisional,
            bool hide,
            int? siteOverride = null,
            string tokenOverride = null);

        Task<UploadResult> UploadChampTable(Promoter promoter, ChampTableUploadModel uploadModel);
    }
}
