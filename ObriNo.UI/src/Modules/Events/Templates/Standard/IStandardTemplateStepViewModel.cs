/*
 * One step of the standard template wizard: reports its position and whether it can advance, and
 * builds its class groups.
 */
using System.ComponentModel;
using ObriNoService.Contracts.Dto;

namespace ObriNo.UI.Modules.Events.Templates.Standard
{
    public interface IStandardTemplateStepViewModel : INotifyPropertyChanged
    {
        bool CanGoForward { get; }

        bool IsFirstStep { get; }

        bool IsLastStep { get; }

        ClassGroupInfo[] CreateGroups();
    }
}
