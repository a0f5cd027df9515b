/*
 * Adds a championship for an existing race class inside one NHibernate transaction. Each optional
 * argument is copied onto the new entity only when the caller supplied it, so omitted fields keep
 * the entity's own defaults. AddChampionship binds the command name to its argument, response and
 * implementation types, and AddChampionshipImpl does the work with an injected session, messenger
 * and timing settings. After the commit the entity is mapped to a ChampionshipInfo and broadcast
 * as a ChampionshipAdded notification. The response itself carries no data. UpdateChampionship
 * binds a second command name in the same way.
 */
using System.Linq;
using ObriNoService.Contracts;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Notification;
using ObriNoService.Extensions;
using RaceManagement.Core;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model;
using RaceManagement.Core.Model.Championships;
using RaceManagement.Timing.Engine.Model;
using ISession = NHibernate.ISession;
using ObriNo.Core;
using ObriNo.Core.Extensions;

namespace ObriNoService.Command
{
    public class AddChampionship : CommandBase<AddChampionshipArgs, AddChampionshipArgs.Response, AddChampionshipImpl>
    {
        public override string Name => AddChampionshipArgs.Command;
    }

    public class AddChampionshipImpl : CommandImplBase<AddChampionshipArgs, AddChampionshipArgs.Response>
    {
        private readonly ISession _nhSession;
        private readonly IMessenger _messenger;
        private readonly ITimingSettings _timingSettings;

        public AddChampionshipImpl(ISession nhSession, IMessenger messenger, ITimingSettings timingSettings)
        {
            _nhSession = nhSession;
            _messenger = messenger;
            _timingSettings = timingSettings;
        }

        public override AddChampionshipArgs.Response Execute(AddChampionshipArgs args)
        {
            // Declared outside the transaction block so the notification can be sent only after
            // the transaction has been committed and disposed.
            ChampionshipInfo addedChampionship = null;

            using (var tx = _nhSession.BeginTransactionEx())
            {
                var newChampionship = new Championship
                {
                    Name = args.NewName,
                };
                // The race class is looked up before anything is saved, so an unknown id throws
                // with nothing written and the transaction is disposed without Commit.
                var rClass = _nhSession.Get<RaceClass>(args.RaceClassId);
                if (rClass == null)
                {
                    throw new System.Exception($"RaceClass {args.RaceClassId} not found");
                }
                newChampionship.RaceClass = rClass;
                // New championships are always listed; no argument changes this flag.
                newChampionship.ShowInList = true;

                // Every block below follows one rule: a null argument leaves the entity's default
                // in place, and a supplied value overwrites it. For ChampionshipCode and the list
                // arguments AbandonedRounds, MustCountRounds and MandatoryRounds, the reference
                // itself is assigned rather than a .Value.
                if (args.IsArchived != null)
                {
                    newChampionship.Archived = args.IsArchived.Value;
                }
                if (args.MinimumEntry != null)
                {
                    newChampionship.MinEntry = args.MinimumEntry.Value;
                }
                if (args.MembersOnly != null)
                {
                    newChampionship.MembersOnly = args.MembersOnly.Value;
                }
                if (args.MustCountNonMemberScores != null) //nullable field
                {
                    newChampionship.MustCountNonMemberRounds = args.MustCountNonMemberScores.Value;
                }
                if (args.NumberOfRounds != null)
                {
                    newChampionship.NumberOfRounds = args.NumberOfRounds.Value;
                }
                if (args.HeatsPerRound != null)
                {
                    newChampionship.HeatsPerRound = args.HeatsPerRound.Value;
                }
                if (args.PreFinalsPerRound != null)
                {
                    newChampionship.PreFinalsPerRound = args.PreFinalsPerRound.Value;
                }
                if (args.FinalsPerRound != null)
                {
                    newChampionship.FinalsPerRound = args.FinalsPerRound.Value;
                }
                if (args.HeatsToDrop != null)
                {
                    newChampionship.HeatsToDrop = args.HeatsToDrop.Value;
                }
                if (args.PreFinalsToDrop != null)
                {
                    newChampionship.PreFinalsToDrop = args.PreFinalsToDrop.Value;
                }
                if (args.FinalsToDrop != null)
                {
                    newChampionship.FinalsToDrop = args.FinalsToDrop.Value;
                }
                if (args.RoundsToDrop != null)
                {
                    newChampionship.RoundsToDrop = args.RoundsToDrop.Value;
                }
                if (args.DropScoresFromRound != null)
                {
                    newChampionship.DropScoresFromRound = args.DropScoresFromRound.Value;
                }
                if (args.AbandonedRounds != null)
                {
                    newChampionship.AbandonedRounds = args.AbandonedRounds;
                }
                if (args.MustCountRounds != null)
                {
                    newChampionship.MustCountRounds = args.MustCountRounds;
                }
                if (args.MandatoryRounds != null)
                {
                    newChampionship.MandatoryRounds = args.MandatoryRounds;
                }
                if (args.CombineRoundScores != null)
                {
                    newChampionship.CombineRoundScores = args.CombineRoundScores.Value;
                }
                if (args.DropScoreOption != null)
                {
                    newChampionship.DropScoreOption = args.DropScoreOption.Value;
                }
                if (args.SplitBySubClass != null)
                {
                    newChampionship.SplitBySubClass = args.SplitBySubClass.Value;
                }
                if (args.MustCountZeroScores != null)
                {
                    // The flag is inverted on the way in: MustCountZeroScores true stores
                    // CanDropZeroScores false, and false stores true.
                    newChampionship.CanDropZeroScores = !args.MustCountZeroScores.Value;
                }
                // Unlike its neighbours, this field is assigned with no null check, so whatever
                // the argument holds, an absent value included, replaces the entity's default.
                newChampionship.MaximumZeroOrMissingScoresToCount = args.MaximumZeroOrMissingScoresToCount;
                if (args.MustCountExclusions != null)
                {
                    newChampionship.MustCountExclusions = args.MustCountExclusions.Value;
                }
                if (args.SeparateNovices != null)
                {
                    newChampionship.SeparateNovices = args.SeparateNovices.Value;
                }
                if (args.PenaltyThreshold != null)
                {
                    newChampionship.PenaltyThreshold = args.PenaltyThreshold.Value;
                }
                if (args.ChampionshipCode != null)
                {
                    newChampionship.ChampionshipCode = args.ChampionshipCode;
                }
                if (args.AutoUpload != null)
                {
                    newChampionship.AutoUpload = args.AutoUpload.Value;
                }
                if (args.LowHighPoints != null)
                {
                    newChampionship.LowHigh = args.LowHighPoints.IsTrue();
                }
                if (args.BonusPoints != null)
                {
                    // Each supplied entry becomes a new ChampionshipBonusPoints with the same
                    // round number and points, and the resulting list replaces the entity's list.
                    newChampionship.BonusPoints = args.BonusPoints.Select(x => new ChampionshipBonusPoints
                    {
                        RoundNumber = x.RoundNumber,
                        Points = x.Points
                    }).ToList();
                }
                if (args.ShowDriverNumber != null)
                {
                    newChampionship.ShowDriverNumber = args.ShowDriverNumber.IsTrue();
                }

                _nhSession.Save(newChampionship);

                // The kart-class check goes through the same session while the transaction is
                // still open, using the id of the race class loaded above.
                var isKartClass = new NhSessionWrapper(_nhSession).IsKartClass(newChampionship.RaceClass.Id);

                tx.Commit();

                // Mapped after Commit. The second argument is true only when the class's
                // IsOwnerDriver is false and the global UseTransponderMap setting is on; for
                // example, an owner-driver class with the map enabled gives false.
                addedChampionship = newChampionship.ToChampionshipInfo(isKartClass, 
                    newChampionship.RaceClass.IsOwnerDriver.IsFalse() && _timingSettings.UseTransponderMap);
            }

            // Reached only once the using block has finished without an exception, so subscribers
            // hear about the championship after the commit has run. Any exception above skips the
            // notification.
            if (addedChampionship != null)
            {
                _messenger.Send(new ChampionshipAdded { ChampionshipId = addedChampionship.ChampionshipId, NewChampionshipInfo = addedChampionship });
            }

            return Success(new AddChampionshipArgs.Response());
        }

        /// <summary>
        /// The injected session is disposed before the base class, so the session's lifetime ends
        /// with this command instance.
        /// </summary>
        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
    
    /// <summary>
    /// Only the name binding lives here; the work is done by UpdateChampionshipImpl.
    /// </summary>
    public class UpdateChampionship : CommandBase<UpdateChampionshipArgs, UpdateChampionshipArgs.Response, UpdateChampionshipImpl>
    {
        public override string Name => UpdateChampionshipArgs.Command;
    }
}
