/*
 * Represents one template entry with its id, name, group, sequence and selection state. Every
 * property is a plain Set-backed field. There is no constructor and no owner callback. Changes are
 * therefore handled only by whatever Set does in the NotifyObject base.
 */
using ObriNo.Core.UI.Infrastructure;

namespace ObriNo.UI.Modules.Settings.Templates
{
    public class TemplateViewModel : NotifyObject
    {
        /// <summary>
        /// With no constructor, both string fields start null rather than empty.
        /// </summary>
        private string _templateName;
        private bool _itemSelected;
        private int _templateId;
        private string _groupName;
        private double _sequence;

        public int TemplateId
        {
            get => _templateId;
            set => Set(ref _templateId, value);
        }

        public string TemplateName
        {
            get => _templateName;
            set => Set(ref _templateName, value);
        }

        public string GroupName
        {
            get => _groupName;
            set => Set(ref _groupName, value);
        }

        public double Sequence
        {
            get => _sequence;
            set => Set(ref _sequence, value);
        }

        /// <summary>
        /// Selection is stored on each entry, so selecting one does not clear any other.
        /// </summary>
        public bool ItemSelected
        {
            get => _itemSelected;
            set => Set(ref _itemSelected, value);
        }
    }
}
