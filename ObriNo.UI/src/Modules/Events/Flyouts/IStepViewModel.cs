/*
 * Step contract initialized asynchronously with ImportEventDetailsInfo and a validation callback.
 * It raises property change notifications and reports its validity and whether it is the first or
 * last step.
 */
using ObriNoService.Contracts.Dto.Import;
using System;
using System.ComponentModel;
using System.Threading.Tasks;

namespace ObriNo.UI.Modules.Events.Flyouts
{
    public interface IStepViewModel : INotifyPropertyChanged
    {
        Task Initialize(ImportEventDetailsInfo evt, Action validationCallback);

        bool IsValid { get; }

        bool IsFirstStep { get; }

        bool IsLastStep { get; }
    }
}
