/*
 * Applies an edit request to a stored championship inside one NHibernate transaction, then
 * announces the new state. Execute loads the championship, always overwrites the name, and
 * switches the race class only while the championship has no competitors. Most other settings are
 * copied only when the request carries a value, so a missing value leaves the stored setting
 * alone. After commit it builds a ChampionshipInfo DTO and sends ChampionshipUpdated through the
 * messenger once the transaction block has closed. The injected session is disposed together with
 * the handler.
 */
using System;
using System.Linq;
using ObriNo.Core.Extensions;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Notification;
using ObriNoService.Extensions;
using NHibernate;
using NHibernate.Linq;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model;
using RaceManagement.Core.Model.Championships;
using RaceManagement.Timing.Engine.Model;
using ObriNo.Core;

namespace ObriNoService.Command
{
	public class UpdateChampionshipImpl : CommandImplBase<UpdateChampionshipArgs, UpdateChampionshipArgs.Response>
	{
		private readonly ISession _nhSession;
		private readonly IMessenger _messenger;
		private readonly ITimingSettings _timingSettings;
		public UpdateChampionshipImpl(ISession nhSession, IMessenger messenger, ITimingSettings timingSettings)
		{
			_nhSession = nhSession;
			_messenger = messenger;
			_timingSettings = timingSettings;
		}
		public override UpdateChampionshipArgs.Response Execute(UpdateChampionshipArgs args)
		{
			Contracts.Dto.ChampionshipInfo newChampInfo;
			using (var tx = _nhSession.BeginTransactionEx())
			{
				var champ = _nhSession.Get<Championship>(args.ChampionshipId);

				if (champ == null)
					throw new Exception($"Championship {args.ChampionshipId} not found");

				champ.Name = args.NewName;
				// A class change is allowed only while there are no competitors; otherwise the
				// request fails before the new class is even looked up. Sending the current class
				// id skips this whole block.
				if (args.RaceClassId != champ.RaceClass.Id)
				{
					if (champ.Competitors.Any())
						throw new Exception("Cannot change class when the championship has competitors");
					var raceClass = _nhSession.Get<RaceClass>(args.RaceClassId);
					if (raceClass == null)
						throw new Exception($"RaceClass {args.RaceClassId} not found");

					champ.RaceClass = raceClass;
				}

				if (args.IsArchived.HasValue)
					champ.Archived = args.IsArchived.Value;

				if (args.MinimumEntry.HasValue)
					champ.MinEntry = args.MinimumEntry.Value;

				if (args.MembersOnly.HasValue)
					champ.MembersOnly = args.MembersOnly.Value;

				if (args.MustCountNonMemberScores.HasValue)
					champ.MustCountNonMemberRounds = args.MustCountNonMemberScores.Value;

				if (args.NumberOfRounds.HasValue)
					champ.NumberOfRounds = args.NumberOfRounds.Value;

				if (args.HeatsPerRound.HasValue)
					champ.HeatsPerRound = args.HeatsPerRound.Value;

				if (args.PreFinalsPerRound.HasValue)
					champ.PreFinalsPerRound = args.PreFinalsPerRound.Value;

				if (args.FinalsPerRound.HasValue)
					champ.FinalsPerRound = args.FinalsPerRound.Value;

				if (args.HeatsToDrop.HasValue)
					champ.HeatsToDrop = args.HeatsToDrop.Value;

				if (args.PreFinalsToDrop.HasValue)
					champ.PreFinalsToDrop = args.PreFinalsToDrop.Value;

				if (args.FinalsToDrop.HasValue)
					champ.FinalsToDrop = args.FinalsToDrop.Value;

				if (args.RoundsToDrop.HasValue)
					champ.RoundsToDrop = args.RoundsToDrop.Value;

				if (args.DropScoresFromRound.HasValue)
					champ.DropScoresFromRound = args.DropScoresFromRound.Value;

				if (args.AbandonedRounds != null)
					champ.AbandonedRounds = args.AbandonedRounds;

				if (args.MustCountRounds != null)
					champ.MustCountRounds = args.MustCountRounds;

				if (args.MandatoryRounds != null)
					champ.MandatoryRounds = args.MandatoryRounds;

				if (args.CombineRoundScores.HasValue)
					champ.CombineRoundScores = args.CombineRoundScores.Value;

				if (args.DropScoreOption.HasValue)
					champ.DropScoreOption = args.DropScoreOption.Value;

				if (args.SplitBySubClass.HasValue)
					champ.SplitBySubClass = args.SplitBySubClass.Value;

				// The flag is inverted on storage: MustCountZeroScores true sets CanDropZeroScores
				// false, and false sets it true.
				if (args.MustCountZeroScores.HasValue)
					champ.CanDropZeroScores = !args.MustCountZeroScores.Value;

				// Unlike its neighbours, this setting is copied without a presence check, so every
				// request overwrites it with whatever value it carries.
				champ.MaximumZeroOrMissingScoresToCount = args.MaximumZeroOrMissingScoresToCount;

				if (args.MustCountExclusions.HasValue)
					champ.MustCountExclusions = args.MustCountExclusions.Value;

				if (args.SeparateNovices.HasValue)
					champ.SeparateNovices = args.SeparateNovices.Value;

				if (args.PenaltyThreshold.HasValue)
					champ.PenaltyThreshold = args.PenaltyThreshold.Value;

				if (args.ChampionshipCode != null)
					champ.ChampionshipCode = args.ChampionshipCode;

				if (args.LowHighPoints.HasValue)
					champ.LowHigh = args.LowHighPoints.IsTrue();

				if (args.AutoUpload.HasValue)
					champ.AutoUpload = args.AutoUpload.Value;

				if (args.ShowDriverNumber.HasValue)
					champ.ShowDriverNumber = args.ShowDriverNumber.Value;

				// The whole bonus list is replaced by new entities built from each round number
				// and points pair; an empty array clears it.
				if (args.BonusPoints != null)
					champ.BonusPoints = args.BonusPoints.Select(x => new ChampionshipBonusPoints { RoundNumber = x.RoundNumber, Points = x.Points}).ToList();

				// The kart-class check runs through the session while the transaction is still
				// open, and its result feeds the DTO built below.
				var isKart = new NhSessionWrapper(_nhSession).IsKartClass(champ.RaceClass.Id);
				tx.Commit();
				// The DTO's transponder-map flag is true only when the timing settings enable the
				// map and the class's IsOwnerDriver is false.
				newChampInfo = champ.ToChampionshipInfo(isKart, _timingSettings.UseTransponderMap && champ.RaceClass.IsOwnerDriver.IsFalse());
			}
			
			// If the conversion yields null, no notification is sent, but the committed changes
			// stay.
			if (newChampInfo != null)
				_messenger.Send(new ChampionshipUpdated {ChampionshipId = args.ChampionshipId, NewChampionshipInfo = newChampInfo});

			return Success(new UpdateChampionshipArgs.Response());
		}
		/// <summary>
		/// Disposes the injected session before the base class cleanup.
		/// </summary>
		public override void Dispose()
		{
			_nhSession.Dispose();
			base.Dispose();
		}
	}
}
