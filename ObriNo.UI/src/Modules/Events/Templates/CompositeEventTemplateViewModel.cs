/*
 * Drives a one-page wizard step that builds a composite event from lettered groups, each pairing a
 * name and code with a composite-type template. Initialize resets the list to groups A and B. Each
 * group calls back through GroupDataChanged, so the outer model re-raises CanGoForward whenever a
 * group field changes. CreateSessions turns every group into template arguments through
 * TemplateParser, stamps each group's name and code on them, and sends the event name and the
 * arguments to the timing service client in one call.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;

using ObriNo.Core.Infrastructure.Logging;
using ObriNo.Core.UI.Infrastructure;
using ObriNo.UI.Modules.Events.EventTypes;

using Caliburn.Micro;

using ObriNo.Core.Enums;

using ObriNoService.Client;
using ObriNoService.Contracts;
using ObriNoService.Contracts.Dto.Template;
using EventTemplateArgs = ObriNoService.Contracts.Dto.Template.EventTemplateArgs;

namespace ObriNo.UI.Modules.Events.Templates
{
    public class CompositeEventTemplateViewModel : NotifyObject, ITemplateViewModel, IDataErrorInfo
    {
        /// <summary>
        /// Holds one group's editable name, code and chosen template. Each setter stores the value
        /// before firing GroupDataChanged, so a listener reading IsValid sees the new state.
        /// </summary>
        public class GroupFormatViewModel : NotifyObject, IDataErrorInfo
        {
            private EventTemplateSelectionViewModel _groupFormat;
            private string _groupCode;
            private string _groupName;

            public string GroupName
            {
                get => _groupName;
                set
                {
                    Set(ref _groupName, value);
                    OnDataChanged();
                }
            }

            public string GroupCode
            {
                get => _groupCode;
                set
                {
                    Set(ref _groupCode, value);
                    OnDataChanged();
                }
            }

            public EventTemplateSelectionViewModel GroupFormat
            {
                get => _groupFormat;
                set
                {
                    Set(ref _groupFormat, value);
                    OnDataChanged();
                }
            }

            /// <summary>
            /// In the object initializers below, GroupCode and GroupName are assigned before this
            /// callback, so those first assignments notify nobody; the null-conditional call in
            /// OnDataChanged covers that window.
            /// </summary>
            public Action GroupDataChanged { get; set; }

            private void OnDataChanged() { GroupDataChanged?.Invoke(); }

            /// <summary>
            /// Applies the same three checks as the indexer, so a group counts as valid exactly
            /// when the indexer reports no error for any of its fields.
            /// </summary>
            public bool IsValid =>
                !string.IsNullOrWhiteSpace(GroupName)
                && !string.IsNullOrWhiteSpace(GroupCode)
                && GroupFormat != null;

            public string this[string columnName]
            {
                get
                {
                    // Column names other than the three group fields fall through and report no
                    // error.
                    switch (columnName)
                    {
                        case nameof(GroupName):
                            if (string.IsNullOrWhiteSpace(GroupName))
                            {
                                return "Please enter group name";
                            }

                            break;
                        case nameof(GroupCode):
                            if (string.IsNullOrWhiteSpace(GroupCode))
                            {
                                return "Please enter group code";
                            }

                            break;
                        case nameof(GroupFormat):
                            if (GroupFormat == null)
                            {
                                return "Please select group format";
                            }

                            break;
                    }


                    return null;
                }
            }

            public string Error { get; }
        }

        private readonly ITimingServiceClient _timingServiceClient;
        private readonly ILogger _logger;
        private string _eventName;

        public CompositeEventTemplateViewModel(ITimingServiceClient timingServiceClient, ILogger logger, IEnumerable<EventTemplateSelectionViewModel> templates)
        {
            _timingServiceClient = timingServiceClient;
            _logger = logger;
            Groups = new BindableCollection<GroupFormatViewModel>();
            // Only composite-type templates are offered as group formats; other event types are
            // filtered out here.
            Templates = new BindableCollection<EventTemplateSelectionViewModel>(
                templates.Where(t => t.EventType == EventType.Composite));
        }

        public string Name => "New event";

        public IObservableCollection<GroupFormatViewModel> Groups { get; private set; }

        public IObservableCollection<EventTemplateSelectionViewModel> Templates { get; private set; }

        public Task Initialize(
            string externalEventBookingId,
            int? promoterId,
            DateTime externalEventDate,
            int templateId,
            string templateName,
            string template)
        {
            // Clearing first means repeated calls always leave exactly groups A and B. All
            // parameters are ignored, and an already completed task is returned.
            Groups.Clear();
            Groups.AddRange(new[]
                {
                    new GroupFormatViewModel() { GroupCode = "A", GroupName = "Group A", GroupDataChanged = OnGroupDataChanged },
                    new GroupFormatViewModel() { GroupCode = "B", GroupName = "Group B", GroupDataChanged = OnGroupDataChanged },
                });

            return Task.FromResult(false);
        }

        private void OnGroupDataChanged()
        {
            // Group validity feeds CanGoForward, but groups do not notify the outer model
            // directly, so the change is re-raised here.
            NotifyOfPropertyChange(nameof(CanGoForward));
        }

        public string EventName
        {
            get => _eventName;
            set => Set(ref _eventName, value);
        }

        /// <summary>
        /// For example, with EventName "Cup" and group B having no format, B.IsValid is false, so
        /// this returns false.
        /// </summary>
        public bool CanGoForward =>
            string.IsNullOrWhiteSpace(EventName) == false && Groups.All(g => g.IsValid);

        public bool IsFirstPage => true;

        public bool IsLastPage => true;
        public async Task<Tuple<bool, int, string>> CreateSessions()
        {
            // The argument array keeps the order of Groups, so group A is sent first.
            var groups = Groups
                .Select(g => CreateTemplateArgs(g))
                .ToArray();

            var response = await _timingServiceClient.CreateCompositeEvent(EventName, groups);
            // Unpacks the service response into success flag, new event id and error text for the
            // caller.
            return Tuple.Create(response.Success, response.NewEventId, response.Error);
        }

        public Task MoveToNextStep() => Task.FromResult(true);
        public Task MoveBack() => Task.FromResult(true);

        private EventTemplateArgs CreateTemplateArgs(GroupFormatViewModel group)
        {
            // Requires a selected GroupFormat; a null format would throw here, and CanGoForward is
            // false while any group lacks one.
            var templateDefinitionData = group.GroupFormat.TemplateData;

            var parsedTemplate = TemplateParser.ParseTemplate(
                group.GroupFormat.TemplateId,
                group.GroupFormat.TemplateName,
                TemplateParser.DeserializeTemplateParameters(templateDefinitionData, _logger),
                KartAssignmentType.None);

            var templateArgs = parsedTemplate.TemplateArgs;

            // The parsed arguments are overwritten with the group's own name and code, so every
            // group can share one template yet stay distinct.
            templateArgs.GroupName = group.GroupName;
            templateArgs.GroupCode = group.GroupCode;

            return templateArgs;
        }

        public string this[string columnName]
        {
            get
            {
                // Only EventName is validated at this level; group fields report their own errors
                // through GroupFormatViewModel's indexer.
                if (columnName == nameof(EventName) && string.IsNullOrWhiteSpace(EventName))
                {
                    return "Please enter event name";
                }

                return null;
            }
        }

        public string Error { get; }
        public bool MustShowUi => true;
        public void AddGroup()
        {
            // Codes follow the count, so 65 is 'A': with two groups the count is 2, giving 67,
            // which is 'C', and the name "Group C".
            var code = ((char)(Groups.Count + 65)).ToString();
            Groups.Add(new GroupFormatViewModel()
                {
                    GroupCode = code,
                    GroupName = $"Group {code}",
                    GroupDataChanged = OnGroupDataChanged
                });
            // The new group starts with no format and is therefore invalid, so CanGoForward must
            // be re-evaluated right away.
            OnGroupDataChanged();
        }
    }
}
