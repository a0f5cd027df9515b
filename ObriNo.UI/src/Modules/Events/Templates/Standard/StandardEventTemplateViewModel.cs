/*
 * Runs the standard template as a two-step wizard, showing either the step 1 or the step 2 view
 * model and relaying the current step's navigation state. Initialize keeps the external booking
 * id, loads step 1 and shows it. MoveToNextStep builds step 2 from step 1's groups, and MoveBack
 * returns to step 1. CreateSessions takes the groups from the current step, combines them with the
 * event fields from step 1 and asks the timing service to create the event.
 */
using ObriNoService.Client;
using ObriNoService.Contracts.Command;
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using ObriNo.Core.UI.Infrastructure;

namespace ObriNo.UI.Modules.Events.Templates.Standard
{
  public class StandardEventTemplateViewModel : NotifyObject, ITemplateViewModel
  {
    private readonly ITimingServiceClient _timingServiceClient;
    private readonly StandardEventTemplateStep1ViewModel _step1ViewModel;
    private readonly StandardEventTemplateStep2ViewModel _step2ViewModel;
    private string _externalEventBookingId;
    private IStandardTemplateStepViewModel _currentStep;

    public StandardEventTemplateViewModel(ITimingServiceClient timingServiceClient,
      StandardEventTemplateStep1ViewModel step1ViewModel,
      StandardEventTemplateStep2ViewModel step2ViewModel)
    {
      _timingServiceClient = timingServiceClient;
      _step1ViewModel = step1ViewModel;
      _step2ViewModel = step2ViewModel;
    }

    public string Name => "Standard";

    public IStandardTemplateStepViewModel CurrentStep
    {
      get => _currentStep;
      set
      {
        // Unsubscribes the old step before the swap and subscribes the new one afterwards, so only
        // the visible step's changes re-raise the navigation flags.
        if (CurrentStep != null)
          CurrentStep.PropertyChanged -= OnStepPropertyChanged;

        Set(ref _currentStep, value);

        if (CurrentStep != null)
          CurrentStep.PropertyChanged += OnStepPropertyChanged;

        NotifyOfPropertyChange("CanGoForward");
        NotifyOfPropertyChange("IsLastPage");
      }
    }

    /// <summary>
    /// Any property change on the current step may change CanGoForward or IsLastPage, so both are
    /// re-raised.
    /// </summary>
    private void OnStepPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      NotifyOfPropertyChange("CanGoForward");
      NotifyOfPropertyChange("IsLastPage");
    }

    public async Task Initialize(string externalEventBookingId, int? promoterId, DateTime externalEventDate, int templateId, string templateName, string template)
    {
      _externalEventBookingId = externalEventBookingId;

      await _step1ViewModel.Initialize();
      // The step is shown only after its lists have loaded.
      CurrentStep = _step1ViewModel;
    }

    public bool MustShowUi => true;

    public bool CanGoForward => CurrentStep != null && CurrentStep.CanGoForward;
    public bool IsFirstPage => CurrentStep != null && CurrentStep.IsFirstStep;
    public bool IsLastPage => CurrentStep != null && CurrentStep.IsLastStep;

    public async Task MoveToNextStep()
    {
      // Step 2 is rebuilt from step 1's current groups each time the user moves forward.
      await _step2ViewModel.Initialize(_step1ViewModel.CreateGroups());
      CurrentStep = _step2ViewModel;
    }

    public Task MoveBack()
    {
      // Step 1 keeps its state, so going back shows what the user entered before.
      CurrentStep = _step1ViewModel;
      return Task.FromResult(true);
    }

    public string Error => null;

    #region Edit event

    public async Task<Tuple<bool, int, string>> CreateSessions()
    {
      // Groups come from whichever step is current, while the remaining event fields are always
      // read from step 1.
      var sessions = CurrentStep.CreateGroups();

      var result = await _timingServiceClient.CreateEmptyEvent(_step1ViewModel.SelectedTrack.TrackId,
        _step1ViewModel.SelectedPromoter.PromoterId,
        _step1ViewModel.EventName,
        ObriNo.Core.Enums.KartAssignmentType.FirstLoopPassing,
        true,
        _step1ViewModel.EventStartDateTime,
        sessions,
        _externalEventBookingId,
        _step1ViewModel.ChampRoundNumberVal,
        _step1ViewModel.PublishResult,
        _step1ViewModel.ResultsEventCode);

      return Tuple.Create(result.Success, result.NewEventId, result.Error);
    }


    #endregion Edit events
  }
}
