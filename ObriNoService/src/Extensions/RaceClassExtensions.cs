/*
 * Converts race classes and their sub-classes into DTOs, filling in derived number plate colours
 * from a CompetitorGroup. When no group is given, one is built with CompetitorGroup.DefaultFor
 * from the class and the transponder-map flag. Class-wide colours are asked for with an empty
 * sub-class code, and sub-class colours with each sub-class's Code. ToRaceClassInfo passes its
 * resolved group on to the sub-class mapping, so both levels read the same group.
 */
using System.Linq;
using ObriNoService.Contracts.Dto;
using RaceManagement.Core.Model;
using ObriNo.Core.Extensions;

namespace ObriNoService.Extensions
{
    public static class RaceClassExtensions
    {
        /// <summary>
        /// isKartClass is copied straight into the DTO and not worked out from the class.
        /// PenaltySchemeId is 0 when the class has no penalty scheme.
        /// </summary>
        public static RaceClassInfo ToRaceClassInfo(this RaceClass cls, CompetitorGroup grp, bool isKartClass, bool useTransponderMap)
        {
            // useTransponderMap is only used to build this default group. The DTO's
            // UseTransponderMap comes from the group, so a group passed in by the caller decides
            // it.
            if (grp == null)
                grp = CompetitorGroup.DefaultFor(cls, useTransponderMap);

            // The empty-string calls give the class-wide derived colours, and the calls with true
            // fill the novice fields.
            return new RaceClassInfo
            {
                RaceClassId = cls.Id,
                Code = cls.Code,
                Name = cls.Name,
                AllowPersonalTransponders = cls.AllowPersonalTx,
                AllowSubClassLapRecords = cls.AllowSubClassRecords,
                IsArchived = cls.Archived,
                IsChampClass = cls.IsChampionshipClass,
                IsMsaClass = cls.IsMsaClass,
                Precision = cls.TimingPrecision,
                SubClasses = ToSubClassInfos(cls.SubClasses, cls, grp, useTransponderMap),
                IsOwnerDriver = cls.IsOwnerDriver.IsTrue(),
                IsKartClass = isKartClass,
                PenaltySchemeId = cls.PenaltyScheme == null ? 0 : cls.PenaltyScheme.Id,
                NumberBgColour = cls.NumberBgColour,
                DerrivedNumberBgColour = grp.GetNumberPlateColour(string.Empty),
                NumberFgColour = cls.NumberFgColour,
                DerrivedNumberFgColour = grp.GetNumberPlateTextColour(string.Empty),
                NoviceNumberBgColour = cls.NoviceNumberBgColour,
                DerrivedNoviceNumberBgColour = grp.GetNumberPlateColour(string.Empty, true),
                NoviceNumberFgColour = cls.NoviceNumberFgColour,
                DerrivedNoviceNumberFgColour = grp.GetNumberPlateTextColour(string.Empty, true),
                UseTransponderMap = grp.UseTxMap
            };
        }

        /// <summary>
        /// Keeps the sub-classes' order. When called from ToRaceClassInfo, grp is already resolved,
        /// so useTransponderMap has no effect here.
        /// </summary>
        public static SubClassInfo[] ToSubClassInfos(this SubClass[] subClasses, RaceClass cls, CompetitorGroup grp, bool useTransponderMap)
        {
            return subClasses.Select(sc => sc.ToSubClassInfo(cls, grp, useTransponderMap)).ToArray();
        }

        /// <summary>
        /// Repeats the null-group fallback so that direct callers also get derived colours.
        /// </summary>
        public static SubClassInfo ToSubClassInfo(this SubClass sc, RaceClass cls, CompetitorGroup grp, bool useTransponderMap)
        {
            if (grp == null)
                grp = CompetitorGroup.DefaultFor(cls, useTransponderMap);

            // Derived colours are looked up by this sub-class's Code, unlike the class-level empty
            // code.
            return new SubClassInfo
            {
                Code = sc.Code,
                NumberBgColour = sc.NumberBgColour,
                NumberFgColour = sc.NumberFgColour,
                DerrivedNumberFgColour = grp.GetNumberPlateTextColour(sc.Code),
                DerrivedNumberBgColour = grp.GetNumberPlateColour(sc.Code),
                UseTransponderMap = grp.UseTxMap
            };
        }
    }
}
