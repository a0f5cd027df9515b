/*
 * Applies one request of display and flag point settings. Each optional section, when present,
 * finds its display (by Name, or by Id for multi-line ones), casts it to the expected display
 * type, copies the fields across and saves it through the display manager. A section whose display
 * is missing or has another type is skipped without error. Eflag changes also create or remove a
 * marker file and send an EflagSettingsChanged message. When FlagPoints is given, the stored flag
 * points are replaced through the NHibernate session, the safety light service reloads them, and
 * the response returns them with their database ids.
 */
using System.IO;
using System.Collections.Generic;
using System.Linq;
using ObriNo.Core;
using ObriNo.Core.Infrastructure;
using ObriNoService.Contracts.Command.Displays;
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Notification;
using ObriNoService.Displays;
using NHibernate;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model.Display;
using RaceManagement.Timing.Engine.SafetyLights;

namespace ObriNoService.Command.Displays
{
    /// <summary>
    /// Sections run in a fixed order and each one calls Save on its own, so an exception in a later
    /// section comes after earlier displays were already passed to Save.
    /// </summary>
    public class UpdateDisplaySettingsImpl : CommandImplBase<UpdateDisplaySettingsArgs, UpdateDisplaySettingsArgs.Response>
    {
        private readonly IDisplayManager _displayManager;
        private readonly ISession _nhSession;
        private readonly IMessenger _messenger;
        private readonly ISafetyLightService _safetyLightService;

        public UpdateDisplaySettingsImpl(IDisplayManager displayManager, ISession nhSession, IMessenger messenger, ISafetyLightService safetyLightService)
        {
            _displayManager = displayManager;
            _nhSession = nhSession;
            _messenger = messenger;
            _safetyLightService = safetyLightService;
        }

        public override UpdateDisplaySettingsArgs.Response Execute(UpdateDisplaySettingsArgs args)
        {
            if (args.SingleLineDisplaySettings != null)
            {
                // The single-line display is matched by Name; the as-cast below skips a display
                // with that name but another type.
                var firstOrDefault = _displayManager.Displays.FirstOrDefault(x => x.Item1.Name == args.SingleLineDisplaySettings.Name);
                if (firstOrDefault != null)
                {
                    var display = firstOrDefault.Item1 as SingleLineDisplay;
                    if (display != null)
                    {
                        display.Model = (SingleLineDisplayModel)args.SingleLineDisplaySettings.Model;
                        display.ComPort = args.SingleLineDisplaySettings.ComPort;
                        display.DisplayId = args.SingleLineDisplaySettings.Number;
                        display.StartupMode = (StartupMode)args.SingleLineDisplaySettings.Mode;
                        display.Enabled = args.SingleLineDisplaySettings.Enabled;
                        // Luminicity is set to 2 on every save, whatever the request holds.
                        display.Luminicity = 2;
                        // The dictionary is replaced, not merged, so other stored keys are
                        // dropped: a blank or whitespace Font gives an empty dictionary, and Font
                        // "X" gives exactly one entry, Font = "X".
                        display.AdditionalSettings = string.IsNullOrWhiteSpace(args.SingleLineDisplaySettings.Font) ? new Dictionary<string, string>() : new Dictionary<string, string>
                        {
                            { "Font", args.SingleLineDisplaySettings.Font }
                        };

                        _displayManager.Save(display);
                    }
                }
            }

            if (args.MultiLineDisplaySettings != null)
            {
                // The entry's DisplayId is matched against the display's Id, while the entry's
                // Number is written into the display's own DisplayId, so the two fields carry
                // different values.
                foreach (var d in args.MultiLineDisplaySettings)
                {
                    var firstOrDefault = _displayManager.Displays.FirstOrDefault(x => x.Item1.Id == d.DisplayId);
                    if (firstOrDefault != null)
                    {
                        var display = firstOrDefault.Item1 as MultiLineDisplay;
                        if (display != null)
                        {
                            display.ComPort = d.ComPort;
                            display.Model = (MultilineDisplayModel)d.Model;
                            display.StartupMode = (StartupMode)d.Mode;
                            display.Enabled = d.Enabled;
                            display.DisplayId = d.Number;
                            _displayManager.Save(display);
                        }
                    }
                }
            }

            if (args.LiveTimingSettings != null)
            {
                // Only StartupMode and Enabled change for this display.
                var firstOrDefault = _displayManager.Displays.FirstOrDefault(x => x.Item1.Name == args.LiveTimingSettings.Name);
                if (firstOrDefault != null)
                {
                    var display = firstOrDefault.Item1 as WebPublisherDisplay;
                    if (display != null)
                    {
                        display.StartupMode = (StartupMode)args.LiveTimingSettings.Mode;
                        display.Enabled = args.LiveTimingSettings.Enabled;
                        _displayManager.Save(display);
                    }
                }
            }

            if (args.EflagDisplaySettings != null)
            {
                var firstOrDefault = _displayManager.Displays.FirstOrDefault(x => x.Item1.Name == args.EflagDisplaySettings.Name);
                if (firstOrDefault != null)
                {
                    var display = firstOrDefault.Item1 as DriverNotificationDisplay;
                    if (display != null)
                    {
                        display.StartupMode = (StartupMode)args.EflagDisplaySettings.Mode;
                        display.Enabled = args.EflagDisplaySettings.Enabled;
                        display.Model = args.EflagDisplaySettings.Model;
                        display.ComPort = args.EflagDisplaySettings.ConnectionDetails;
                        display.BaudRate = args.EflagDisplaySettings.BaudRate;
                        display.ControllerId = args.EflagDisplaySettings.ControllerId;
                        display.AutoLastLap = args.EflagDisplaySettings.AutoLastLap;
                        display.LastLapOverridesWarnings = args.EflagDisplaySettings.LastLapOverridesWarnings;
                        display.AutoChequeredFlag = args.EflagDisplaySettings.AutoChequeredFlag;
                        display.ChequeredFlagOverridesWarnings = args.EflagDisplaySettings.ChequeredFlagOverridesWarnings;
                        display.AutoFalseStart = args.EflagDisplaySettings.AutoFalseStart;
                        display.HoldTime = args.EflagDisplaySettings.HoldTime;
                        display.InfoTextColour = args.EflagDisplaySettings.InfoTextColour;
                        display.ShowClockWhenIdle = args.EflagDisplaySettings.ShowClockWhenIdle;
                        display.Filter = args.EflagDisplaySettings.Filter;
                        display.NumberColourOption = args.EflagDisplaySettings.NumberColourOption;

                        // Only the existence of this empty marker file matters: the exact,
                        // case-sensitive model "CP5200" creates it if it is missing, and any other
                        // model deletes it.
                        var cp5250Path = PrivenexFolders.GetAppDataPath("useCP5250eFlag");
                        if (args.EflagDisplaySettings.Model == "CP5200")
                        {
                            if (!File.Exists(cp5250Path))
                            {
                                File.WriteAllText(cp5250Path, "");
                            }
                        } else if (File.Exists(cp5250Path)) {
                            File.Delete(cp5250Path);
                        }
                        // The message is sent after the save, and only when an eflag display was
                        // actually updated.
                        _displayManager.Save(display);
                        _messenger.Send(new EflagSettingsChanged());
                    }
                }
            }

            if (args.SafetyLightSettings != null) {
                var firstOrDefault = _displayManager.Displays.FirstOrDefault(x => x.Item1.Name == args.SafetyLightSettings.Name);
                if (firstOrDefault != null) {
                    var display = firstOrDefault.Item1 as SafetyLightsDisplay;
                    if (display != null)
                    {
                        display.StartupMode = (StartupMode)args.SafetyLightSettings.Mode;
                        display.Enabled = args.SafetyLightSettings.Enabled;
                        display.DisplayType = args.SafetyLightSettings.DisplayType;
                        display.ConnectionString = args.SafetyLightSettings.ConnectionString;

                        _displayManager.Save(display);
                    }
                }
            }

            if (args.RMonitorSettings != null)
            {
                var firstOrDefault = _displayManager.Displays.FirstOrDefault(x => x.Item1.Name == args.RMonitorSettings.Name);
                if (firstOrDefault != null)
                {
                    var display = firstOrDefault.Item1 as RMonitorDisplay;
                    if (display != null)
                    {
                        display.StartupMode = (StartupMode)args.RMonitorSettings.Mode;
                        display.Enabled = args.RMonitorSettings.Enabled;
                        // Port is the only connection setting this display type takes from the
                        // request.
                        display.Port = args.RMonitorSettings.Port;
                        _displayManager.Save(display);
                    }
                }
            }

            // Stays null when FlagPoints is absent, so the response then carries null; an empty
            // FlagPoints list instead deletes every flag point and returns an empty array.
            List<FlagPointInfo> result = null;
            if (args.FlagPoints != null)
            {
                // Start off by deleting any flag points that are missing from the new set
                var flagPointsIdsToKeep = args.FlagPoints.Where(fp => fp.Id > 0).Select(fp => fp.Id).ToArray();
                // Ids of 0 or below mark new points. With no positive id, every stored flag point
                // is deleted, which also avoids an empty IN list; ids [3, 0, 7] delete everything
                // except 3 and 7.
                if (flagPointsIdsToKeep.Any()) 
                {
                    // This bulk HQL delete runs before BeginTransactionEx below, so it sits
                    // outside that transaction.
                    _nhSession
                        .CreateQuery("DELETE  FROM FlagPoint WHERE Id NOT IN (:idsList)")
                        .SetParameterList("idsList", flagPointsIdsToKeep.ToArray())
                        .ExecuteUpdate();
                }
                else
                {
                    _nhSession
                        .CreateQuery("DELETE  FROM FlagPoint")
                        .ExecuteUpdate();
                }

                result = new List<FlagPointInfo>();

                // All updates and inserts in the loop are committed together at the end.
                using (var trans = _nhSession.BeginTransactionEx())
                {
                    foreach (var fp in args.FlagPoints)
                    {
                        var save = false;

                        // Update existing ones first
                        if (fp.Id > 0)
                        {
                            // A positive id that is no longer stored makes Get return null and
                            // falls through to an insert, so the Id returned for that point can
                            // differ from the one sent.
                            var existing = _nhSession.Get<FlagPoint>(fp.Id);
                            if (existing != null) {
                                existing.Name = fp.Name;
                                existing.Code = fp.Code;
                                existing.SafetyLightId = fp.SafetyLightId;
                                _nhSession.SaveOrUpdate(existing);
                                result.Add(new FlagPointInfo()
                                {
                                    Id = existing.Id,
                                    Name = existing.Name,
                                    Code = existing.Code,
                                    SafetyLightId = existing.SafetyLightId
                                });
                                // Marks the point as updated so it is not inserted a second time
                                // below.
                                save = true;
                            }
                        }

                        if (!save)
                        {
                            // Add new ones last
                            var fpNew = new FlagPoint
                            {
                                Name = fp.Name,
                                Code = fp.Code,
                                SafetyLightId = fp.SafetyLightId,
                            };
                            // Save gives fpNew its generated Id, which goes into the result;
                            // TempId from the request is echoed only for inserted points, not
                            // updated ones.
                            _nhSession.Save(fpNew);
                            result.Add(new FlagPointInfo()
                            {
                                Id = fpNew.Id,
                                Name = fpNew.Name,
                                Code = fpNew.Code,
                                SafetyLightId = fpNew.SafetyLightId,
                                TempId = fp.TempId
                            });
                        }
                    }

                    trans.Commit();
                }
                // Runs after the commit and only when FlagPoints was sent, so the service reloads
                // the set that was just stored.
                _safetyLightService.ReloadFlagPoints();
            }

            // result?.ToArray() keeps null when no flag points were sent.
            return Success(new UpdateDisplaySettingsArgs.Response()
            {
                FlagPoints = result?.ToArray()
            });
        }
    }
}
