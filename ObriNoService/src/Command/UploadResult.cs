/*
 * Declares the UploadResult command, which exposes its name from UploadResultArgs.Command and
 * pairs UploadResultArgs and its Response with UploadResultImpl.
 */
using ObriNoService.Contracts.Command;
using RaceManagement.Core.Extensions;
using NHibernate;
using RaceManagement.Core.Model;
using RaceManagement.Exports;
using System.Reactive.Linq;
using RaceManagement.Core;
using RaceManagement.Core.Messages;

namespace ObriNoService.Command
{
    public class UploadResult : CommandBase<UploadResultArgs, UploadResultArgs.Response, UploadResultImpl>
    {
        public override string Name { get { return UploadResultArgs.Command; } }
    }
}
