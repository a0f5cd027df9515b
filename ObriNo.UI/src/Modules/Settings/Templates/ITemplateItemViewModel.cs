/*
 * Contract for an editable item in template settings. PreActivate hands it the other session
 * names, competitor groups, session groups and merge names from the surrounding template. The item
 * then reports its selection, its sequence, its keyed validators and its error count.
 */
using System;
using System.Collections.Generic;

namespace ObriNo.UI.Modules.Settings.Templates
{
    public interface ITemplateItemViewModel
    {
        string Name { get; }

        void PreActivate(
            List<string> otherSessionNames,
            List<CompetitorGroupTemplateViewModel> competitorGroups,
            List<string> sessionGroups,
            List<string> mergeNames);

        Dictionary<string, Func<string>> Validators { get; }

        bool ItemSelected { get; set; }

        double ItemSequence { get; }

        int ErrorCount { get; }
    }
}
