/*
 * Creates a new championship under a given race class by copying another championship's scoring
 * and option settings, then announces it. In one transaction it loads the source championship and
 * the race class, and throws if either is missing; the command base turns that into an error
 * response. It then builds and saves the new championship and checks whether the class is a kart
 * class before committing. The saved entity is converted to a DTO, which is sent in a
 * ChampionshipAdded message, and its id is returned.
 */
using System;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model.Championships;
using RaceManagement.Timing.Engine.Model;
using NHibernate;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Notification;
using ObriNoService.Extensions;
using ObriNo.Core.Extensions;
using ObriNo.Core;
using RaceManagement.Core.Data.NHibernate;

namespace ObriNoService.Command
{
    public class CopyChampionshipImpl : CommandImplBase<CopyChampionshipArgs, CopyChampionshipArgs.Response>
    {
        private readonly ISession _nhSession;
        private readonly IMessenger _messenger;
        private readonly ITimingSettings _timingSettings;

        public CopyChampionshipImpl(ISession nhSession, IMessenger messenger, ITimingSettings timingSettings)
        {
            _nhSession = nhSession;
            _messenger = messenger;
            _timingSettings = timingSettings;
        }

        public override CopyChampionshipArgs.Response Execute(CopyChampionshipArgs args)
        {
            Contracts.Dto.ChampionshipInfo newChampionship;

            using (var transaction = _nhSession.BeginTransactionEx())
            {
                var champToCopy = _nhSession.Get<Championship>(args.ChampionshipIdToCopy);

                if (champToCopy == null)
                {
                    throw new Exception($"Championship {args.ChampionshipIdToCopy} not found");
                }

                var raceClass = _nhSession.Get<RaceManagement.Core.Model.RaceClass>(args.RaceClassId);

                if (raceClass == null)
                {
                    throw new Exception($"RaceClass {args.RaceClassId} not found");
                }

                // Only the listed settings are copied. The copy is always shown in lists and not
                // archived, and a blank or whitespace NewName or ChampionshipCode falls back to
                // the source value; for example, a NewName of "  " keeps the source name.
                var championship = new Championship
                {
                    RaceClass = raceClass,
                    Name = string.IsNullOrWhiteSpace(args.NewName) ? champToCopy.Name : args.NewName,
                    ChampionshipCode = string.IsNullOrWhiteSpace(args.ChampionshipCode) ? champToCopy.ChampionshipCode : args.ChampionshipCode,
                    ShowInList = true,
                    Archived = false,

                    MinEntry = champToCopy.MinEntry,
                    MembersOnly = champToCopy.MembersOnly,
                    MustCountNonMemberRounds = champToCopy.MustCountNonMemberRounds,

                    /*Structure*/
                    NumberOfRounds = champToCopy.NumberOfRounds,
                    HeatsPerRound = champToCopy.HeatsPerRound,
                    PreFinalsPerRound = champToCopy.PreFinalsPerRound,
                    FinalsPerRound = champToCopy.FinalsPerRound,
                    HeatsToDrop = champToCopy.HeatsToDrop,
                    PreFinalsToDrop = champToCopy.PreFinalsToDrop,
                    FinalsToDrop = champToCopy.FinalsToDrop,
                    RoundsToDrop = champToCopy.RoundsToDrop,
                    DropScoresFromRound = champToCopy.DropScoresFromRound,
                    MustCountRounds = champToCopy.MustCountRounds,
                    CombineRoundScores = champToCopy.CombineRoundScores,
                    DropScoreOption = champToCopy.DropScoreOption,

                    /*Options*/
                    SplitBySubClass = champToCopy.SplitBySubClass,
                    CanDropZeroScores = champToCopy.CanDropZeroScores,
                    MaximumZeroOrMissingScoresToCount = champToCopy.MaximumZeroOrMissingScoresToCount,
                    MustCountExclusions = champToCopy.MustCountExclusions,
                    SeparateNovices = champToCopy.SeparateNovices,
                    PenaltyThreshold = champToCopy.PenaltyThreshold,
                    ShowDriverNumber = champToCopy.ShowDriverNumber,
                    AutoUpload = champToCopy.AutoUpload,
                    LowHigh = champToCopy.LowHigh
                };

                _nhSession.Save(championship);

                // The kart-class lookup runs on the same NHibernate session before the commit, and
                // its result feeds the DTO conversion.
                bool isKartClass = new NhSessionWrapper(_nhSession).IsKartClass(championship.RaceClass.Id);

                transaction.Commit();

                
                // The transponder-map flag is passed as true only when
                // raceClass.IsOwnerDriver.IsFalse() holds and the UseTransponderMap setting is on.
                newChampionship = championship.ToChampionshipInfo(isKartClass, raceClass.IsOwnerDriver.IsFalse() && _timingSettings.UseTransponderMap);
            }

            // The notification is sent only after the transaction block has ended, so listeners
            // never hear about an uncommitted championship.
            if (newChampionship != null)
            {
                _messenger.Send(new ChampionshipAdded
                {
                    ChampionshipId = newChampionship.ChampionshipId,
                    NewChampionshipInfo = newChampionship
                });
            }

            // The returned id is read from the DTO built after the save, which is where the new
            // championship's id is available.
            return Success(new CopyChampionshipArgs.Response
            {
                NewChampionshipId = newChampionship.ChampionshipId
            });
        }

        public override void Dispose()
        {
            // Closes the injected NHibernate session and then runs the base disposal.
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}
