/*
 * A first-run screen that collects how the timing system will be used and sends every choice to
 * the timing service in one call. The user enables competition racing, rental karting or both, and
 * fills in each mode's promoter, live timing, results, token and site details. They also pick
 * between a garage and a transponder map, and between manual and first-loop kart assignment. Setup
 * forwards all of it, and on failure shows the service's error and stays on this screen. On
 * success, or when the user skips, ShowAppView clears the first-run flag and asks the parent shell
 * to show the main app view.
 */
using System.ComponentModel;
using System.Threading.Tasks;
using ObriNo.Core.Enums;
using ObriNo.UI.Infrastructure;
using ObriNo.UI.Shell;
using ObriNoService.Client;

namespace ObriNo.UI.Modules.Startup
{
    public class FirstTimeSetupViewModel: ScreenEx, IDataErrorInfo
    {
        private readonly ITimingServiceClient _timingServiceClient;
        private readonly ITimingSettings _timingSettings;
        private bool _useForCompetitionRacing;
        private bool _useForRentalKarting;
        /// <summary>
        /// True selects first-loop-passing kart assignment in Setup, and false selects manual; only
        /// UseManualKartAssignment and UseLoopKartAssignment set it from this class.
        /// </summary>
        private bool _loopKartAssignment;
        /// <summary>
        /// Set to false by UseGarage and to true by UseTransponderMap, then sent unchanged to the
        /// service.
        /// </summary>
        private bool _useTxMap;
        private string _rentalAmsToken;
        private string _rentalResultsToken;
        private short _rentalResultsSiteId;
        private string _rentalResultsSiteName;
        private string _rentalLiveTimingSiteName;
        private string _rentalPromoterName;
        private string _competitionJalnotiaToken;
        private string _competitionJalnotiaSiteName;
        private string _competitionResultsToken;
        private short _competitionResultsSiteId;
        private string _competitionResultsSiteName;
        private string _competitionLiveTimingSiteName;
        private string _competitionPromoterName;
        private string _error;

        /// <summary>
        /// Only ShowAppView writes to the settings object; all other setup values go to the timing
        /// service.
        /// </summary>
        public FirstTimeSetupViewModel(ITimingServiceClient timingServiceClient, ITimingSettings timingSettings)
        {
            _timingServiceClient = timingServiceClient;
            _timingSettings = timingSettings;
        }


        public bool UseForCompetitionRacing
        {
            get { return _useForCompetitionRacing; }
            set { Set(ref _useForCompetitionRacing, value, "UseForCompetitionRacing"); }
        }

        public bool UseForRentalKarting
        {
            get { return _useForRentalKarting; }
            set { Set(ref _useForRentalKarting, value, "UseForRentalKarting"); }
        }

        public string CompetitionPromoterName
        {
            get { return _competitionPromoterName; }
            set { Set(ref _competitionPromoterName, value, "CompetitionPromoterName"); }
        }

        public string CompetitionLiveTimingSiteName
        {
            get { return _competitionLiveTimingSiteName; }
            set { Set(ref _competitionLiveTimingSiteName, value, "CompetitionLiveTimingSiteName"); }
        }

        public string CompetitionResultsSiteName
        {
            get { return _competitionResultsSiteName; }
            set { Set(ref _competitionResultsSiteName, value, "CompetitionResultsSiteName"); }
        }

        public short CompetitionResultsSiteId
        {
            get { return _competitionResultsSiteId; }
            set { Set(ref _competitionResultsSiteId, value, "CompetitionResultsSiteId"); }
        }

        public string CompetitionResultsToken
        {
            get { return _competitionResultsToken; }
            set { Set(ref _competitionResultsToken, value, "CompetitionResultsToken"); }
        }

        public string CompetitionJalnotiaSiteName
        {
            get { return _competitionJalnotiaSiteName; }
            set { Set(ref _competitionJalnotiaSiteName, value, "CompetitionJalnotiaSiteName"); }
        }

        public string CompetitionJalnotiaToken
        {
            get { return _competitionJalnotiaToken; }
            set { Set(ref _competitionJalnotiaToken, value, "CompetitionJalnotiaToken"); }
        }

        public string RentalPromoterName
        {
            get { return _rentalPromoterName; }
            set { Set(ref _rentalPromoterName, value, "RentalPromoterName"); }
        }

        public string RentalLiveTimingSiteName
        {
            get { return _rentalLiveTimingSiteName; }
            set { Set(ref _rentalLiveTimingSiteName, value, "RentalLiveTimingSiteName"); }
        }

        public string RentalResultsSiteName
        {
            get { return _rentalResultsSiteName; }
            set { Set(ref _rentalResultsSiteName, value, "RentalResultsSiteName"); }
        }

        public short RentalResultsSiteId
        {
            get { return _rentalResultsSiteId; }
            set { Set(ref _rentalResultsSiteId, value, "RentalResultsSiteId"); }
        }

        public string RentalResultsToken
        {
            get { return _rentalResultsToken; }
            set { Set(ref _rentalResultsToken, value, "RentalResultsToken"); }
        }

        public string RentalAmsToken
        {
            get { return _rentalAmsToken; }
            set { Set(ref _rentalAmsToken, value, "RentalAmsToken"); }
        }

        public bool UseTxMap
        {
            get { return _useTxMap; }
            set { Set(ref _useTxMap, value, "UseTxMap"); }
        }

        public bool LoopKartAssignment
        {
            get { return _loopKartAssignment; }
            set { Set(ref _loopKartAssignment, value, "LoopKartAssignment"); }
        }

        /// <summary>
        /// Holds the service's failure message from Setup, and also serves as IDataErrorInfo.Error,
        /// so any binding that reads object-level validation errors sees the same text.
        /// </summary>
        public string Error
        {
            get { return _error; }
            set { Set(ref _error, value, "Error"); }
        }

        /// <summary>
        /// Skipping applies none of the choices and goes straight to the main view.
        /// </summary>
        public void SkipSetup()
        {
            ShowAppView();
        }

        public async Task Setup()
        {
            // Clears any message from an earlier failed attempt before this attempt's result
            // arrives.
            Error = "";
            // Every field is sent whether or not its mode is enabled, so values typed for a mode
            // that was later switched off still reach the service. The LoopKartAssignment flag is
            // turned into an enum here: true gives FirstLoopPassing and false gives Manual.
            var result = await _timingServiceClient.Setup.ApplyInitialSettings(
                UseForCompetitionRacing,
                UseForRentalKarting,

                CompetitionPromoterName,
                CompetitionLiveTimingSiteName,
                CompetitionResultsSiteName,
                CompetitionResultsSiteId,
                CompetitionResultsToken,
                CompetitionJalnotiaSiteName,
                CompetitionJalnotiaToken,

                RentalPromoterName,
                RentalLiveTimingSiteName,
                RentalResultsSiteName,
                RentalResultsSiteId,
                RentalResultsToken,
                RentalAmsToken,

                UseTxMap,
                LoopKartAssignment ? KartAssignmentType.FirstLoopPassing : KartAssignmentType.Manual);

            // On failure the first-run flag is left set and the screen stays open with the error
            // shown, so the user can correct the values and run Setup again.
            if (!result.Success)
            {
                Error = result.Error;
            }
            else
            {
                ShowAppView();
            }
        }

        /// <summary>
        /// Setup is finished once applied or skipped, so it is not offered on the next local start.
        /// Navigation works only when the parent is the shell; with any other parent, or none, it
        /// does nothing.
        /// </summary>
        private void ShowAppView()
        {
            // The flag is cleared before the parent is checked, so it is cleared even when no
            // navigation follows.
            _timingSettings.IsfirstRun = false;
            if (Parent is ShellViewModel sh)
            {
                sh.ActivateItem<IAppViewModel>();
            }
        }

        /// <summary>
        /// Each call flips the current value, and the two mode toggles are independent, so both
        /// modes can be on at once.
        /// </summary>
        public void CompetitionRacing()
        {
            UseForCompetitionRacing = !UseForCompetitionRacing;
        }

        public void RentalKarting()
        {
            UseForRentalKarting = !UseForRentalKarting;
        }

        /// <summary>
        /// An assignment expression returns the value it assigns, so UseGarage always returns false
        /// and UseTransponderMap always returns true.
        /// </summary>
        public bool UseGarage() => UseTxMap = false;
        public bool UseTransponderMap() => UseTxMap = true;

        /// <summary>
        /// As with the map methods, each returns the value it just assigned, so the return value is
        /// always the same constant.
        /// </summary>
        public bool UseManualKartAssignment() => LoopKartAssignment = false;
        public bool UseLoopKartAssignment() => LoopKartAssignment = true;


        /// <summary>
        /// Returns null for every property name, so no single field ever reports a validation
        /// error; only Error carries a message.
        /// </summary>
        public string this[string columnName]
        {
            get { return null; }
        }
    }
}
