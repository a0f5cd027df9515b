/*
 * Reports whether the connected eflag display runs an older client than the version in the
 * eflag.json resource embedded in this assembly. The command finds the first
 * PrivenexEFlagNotificationDisplay known to the display manager. Only clients that report a
 * version and a platform containing "linux" are compared. Other clients get a reply saying updates
 * are not supported. Any path that builds no response returns an empty one, still wrapped as
 * success.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using ObriNoService.Contracts.Command.DriverNotification;
using ObriNoService.Displays;
using Newtonsoft.Json;
using RaceManagement.Timing.Engine;

namespace ObriNoService.Command.DriverNotification
{
    public class CheckEflagVersion : CommandBase<CheckEflagVersionArgs, CheckEflagVersionArgs.Response, CheckEflagVersionImpl>
    {
        public override string Name => CheckEflagVersionArgs.Command;
    }

    public class CheckEflagVersionImpl : CommandImplBase<CheckEflagVersionArgs, CheckEflagVersionArgs.Response>
    {
        private readonly IDisplayManager _displays;
        
        public CheckEflagVersionImpl(IDisplayManager displays)
        {
            _displays = displays;
        }

        public override CheckEflagVersionArgs.Response Execute(CheckEflagVersionArgs args)
        {
            CheckEflagVersionArgs.Response response = null;
            // Display manager entries are tuples, and only their second item is searched, taking
            // the first eflag display found.
            var displayingComponent = _displays.Displays.Select(d => d.Item2).OfType<PrivenexEFlagNotificationDisplay>().FirstOrDefault();
            if (displayingComponent == null )
        	{
        		throw new Exception("PrivenexEFlagNotificationDisplay not found");
        	}

            // A client that has not reported its version gets the empty response at the end, not
            // an error.
            if (displayingComponent.ClientVersion != null)
            {
                // The platform match ignores case, so "Linux" and "linux-arm" both qualify.
                if (!string.IsNullOrWhiteSpace(displayingComponent.ClientPlatform)
                    && displayingComponent.ClientPlatform.ToLower().Contains("linux"))
                {
                    using (var st =
                           Assembly.GetExecutingAssembly().GetManifestResourceStream(
                               "ObriNoService.eflag.eflag.json"))
                    {
                        // If the embedded resource is missing, response stays null and the default
                        // response is returned.
                        if (st != null)
                        {
                            using (var sr = new StreamReader(st))
                            {
                                dynamic jo = JsonConvert.DeserializeObject(sr.ReadToEnd());
                                var addressParts = string.IsNullOrWhiteSpace(displayingComponent.Address)
                                    ? new string[0]
                                    : displayingComponent.Address.Split(':');

                                // A missing or unparseable eflagVersion leaves response null. For
                                // example, client 1.2.0 against 1.3.0 gives UpdateAvailable true.
                                if (Version.TryParse((string) jo.eflagVersion, out var latestVersion))
                                {
                                    response = new CheckEflagVersionArgs.Response
                                    {
                                        UpdateAvailable = displayingComponent.ClientVersion < latestVersion,
                                        CurrentVersion = displayingComponent.ClientVersion,
                                        AvailableVersion = latestVersion,
                                        Address = addressParts.FirstOrDefault(),
                                        OS = displayingComponent.ClientPlatform + " (" +
                                             displayingComponent.ClientOsVersion + ")",
                                        DisplaySize = displayingComponent.DisplaySize
                                    };
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Only this branch sets Success and Error on the inner response; the
                    // comparison branch leaves them at their defaults.
                    response = new CheckEflagVersionArgs.Response
                    {
                        Success = true,
                        UpdateAvailable = false,
                        Error = $"Platform {displayingComponent.ClientPlatform} does not support updates",
                    };
                }
            }

            return Success(response ?? new CheckEflagVersionArgs.Response());
        }
    }
}
