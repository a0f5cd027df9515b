/*
 * Creates a race class with its sub classes and optional penalty scheme, then announces it.
 * Execute copies the request into a new RaceClass, linking a penalty scheme only for a positive
 * id. Inside the transaction it saves the class, asks the database whether it is a kart class, and
 * then commits. It builds a RaceClassInfo from the saved class, sends RaceClassAdded when that is
 * not null, and always returns the new id.
 */
using System.Linq;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Notification;
using ObriNoService.Extensions;
using NHibernate;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model;
using ObriNo.Core;
using RaceManagement.Timing.Engine.Model;
using AddRaceClassArgs = ObriNoService.Contracts.Command.AddRaceClassArgs;
using AddRaceClassResponse = ObriNoService.Contracts.Command.AddRaceClassArgs.Response;

namespace ObriNoService.Command
{
	/// <summary>
	/// Command to add a race class
	/// </summary>
	public class AddRaceClass : CommandBase<AddRaceClassArgs, AddRaceClassResponse, AddRaceClassImpl>
	{
		#region Overrides of CommandBase<AddRaceClassArgs,AddRaceClassResponse>

		/// <summary>
		/// Returns the contract's Command constant as this command's name.
		/// </summary>
		public override string Name
		{
			get { return AddRaceClassArgs.Command; }
		}

		#endregion
	}

	/// <summary>
	/// Command to add a race class
	/// </summary>
	public class AddRaceClassImpl : CommandImplBase<AddRaceClassArgs, AddRaceClassResponse>
	{
		private readonly ISession _nhSession;
		private readonly IMessenger _messenger;
		/// <summary>
		/// Used only to decide whether the returned class info uses the transponder map.
		/// </summary>
		private readonly ITimingSettings _timingSettings;
		
		public AddRaceClassImpl(ISession nhSession, IMessenger messenger, ITimingSettings timingSettings)
		{
			_nhSession = nhSession;
			_messenger = messenger;
			_timingSettings = timingSettings;
		}

		#region overrides of CommandImpleBase<AddRaceClassArgs,AddRaceClassArgs.Response>

		public override AddRaceClassResponse Execute(AddRaceClassArgs args)
		{
			Contracts.Dto.RaceClassInfo raceClassInfo;
			var raceClassId = 0;
			using (var tx = _nhSession.BeginTransactionEx())
			{
				// SubClasses must not be null. Each requested sub class becomes a SubClass
				// carrying only its code and number colours.
				var raceClass = new RaceClass
				{
					Code = args.Code,
					Name = args.Name,
					AllowPersonalTx = args.AllowPersonalTransponders,
					AllowSubClassRecords = args.AllowSubClassLapRecords,
					Archived = args.IsArchived,
					IsChampionshipClass = args.IsChampClass,
					IsMsaClass = false, // depricated
					SubClasses = args.SubClasses.Select(sc => new SubClass
					                           	{
					                           		Code = sc.Code,
					                           		NumberBgColour = sc.NumberBgColour,
					                           		NumberFgColour = sc.NumberFgColour,
					                           	}).ToArray(),
					TimingPrecision = args.Precision,
					IsOwnerDriver = args.IsOwnerDriver,
					NumberBgColour = args.NumberBgColour,
					NumberFgColour = args.NumberFgColour,
					NoviceNumberBgColour = args.NoviceNumberBgColour,
					NoviceNumberFgColour = args.NoviceNumberFgColour,
				};

				// A zero or negative id means no penalty scheme. Session.Get returns null for an
				// unknown id, which leaves the class without a scheme.
				if (args.PenaltySchemeId > 0)
				{
					var penaltyScheme = _nhSession.Get<RaceManagement.Core.Model.Penalties.PenaltyScheme>(args.PenaltySchemeId);
					raceClass.PenaltyScheme = penaltyScheme;
				}

				_nhSession.Save(raceClass);
				// This runs after Save and before Commit, so the new class's id exists and the
				// query runs inside the same transaction.
				var isKartClass = new RaceManagement.Core.Data.NHibernate.NhSessionWrapper(_nhSession).IsKartClass(raceClass.Id);
				tx.Commit();
				// The third argument is true only for a class that is not owner-driver while
				// timing uses the transponder map. For example, IsOwnerDriver false with
				// UseTransponderMap true gives true, and IsOwnerDriver true always gives false.
				raceClassInfo = raceClass.ToRaceClassInfo(null, isKartClass, !args.IsOwnerDriver && _timingSettings.UseTransponderMap);
				raceClassId = raceClass.Id;
			}

			// Only a non-null class info is announced. The id is returned either way.
			if(raceClassInfo != null)
				_messenger.Send(new RaceClassAdded
				{
					RaceClassId = raceClassId,
					NewRaceClassInfo = raceClassInfo,
				});

			return Success(new AddRaceClassResponse
			{
				RaceClassId = raceClassId,
			});
		}

		public override void Dispose()
		{
			_nhSession.Dispose();
			base.Dispose();
		}
		#endregion
	}
}
