/*
 * Registers or looks up the configuration of a TV screen that reports its hostname, MAC address,
 * IP address and screen id. Matching rows share the screen id and either the MAC address or the
 * hostname; with none a new row is saved, with one it is reused, and with several they are ranked
 * by how many of MAC, hostname and IP agree. Existing rows get a fresh LastSeen and the reported
 * IP. The DTO is built before commit, and TvConfigurationAdded is sent only for a newly created
 * row.
 */
using ObriNo.Core;
using ObriNo.Core.Extensions;
using ObriNoService.Contracts.Command.Tv;
using ObriNoService.Extensions;
using NHibernate;
using NHibernate.Linq;
using RaceManagement.Core.Extensions;
using System;
using System.Linq;

namespace ObriNoService.Command.Tv
{
    public class GetTvConfigurationImpl : CommandImplBase<GetTvConfigurationArgs, GetTvConfigurationArgs.Response>
    {

        private readonly ISession _nhSession;
        private readonly IMessenger _messenger;

        public GetTvConfigurationImpl(ISession nhSession, IMessenger messenger)
        {
            _nhSession = nhSession;
            _messenger = messenger;
        }

        public override GetTvConfigurationArgs.Response Execute(GetTvConfigurationArgs args)
        {

            Contracts.Dto.Tv.TvConfigurationInfo configInfo;
            var newConfig = false;
            RaceManagement.Core.Model.Tv.TvConfig config;
            using (var t = _nhSession.BeginTransactionEx())
            {

                // Either identifier is enough to match, so a TV whose hostname changed is still
                // found by its MAC address, as long as the screen id is the same.
                var existingConfigurations = _nhSession.Query<RaceManagement.Core.Model.Tv.TvConfig>()
                    .Where(c => (c.MacAddress == args.MacAddress || c.Hostname == args.Hostname) && c.ScreenId == args.ScreenId)
                    .ToList();
                if (existingConfigurations.Count == 0)
                {
                    config = new RaceManagement.Core.Model.Tv.TvConfig
                    {
                        Hostname = args.Hostname,
                        IpAddress = args.IpAddress,
                        MacAddress = args.MacAddress,
                        ScreenId = args.ScreenId,
                        LastSeen = DateTime.UtcNow
                    };
                    _nhSession.Save(config);
                    newConfig = true;
                }
                else
                {
                    if (existingConfigurations.Count == 1)
                    {
                        config = existingConfigurations[0];
                    }
                    else
                    {
                        // find best match
                        config = existingConfigurations
                            .Select(x =>
                            {
                                // Scores one point each for equal MAC, hostname and IP, giving 0
                                // to 3; a row matching MAC and IP scores 2 and beats one matching
                                // only hostname with 1. On a tie the stable descending sort keeps
                                // the first row in query order.
                                var match = 0;
                                if (x.MacAddress == args.MacAddress)
                                {
                                    match++;
                                }
                                if (x.Hostname == args.Hostname)
                                {
                                    match++;
                                }
                                if (x.IpAddress == args.IpAddress)
                                {
                                    match++;
                                }
                                return new { match, x };
                            })
                            .OrderByDescending(x => x.match)
                            .First()
                            .x;
                    }

                    // The IP is overwritten from the request for an existing row, so a TV that
                    // moved address keeps its row.
                    config.LastSeen = DateTime.UtcNow;
                    config.IpAddress = args.IpAddress;
                }



                configInfo = config.ToTvConfigurationInfo();
                t.Commit();
            }

            if (newConfig)
            {
                _messenger.Send(new Contracts.Notification.TvConfigurationAdded());
            }

            return Success(new GetTvConfigurationArgs.Response { Config = configInfo });
        }

        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}
