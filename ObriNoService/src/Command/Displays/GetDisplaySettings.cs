/*
 * Builds a snapshot of the display settings plus the flag points. Displays from the display
 * manager are grouped by their Type text, and each known type fills one part of
 * DisplaySettingInfo. Groups with any other type are ignored, and their part keeps its default.
 * Flag points come from a read-only query after the loop, whatever displays exist.
 */
using ObriNoService.Contracts.Command.Displays;
using ObriNoService.Contracts.Dto;
using ObriNoService.Displays;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Model;
using RaceManagement.Core.Model.Display;
using System;
using System.Linq;
using System.Transactions;

namespace ObriNoService.Command.Displays
{
	public class GetDisplaySettings : CommandBase<GetDisplaySettingsArgs, GetDisplaySettingsArgs.Response, GetDisplaySettingsImpl>
	{
		public override string Name => GetDisplaySettingsArgs.Command;
	}

	public class GetDisplaySettingsImpl : CommandImplBase<GetDisplaySettingsArgs, GetDisplaySettingsArgs.Response>
	{
		private readonly IDisplayManager _displayManager;
		private readonly IReadOnlySession _nhSession;

		public GetDisplaySettingsImpl(IDisplayManager displayManager, IReadOnlySession nhSession)
		{
			_displayManager = displayManager;
			_nhSession = nhSession;
		}

		public override GetDisplaySettingsArgs.Response Execute(GetDisplaySettingsArgs args)
		{
			var displaySettings = new DisplaySettingInfo();

			// Item1 of each display pair is the settings record, and only that record is grouped.
			// The live objects in Item2 are not read here.
			foreach (var group in _displayManager.Displays.ToLookup(x => x.Item1.Type, x => x.Item1))
			{
				switch (group.Key)
				{
					case "Single Line Display":
						// Only the first single-line display of the group is reported, and any
						// others are dropped. The continue here moves to the next group, which has
						// the same effect as break.
						var sld = group.OfType<SingleLineDisplay>().FirstOrDefault();
						if (sld == null)
						{
							continue;
						}

						// Font falls back to the text "1" when AdditionalSettings has no Font key.
						// The casts convert the record's mode and model into the contract types.
						displaySettings.SingleLineDisplay = new SingleLineDisplaySettings
						{
							DisplayId = sld.Id,
							Name = sld.Name,
							Mode = (StartupModeInfo)sld.StartupMode,
							ComPort = sld.ComPort,
							Model = (SingleLineDisplayModelInfo)sld.Model,
							Number = sld.DisplayId,
							Enabled = sld.Enabled,
							Font = sld.AdditionalSettings.ContainsKey("Font") ? sld.AdditionalSettings["Font"] : "1"
						};
						break;

					case "Multi Line Display":
						// Unlike the other types, every multi-line display is kept, with one
						// settings entry each, in group order.
						displaySettings.MultiLineDisplay = group.OfType<MultiLineDisplay>().Select(mld => new MultiLineDisplaySettings
						{
							DisplayId = mld.Id,
							Name = mld.Name,
							Mode = (StartupModeInfo)mld.StartupMode,
							ComPort = mld.ComPort,
							Model = (MultilineDisplayModelInfo)mld.Model,
							Number = mld.DisplayId,
							Enabled = mld.Enabled,
						}).ToArray();
						break;

					case "Driver Notification":
						var aens = group.OfType<DriverNotificationDisplay>().FirstOrDefault();
						if (aens == null)
						{
							continue;
						}

						// A null Filter becomes an empty array, and ToArray gives the response its
						// own array.
						displaySettings.EflagDisplay = new EflagDisplaySettings
						{
							DisplayId = aens.Id,
							Name = aens.Name,
							Mode = (StartupModeInfo)aens.StartupMode,
							Enabled = aens.Enabled,
							Model = aens.Model,
							ConnectionDetails = aens.ComPort,
							BaudRate = aens.BaudRate,
							ControllerId = aens.ControllerId,
							AutoLastLap = aens.AutoLastLap,
							LastLapOverridesWarnings = aens.LastLapOverridesWarnings,
							AutoChequeredFlag = aens.AutoChequeredFlag,
							ChequeredFlagOverridesWarnings = aens.ChequeredFlagOverridesWarnings,
							AutoFalseStart = aens.AutoFalseStart,
							HoldTime = aens.HoldTime,
							InfoTextColour = aens.InfoTextColour,
							ShowClockWhenIdle = aens.ShowClockWhenIdle,
							NumberColourOption = aens.NumberColourOption,
							Filter = (aens.Filter ?? new int[] { }).ToArray(),
						};
						break;

					case "Web Publisher":
						// There is no OfType filter here, so whichever record comes first with
						// this type supplies the live-timing settings.
						var webSettings = group.FirstOrDefault();
						if (webSettings == null)
						{
							continue;
						}

						displaySettings.LiveTiming = new LiveTimingDisplaySettings
						{
							DisplayId = webSettings.Id,
							Name = webSettings.Name,
							Enabled = webSettings.Enabled,
							Mode = (StartupModeInfo)webSettings.StartupMode
						};

						break;

					case "Safety Lights":
						var safetyLights = group.OfType<SafetyLightsDisplay>().FirstOrDefault();
						if (safetyLights == null)
						{
							continue;
						}

						displaySettings.SafetyLights = new SafetyLightDisplaySettings
						{
							DisplayId = safetyLights.Id,
							Name = safetyLights.Name,
							Enabled = safetyLights.Enabled,
							Mode = (StartupModeInfo)safetyLights.StartupMode,
							DisplayType = safetyLights.DisplayType,
							ConnectionString = safetyLights.ConnectionString,
						};
						break;

					case "RMonitor":
						var rMonitor = group.OfType<RMonitorDisplay>().FirstOrDefault();

						// Follows the same first-only rule as the other single displays, written
						// as an if instead of continue.
						if (rMonitor != null)
						{
							displaySettings.RMonitorDisplay = new RMonitorDisplaySettings
							{
								DisplayId = rMonitor.Id,
								Name = rMonitor.Name,
								Enabled = rMonitor.Enabled,
								Mode = (StartupModeInfo)rMonitor.StartupMode,
								Port = rMonitor.Port,
							};
						}

						break;
				}
			}

			// Each stored flag point becomes a FlagPointInfo. With none stored, the result is an
			// empty array rather than null.
			displaySettings.FlagPoints = _nhSession.Query<FlagPoint>()
				.Select(fp => new FlagPointInfo
				{
					Id = fp.Id,
					Name = fp.Name,
					Code = fp.Code,
					SafetyLightId = fp.SafetyLightId
				}).ToArray();

			return Success(new() { DisplaySettings = displaySettings });
		}

	}
}
