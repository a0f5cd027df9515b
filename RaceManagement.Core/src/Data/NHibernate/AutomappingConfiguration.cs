/*
 * Configures Fluent NHibernate automapping. Entity types are picked by whether they implement
 * IEntity, with TransponderMap added explicitly, and every mapped hierarchy is treated as
 * discriminated. Property selection first drops IObservable-typed members and a fixed set of
 * member names on session types, displays, grids, tiebreaks, penalties and classification options,
 * then falls back to the default automapping rules.
 */
using System;
using System.Linq;
using FluentNHibernate;
using FluentNHibernate.Automapping;
using Newtonsoft.Json;
using RaceManagement.Core.Model;
using RaceManagement.Core.Model.Display;

namespace RaceManagement.Core.Data.NHibernate
{
    public class AutomappingConfiguration : DefaultAutomappingConfiguration
    {
        /// <summary>
        /// Returning true for every type makes automapping treat each class hierarchy as
        /// discriminated, so subclasses share their root's table and are told apart by a
        /// discriminator column rather than each getting its own table.
        /// </summary>
        public override bool IsDiscriminated(Type type)
        {
            return true;
        }

        /// <summary>
        /// Delegates to the base, so the discriminator column keeps its default name.
        /// </summary>
        public override string GetDiscriminatorColumn(Type type)
        {
            return base.GetDiscriminatorColumn(type);
        }

        public override bool ShouldMap(Type type)
        {
            // GetInterfaces also returns interfaces inherited from base classes, so any
            // non-interface type below an IEntity implementer is mapped; TransponderMap is listed
            // separately.
            return (!type.IsInterface && type.GetInterfaces().Any(i => i == typeof(IEntity))) ||
                type == typeof(TransponderMap);
        }

        public override bool ShouldMap(Member member)
        {
            // IObservable<T> properties are skipped on every declaring type, not only session
            // types.
            if ((typeof(Model.SessionTypes.SessionTypeBase).IsAssignableFrom(member.DeclaringType) && (member.Name == "ExcludeFirstLapFromBestLaps" ||
                member.Name == nameof(Model.SessionTypes.SessionTypeBase.IsRace))) ||
                member.PropertyType.IsGenericType && member.PropertyType.GetGenericTypeDefinition() == typeof(IObservable<>))
            {
                return false;
            }

            // IsAssignableFrom matches the base and all its subclasses, and names are compared as
            // strings, so a listed property such as ComPort declared on any TimingDisplayBase
            // subclass is left unmapped.
            if (typeof(TimingDisplayBase).IsAssignableFrom(member.DeclaringType))
            {
                if (member.Name == "Enabled" || member.Name == "ComPort" || member.Name == "Luminicity" || member.Name == "DisplayId" ||
                    member.Name == "Model" || member.Name == "Type" || member.Name == "BaudRate" || member.Name == "ControllerId" || member.Name == "AdditionalSettings" ||
                    member.Name == nameof(TimingDisplayBase.AutoLastLap) || member.Name == nameof(TimingDisplayBase.LastLapOverridesWarnings) ||
                    member.Name == nameof(TimingDisplayBase.AutoChequeredFlag) || member.Name == nameof(TimingDisplayBase.ChequeredFlagOverridesWarnings) || member.Name == nameof(TimingDisplayBase.AutoFalseStart) || member.Name == nameof(TimingDisplayBase.HoldTime) ||
                    member.Name == nameof(TimingDisplayBase.ShowKnob) ||
                    member.Name == nameof(TimingDisplayBase.InfoTextColour) || member.Name == nameof(TimingDisplayBase.ShowClockWhenIdle) || member.Name == nameof(TimingDisplayBase.NumberColourOption) || member.Name == nameof(LedDisplay.Filter) || member.Name == nameof(WebSocketDisplayBase.Model) || member.Name == nameof(LedDisplay.DisplayType) || member.Name == nameof(WebSocketDisplayBase.DisplayType) || member.Name == nameof(WebSocketDisplayBase.ConnectionString) || member.Name == nameof(WebSocketDisplayBase.Port))
                {
                    return false;
                }
            }

            if (typeof(Model.Grids.GridTypeBase).IsAssignableFrom(member.DeclaringType))
            {
                if (member.Name == "TiebreakCategory" || member.Name == nameof(Model.Grids.GridTypeBase.AllowQualifyingMerges))
                {
                    return false;
                }
            }

            if (typeof(Model.Tiebreaks.GridTiebreakBase).IsAssignableFrom(member.DeclaringType) && member.Name == nameof(Model.Tiebreaks.WhenSetLaptimeTiebreak.LapTimeSelector))
            {
                return false;
            }

            if (typeof(Model.Penalties.PenaltyBase).IsAssignableFrom(member.DeclaringType))
            {
                if (member.Name == "FormattedPenalty" || member.Name == "ShortPenalty")
                {
                    return false;
                }
            }

            if (typeof(Model.Penalties.PenaltyTypeBase).IsAssignableFrom(member.DeclaringType))
            {
                if (member.Name == "CannotHaveValue" || member.Name == "PenaltyTypeOrder")
                {
                    return false;
                }
            }

            if (typeof(ClassificationOptionBase).IsAssignableFrom(member.DeclaringType) && member.Name == nameof(ClassificationOptionBase.Type))
            {
                return false;
            }

            // Members matching none of the exclusions above use the default automapping rules.
            return base.ShouldMap(member);
        }
    }
}
