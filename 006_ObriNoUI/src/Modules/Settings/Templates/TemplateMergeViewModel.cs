using System;
using System.Collections.Generic;
using System.Linq;
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Dto.Template;

namespace ObriNo.UI.Modules.Settings.Templates
{
    /// <summary>
    /// One merge of an event template. The name and merge type are edited here; every other value
    /// of the merge's template is kept as loaded and saved back unchanged.
    /// </summary>
    public class TemplateMergeViewModel : TemplateItemViewModelBase
    {
        private readonly double _sequence;
        private readonly Action<ITemplateItemViewModel> _remove;
        private readonly Action<MergeTemplateInfo> _copy;
        private MergeTemplateInfo _merge = new MergeTemplateInfo();
        private List<string> _otherMergeNames = new List<string>();
        private string _mergeName;
        private MergeTypeInfo _selectedMergeType;

        public TemplateMergeViewModel(double sequence, List<MergeTypeInfo> mergeTypes, List<MergeTiebreakInfo> mergeTiebreaks,
            List<PointSchemeInfo> pointSchemes, Action<ITemplateItemViewModel> remove, Action<MergeTemplateInfo> copy)
        {
            _sequence = sequence;
            MergeTypes = mergeTypes;
            MergeTiebreaks = mergeTiebreaks;
            PointSchemes = pointSchemes;
            _remove = remove;
            _copy = copy;
        }

        public List<MergeTypeInfo> MergeTypes { get; }

        public List<MergeTiebreakInfo> MergeTiebreaks { get; }

        public List<PointSchemeInfo> PointSchemes { get; }

        public override string Name => MergeName;

        public override double ItemSequence => _sequence;

        public string MergeName
        {
            get => _mergeName;
            set => Set(ref _mergeName, value);
        }

        public MergeTypeInfo SelectedMergeType
        {
            get => _selectedMergeType;
            set => Set(ref _selectedMergeType, value);
        }

        public void Initialize(MergeTemplateInfo merge, List<string> sessionNames, List<string> sessionGroups, List<string> otherMergeNames)
        {
            _merge = merge;
            MergeName = merge.Name;
            SelectedMergeType = MergeTypes.FirstOrDefault(t => t.MergeTypeId == merge.MergeTypeId);
            PreActivate(sessionNames, null, sessionGroups, otherMergeNames);
        }

        /// <summary>
        /// The loaded template with the edited values written over it.
        /// </summary>
        public MergeTemplateInfo ToMergeTemplateInfo()
        {
            _merge.Name = MergeName;
            if (SelectedMergeType != null)
            {
                _merge.MergeTypeId = SelectedMergeType.MergeTypeId;
            }

            return _merge;
        }

        public void Remove()
        {
            _remove(this);
        }

        /// <summary>
        /// Adds a copy of this merge, named as a copy, to the template.
        /// </summary>
        public void Copy()
        {
            var copy = (MergeTemplateInfo)Newtonsoft.Json.JsonConvert.DeserializeObject(
                Newtonsoft.Json.JsonConvert.SerializeObject(ToMergeTemplateInfo()), typeof(MergeTemplateInfo));
            copy.Name = MergeName + " copy";
            _copy(copy);
        }

        protected override Dictionary<string, Func<string>> BuildValidators()
        {
            return new Dictionary<string, Func<string>>
            {
                {
                    nameof(MergeName), () => string.IsNullOrWhiteSpace(MergeName)
                        ? "A merge name is required"
                        : _otherMergeNames.Contains(MergeName) ? "Another merge has this name" : null
                },
                { nameof(SelectedMergeType), () => SelectedMergeType == null ? "A merge type is required" : null }
            };
        }

        protected override void OnPreActivate(List<string> otherSessionNames, List<CompetitorGroupTemplateViewModel> competitorGroups,
            List<string> sessionGroups, List<string> mergeNames)
        {
            _otherMergeNames = mergeNames ?? new List<string>();
        }
    }
}
