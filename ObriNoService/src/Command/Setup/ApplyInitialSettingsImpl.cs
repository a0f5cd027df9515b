/*
 * Applies the first-run setup choices for competition and rental use within one database
 * transaction. It writes a set of timing settings, disables the first driver notification display,
 * replaces all event templates with two starter templates, and creates a promoter for each chosen
 * use. A change message for each written setting is sent only after the commit. The implementation
 * owns its session and disposes it when it is disposed.
 */
using ObriNoService.Contracts.Command.Setup;
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Notification;
using ObriNo.Core;
using ObriNo.Core.Enums;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model;
using RaceManagement.Core.Model.Display;
using RaceManagement.Core.Model.Maintenance;
using NHibernate;
using NHibernate.Linq;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;

namespace ObriNoService.Command.Setup
{
    public class ApplyInitialSettingsImpl : CommandImplBase<ApplyInitialSettingsArgs, ApplyInitialSettingsArgs.Response>
    {
        private readonly ISession _nhSession;
        private readonly IMessenger _messenger;

        public ApplyInitialSettingsImpl(
            ISession nhSession, 
            IMessenger messenger)
            : base()
        {
            _nhSession = nhSession;
            _messenger = messenger;
        }

        public override ApplyInitialSettingsArgs.Response Execute(ApplyInitialSettingsArgs args)
        {
            // An exception thrown before Commit skips the commit and every change message.
            using (var tx = _nhSession.BeginTransactionEx(nameof(Execute)))
            {
                var updatedSettings = UpdateSettings(_nhSession, args.UseForCompetition, args.UseForRental, args.UseTxMap);

                DisableEflag(_nhSession);
                CleanupTemplates(_nhSession);

                // Competition alone makes its promoter the default. When rental is also chosen,
                // the flag passed is false and the rental promoter becomes the default. Choosing
                // neither creates no promoter.
                if (args.UseForCompetition)
                {
                    CreateCompetitionPromoter(_nhSession, !args.UseForRental,
                        args.JalnotiaName, args.JalnotiaLiveTimingSite, args.JalnotiaResultsSite, args.JalnotiaResultSiteId, args.JalnotiaResultsToken, args.JalnotiaSite, args.JalnotiaToken);
                }
                if (args.UseForRental)
                {
                    CreateRentalPromoter(_nhSession,
                        args.AmsName, args.AmsLiveTimingSite, args.AmsResultsSite, args.AmsResultSiteId, args.AmsResultsToken, args.AmsToken, args.KartAssignmentType);
                }

                tx.Commit();

                // Sent only after Commit returns, one message per written key, carrying the value
                // that was written.
                foreach (var s in updatedSettings)
                {
                    //Send message about new timing settings
                    _messenger.Send(new TimingSettingChanged
                    {
                        SettingKey = s.Key,
                        NewSettingValue = s.Value
                    });
                }
            }

            return Success(new ApplyInitialSettingsArgs.Response());
        }

        /// <summary>
        /// Returns each key it wrote with its value. Keys it skips, such as TXMAP_ENABLED without
        /// competition, are absent and keep their stored value.
        /// </summary>
        private Dictionary<TimingSettingKey, string> UpdateSettings(ISession nhSession, bool useCompetition, bool useRental, bool useTxMap)
        {
            var updatedSettings = new Dictionary<TimingSettingKey, string>();

            // Settings are loaded once. Each key is written at most once below, so this list needs
            // no refresh after a new setting is saved.
            var allSettings = nhSession.Query<TimingSetting>().ToList();

            // Changes the loaded row in place, or saves a new row when the key has none, and
            // records the value for the change messages.
            void UpdateSetting(TimingSettingKey key, string value)
            {
                var setting = allSettings.FirstOrDefault(s => s.Id == key);

                if (setting != null)
                {
                    setting.Value = value;
                }
                else
                {
                    setting = new TimingSetting
                    {
                        Id = key,
                        Value = value
                    };
                    nhSession.Save(setting);
                }

                // Indexer assignment, so a second write to the same key would replace the recorded
                // value rather than throw.
                updatedSettings[key] = value;
            }

            //UseTransponderMap
            UpdateSetting(TimingSettingKey.UseTransponderMap, (useRental && useTxMap).ToString());
            //LapCounterUsesTxMap
            UpdateSetting(TimingSettingKey.LapCounterUsesTxMap, (true).ToString());
            //ManualKartAssignment
            UpdateSetting(TimingSettingKey.ManualKartAssignment, (useRental && !useTxMap).ToString());
            //if manual kart assignment is true - create a KartMaintenanceSettings record because it is designed to be used with this setting
            if (useRental && !useTxMap)
            {
                // This record has a fixed Id of 1 and is saved only when no row with that Id exists.
                if (!nhSession.Query<KartMaintenanceSettings>().Any(m => m.Id == 1))
                {
                    var maintenanceSettings = new KartMaintenanceSettings
                    {
                        Id = 1,
                        FuelLapsPerTank = 0,
                    };

                    nhSession.Save(maintenanceSettings);
                }
            }

            //TXMAP_ENABLED
            if (useCompetition)
            {
                // Without competition, this key is neither written nor reported.
                UpdateSetting(TimingSettingKey.TXMAP_ENABLED, "Enabled");
            }

            //SystemModeSetting
            var timingModeInt = 0;
            // Competition adds 2 and rental adds 1. Both give 3, rental only gives 1, competition
            // only gives 2, and neither gives 0.
            if (useCompetition) { timingModeInt += 2; }
            if (useRental) { timingModeInt += 1; }

            // The buttons style written next is Corporate only for rental without competition;
            // every other combination gets Standard.
            UpdateSetting(TimingSettingKey.SystemModeSetting, timingModeInt.ToString());
            //TimingButtonsStyle
            UpdateSetting(TimingSettingKey.TimingButtonsStyle, (useRental && !useCompetition ? TimingButtonsStyleInfo.Corporate : TimingButtonsStyleInfo.Standard).ToString());
            //RespectFlagsWhenDriverPressesStart
            UpdateSetting(TimingSettingKey.RespectFlagsWhenDriverPressesStart, (true).ToString());
            //BumperReportFooterText
            UpdateSetting(TimingSettingKey.BumperReportFooterText, ("The karts marked (ticked) above DO NOT comply with MSA Blue Book regulation U2.3.4/U17.5.5"));
            //FastRaceTiming
            UpdateSetting(TimingSettingKey.FastRaceTiming, (true).ToString());

            return updatedSettings;
        }

        private void DisableEflag(ISession nhSession)
        {
            // Only the first display returned is set to Disabled. Any others keep their startup
            // mode, and with none nothing changes.
            var eflags = nhSession.Query<DriverNotificationDisplay>().ToList();

            if (eflags.Count > 0)
            {
                eflags[0].StartupMode = StartupMode.Disabled;
            }
        }

        private void CleanupTemplates(ISession nhSession)
        {
            var allTemplates = nhSession.Query<EventTemplate>().ToList();

            // Every existing template is deleted, so running setup again leaves only the two
            // templates created here.
            foreach (var item in allTemplates)
            {
                nhSession.Delete(item);
            }

            //Create new templates
            var newEventTemplate = new EventTemplate
            {
                EventType = EventType.Empty,
                Sequence = 1050,
                Name = "New event",
                TemplateParameters = "",
                GroupName = "",
            };
            nhSession.Save(newEventTemplate);

            // Its TemplateParameters hold a JSON object with an empty event name and an empty
            // sessions list.
            var newDriverOnlyTemplate = new EventTemplate
            {
                EventType = EventType.ArriveAndDrive,
                Sequence = 2000,
                Name = "Driver Only",
                TemplateParameters = "{\"eventName\":\"\",\"kartAssignment\":\"1\",\"useSameKart\":\"true\",\"importDrivers\":\"True\",\"sessions\":[]}",
                GroupName = "",
            };
            nhSession.Save(newDriverOnlyTemplate);
        }

        /// <summary>
        /// A new promoter's address from the settings (the site name goes in at {0}), or the
        /// default when the setting is not there.
        /// </summary>
        private static string AddressSetting(string key, string defaultAddress)
        {
            // Read from the appSettings section of the application configuration file.
            var address = ConfigurationManager.AppSettings[key];
            return string.IsNullOrWhiteSpace(address) ? defaultAddress : address;
        }

        /// <summary>
        /// The JALNOTIA promoter requires results to be confirmed by hand and defaults kart
        /// assignment to the first loop passing.
        /// </summary>
        private void CreateCompetitionPromoter(ISession nhSession,
            bool isDefault,
            string name, string liveTimingSite, string resultsSite, short resultSiteId, string resultsToken,
            string jalnotiaSite, string jalnotiaToken)
        {
            // The search offsets here are 3 and 7, while the rental promoter uses 0 and 0. The
            // import URL is built from the JALNOTIA site name.
            var newPromoter = new Promoter
            {
                Name = name,
                IsDefaultPromoter = isDefault,
                AutoConfirmResults = false,
                AutoHoldResult = false,
                ClassificationOption = new AllCarsClassification(),
                DefaultGridReportFormat = GridReportFormat.GridFull,
                DefaultKartAssignmentType = KartAssignmentType.FirstLoopPassing,
                EventSource = EventSource.JALNOTIA,
                ImportUrl = string.Format(AddressSetting("JalnotiaImportUrl", "https://{0}.kartvendor.example/"), jalnotiaSite),
                ImportToken = jalnotiaToken,
                SearchStartOffset = 3,
                SearchEndOffset = 7,
                PenaltyApplicationOrder = ApplyPenaltiesIn.RaceFinish,
                IncludeUnmatchedTxOnGrid = false,
                PlacePenaltyMode = PlacePenaltyMode.MinusPlaces,
                RaceNumebrsForQual = false,
                WebPublishUri = string.Format(AddressSetting("WebPublishUrl", "https://systems.kartvendor.example/data/{0}.json"), liveTimingSite),
                ResultApiUri = string.Format(AddressSetting("ResultApiUrl", "https://results.kartvendor.example/{0}/"), resultsSite),
                ResultsSiteId = resultSiteId,
                ResultApiAuthToken = resultsToken
            };
            // Saved within the caller's transaction; nothing is committed here.
            nhSession.Save(newPromoter);
        }

        /// <summary>
        /// The AMS promoter is always made the default. It confirms results automatically, uses the
        /// kart assignment type given by the caller and shows kart numbers for drivers. Its import
        /// address is used without formatting, so no site name is inserted into it.
        /// </summary>
        private void CreateRentalPromoter(ISession nhSession,
            string name, string liveTimingSite, string resultsSite, short resultSiteId, string resultsToken,
            string amsToken, KartAssignmentType kartAssignment)
        {
            var newPromoter = new Promoter
            {
                Name = name,
                IsDefaultPromoter = true,
                AutoConfirmResults = true,
                AutoHoldResult = false,
                ClassificationOption = new AllCarsClassification(),
                DefaultGridReportFormat = GridReportFormat.GridFull,
                DefaultKartAssignmentType = kartAssignment,
                EventSource = EventSource.AMS,
                ImportUrl = AddressSetting("AmsImportUrl", "https://ams.kartvendor.example"),
                ImportToken = amsToken,
                PenaltyApplicationOrder = ApplyPenaltiesIn.RaceFinish,
                IncludeUnmatchedTxOnGrid = false,
                SearchStartOffset = 0,
                SearchEndOffset = 0,
                PlacePenaltyMode = PlacePenaltyMode.MinusPlaces,
                DriverNumberDisplayMode = NumberDisplayMode.KartNumber,
                RaceNumebrsForQual = false,
                WebPublishUri = string.Format(AddressSetting("WebPublishUrl", "https://systems.kartvendor.example/data/{0}.json"), liveTimingSite),
                ResultApiUri = string.Format(AddressSetting("ResultApiUrl", "https://results.kartvendor.example/{0}/"), resultsSite),
                ResultsSiteId = resultSiteId,
                ResultApiAuthToken = resultsToken
            };
            // Like the competition promoter, it is committed only by the caller's transaction.
            nhSession.Save(newPromoter);
        }

        /// <summary>
        /// Disposes the session that was passed to the constructor before the base cleanup runs, so
        /// the instance must not be used after Dispose.
        /// </summary>
        public override void Dispose()
        {
            _nhSession.Dispose();

            base.Dispose();
        }
    }
}
