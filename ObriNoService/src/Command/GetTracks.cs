/*
 * Registers the tracks command: GetTracks reports GetTracksArgs.Command as its name and delegates
 * execution to GetTracksImpl, using GetTracksArgs for its request and response types.
 */
using ObriNoService.Contracts.Command;
using Castle.Windsor;
using NHibernate.Linq;
using RaceManagement.Core.Model;
using ObriNoService.Extensions;
using System.Collections.Concurrent;
using NHibernate.Impl;
using RaceManagement.Core.Data;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Model.Maintenance;


namespace ObriNoService.Command {
    public class GetTracks : CommandBase<GetTracksArgs, GetTracksArgs.Response, GetTracksImpl> {
        public override string Name {
            get { return GetTracksArgs.Command; }
        }
    }
}
