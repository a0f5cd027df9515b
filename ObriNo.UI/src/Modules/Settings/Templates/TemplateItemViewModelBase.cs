/*
 * Keeps per-property validation errors for a template item and exposes summary properties for
 * binding. The subclass supplies a validator per property name, built on first use. The indexer
 * reruns one validator per query and updates that entry in Errors. PreActivate hands the subclass
 * its context lists, then reruns every validator. Both paths end by raising change notifications
 * for the summary properties.
 */
using ObriNo.Core.UI.Infrastructure;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace ObriNo.UI.Modules.Settings.Templates
{
    public abstract class TemplateItemViewModelBase : NotifyObject, ITemplateItemViewModel, IDataErrorInfo
    {
        public abstract string Name { get; }
        public abstract double ItemSequence { get; }

        protected abstract Dictionary<string, Func<string>> BuildValidators();
        protected abstract void OnPreActivate(
            List<string> otherSessionNames,
            List<CompetitorGroupTemplateViewModel> competitorGroups,
            List<string> sessionGroups,
            List<string> mergeNames);

        protected TemplateItemViewModelBase()
        {
            Errors = new Dictionary<string, string>();
        }

        private bool _itemSelected;
        private Dictionary<string, Func<string>> _validators;

        public string this[string columnName]
        {
            get
            {
                // A name with no validator gives null, so its entry is removed rather than kept
                // stale.
                var error = Validators.TryGetValue(columnName, out var validator) ? validator() : null;
                if (!string.IsNullOrEmpty(error)) Errors[columnName] = error; else Errors.Remove(columnName);
                RefreshErrorStats();
                return error;
            }
        }

        public Dictionary<string, Func<string>> Validators
        {
            // Built once on first access, so later changes to what BuildValidators would return
            // are not picked up.
            get { return _validators ?? (_validators = BuildValidators()); }
        }

        /// <summary>
        /// Runs every validator on each read instead of reading Errors, so it can differ from
        /// Errors until a refresh.
        /// </summary>
        public string Error =>
            Validators.Select(v => v.Value()).FirstOrDefault(v => !string.IsNullOrEmpty(v));

        public int ErrorCount => Errors.Count;
        public bool HasErrors => ErrorCount > 0;
        /// <summary>
        /// For example, two entries in Errors give "2 errors".
        /// </summary>
        public string ErrorsMessage => ErrorCount > 0 ? $"{ErrorCount} errors" : "";
        public Dictionary<string, string> Errors { get; }

        public bool ItemSelected
        {
            get { return _itemSelected; }
            set { Set(ref _itemSelected, value, nameof(ItemSelected)); }
        }

        public virtual void PreActivate(List<string> otherSessionNames, List<CompetitorGroupTemplateViewModel> competitorGroups, List<string> sessionGroups, List<string> otherMergeNames)
        {
            // Goes first so the validators in RefreshErrors see the new context lists.
            OnPreActivate(otherSessionNames, competitorGroups, sessionGroups, otherMergeNames);
            RefreshErrors();
        }

        private void RefreshErrors()
        {
            // Cleared first so errors that no longer occur disappear.
            Errors.Clear();
            foreach (var er in Validators.Select(v => (Key: v.Key, Message: v.Value())).Where(er => !string.IsNullOrEmpty(er.Message)))
            {
                Errors[er.Key] = er.Message;
            }
            RefreshErrorStats();
        }

        private void RefreshErrorStats()
        {
            // These properties are computed from Errors, so their change must be raised by hand.
            NotifyOfPropertyChange(nameof(ErrorCount));
            NotifyOfPropertyChange(nameof(HasErrors));
            NotifyOfPropertyChange(nameof(Error));
            NotifyOfPropertyChange(nameof(ErrorsMessage));
        }
    }
}
