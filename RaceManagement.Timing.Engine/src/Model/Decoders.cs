/*
 * Builds one decoder proxy for each active hardware timing loop stored in the database and exposes
 * the proxies as a sequence. The constructor loads the timing settings at once. The query and the
 * proxy construction run inside a Lazy factory, so they happen only on the first GetEnumerator
 * call, and that list is reused afterwards. Each loop's decoder type decides how its proxy is
 * made: most are resolved through the service locator, while the two TCP types are built directly
 * from a parsed address and port.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using ObriNo.Core.Enums;
using ObriNo.Core.Infrastructure;
using ObriNo.Core.Infrastructure.Logging;
using NHibernate;
using NHibernate.Criterion;
using RaceManagement.Core.Model;
using RaceManagement.Timing.Engine.Interface;
using RaceManagement.Timing.Engine.Interface.Chronelec;
using RaceManagement.Timing.Engine.Interface.LapSnapper;
using RaceManagement.Timing.Engine.Interface.MyLaps.Tranx2;
using RaceManagement.Timing.Engine.Interface.MyLaps.Tranx3;
using RaceManagement.Timing.Engine.Interface.MyLaps.X2;
using DecoderType = ObriNo.Core.Enums.DecoderType;

namespace RaceManagement.Timing.Engine.Model
{
	public class Decoders : IEnumerable<IDecoderProxy>
	{
		private readonly IServiceLocator _serviceLocator;
		private readonly ILogger _logger;
		private readonly ITimingSettings _timingSettings;

		private readonly Lazy<IList<IDecoderProxy>> _decoders;

		public Decoders(IStatelessSession nhStatelessSession, IServiceLocator serviceLocator, ILogger logger, ITimingSettings timingSettings)
		{
			_serviceLocator = serviceLocator;
			_logger = logger;
			_timingSettings = timingSettings;

			// Settings must be loaded here because the Tranx2 TCP proxy below reads
			// DecoderTimeSyncMode, and the settings getters read a cache that stays null until
			// Load runs.
			_timingSettings.Load();

			_decoders = new Lazy<IList<IDecoderProxy>>(() =>
			{
				try
				{
					// Only enabled, non-simulator loops that have a decoder are used; Decoder is
					// eagerly fetched so l.Decoder is populated on each result.
					var loops =
						nhStatelessSession.QueryOver<Loop>()
							.Where(l => l.Disabled == false && l.Decoder != null && l.IsSimulator == false)
							.Fetch(l => l.Decoder).Eager.List();

					// The X2 native path is set up once, before any X2 proxy is resolved below.
					if (loops.Any(l => l.Decoder.DecoderType == DecoderType.X2))
					{
						_logger.Info("Initializing X2 native assembly location");

						var path = X2Paths.SetupX2Path();
						_logger.Info("Using path " + path);
					}
                    
					return loops.Select<Loop, IDecoderProxy>(l =>
					{
						var d = l.Decoder;
						switch (d.DecoderType)
						{
							case DecoderType.Tranx2:
								var tranX2DecoderProxy = _serviceLocator.RootResolutionContext.Resolve<Tranx2SerialDecoderProxy>(new { connectionDetails = d.ConnectionDetails });
								tranX2DecoderProxy.Loop = l;
								return tranX2DecoderProxy;
							case DecoderType.Tranx2Tcp:
								// Token 0 must parse as an IP address and token 1 as a port
								// number; if either fails, the error is logged and the loop gets
								// no proxy.
								var tranxTokens = d.ConnectionDetails.Split(':');
								if (IPAddress.TryParse(tranxTokens.FirstOrDefault() ?? string.Empty, out var tranxIpAddress))
								{
									if (int.TryParse(tranxTokens.Skip(1).FirstOrDefault() ?? string.Empty, out var tranxPort))
									{										
										return new Tranx2TcpDecoderProxy2(tranxIpAddress, tranxPort, _timingSettings.DecoderTimeSyncMode)
										{										
											Loop = l
										};
									}
								}

								_logger.ErrorFormat("Unable to parse connection details {0} for decoder {1}", d.ConnectionDetails, d.Id);
								break;
							case DecoderType.Tranx3:
								var tr3Tokens = d.ConnectionDetails.Split(':');
								if (IPAddress.TryParse(tr3Tokens.FirstOrDefault() ?? string.Empty, out var tr3IpAddress))
								{
									if (int.TryParse(tr3Tokens.Skip(1).FirstOrDefault() ?? string.Empty, out var tr3Port))
									{
										return new Tranx3TcpDecoderProxy(tr3IpAddress, tr3Port)
										{
											Loop = l
										};
									}
								}

								_logger.ErrorFormat("Unable to parse connection details {0} for decoder {1}", d.ConnectionDetails, d.Id);
								break;
							case DecoderType.X2:
								return _serviceLocator.RootResolutionContext.Resolve<X2DecoderProxy>(new { loop = l, connectionDetails = d.ConnectionDetails });
							case DecoderType.ChronelecSerial2:
								return _serviceLocator.RootResolutionContext.Resolve<ChronelecDecoderProxy>(new { loop = l, connectionDetails = d.ConnectionDetails });
							
							case DecoderType.ChronelecEthernet2:
								return _serviceLocator.RootResolutionContext.Resolve<ChronelecDecoderProxy>(new { loop = l, connectionDetails = d.ConnectionDetails });
							
							case DecoderType.LapSnapper:
								return _serviceLocator.RootResolutionContext.Resolve<LapSnapperDecoder>(new { loop = l, connectionDetails = d.ConnectionDetails });
						}
						// Failed parses and decoder types without a case return null, which the
						// following Where removes.
						return null;
					})
						.Where(d => d != null).ToList();
				}
				catch (Exception ex)
				{
					// Any exception, for example from the query, discards every loop; the factory
					// then returns an empty list, so Lazy caches that empty list and not the
					// exception.
					_logger.Error("Error inializing decoders", ex);
				}
				return new List<IDecoderProxy>();
			});
		}

		public IEnumerator<IDecoderProxy> GetEnumerator()
		{
			return _decoders.Value.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}
