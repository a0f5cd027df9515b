/*
 * Holds the editable grid settings of a timed session: which earlier sessions or merges qualify,
 * position ranges, reverse-grid counts, class splits and a repecharge session. The base class
 * loads its fields from a SessionInfo's GridType and lists the qualifying candidates as checkable
 * items. It raises ValueChanged on every property set, including any property change on a
 * candidate item. Subclasses decide dirtiness and validity and write the state into
 * UpdateSessionParams: one carries no grid type, the other ties the grid to a merge and its letter
 * groups. GridTypeViewModel pairs an id and name with one of these option sets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Subjects;
using System.Runtime.CompilerServices;
using ObriNo.Core.UI.Infrastructure;
using ObriNo.UI.CommonViewModels;
using Privenex.Licencing;
using ObriNoService.Client;
using ObriNoService.Contracts.Dto;
using Caliburn.Micro;

namespace ObriNo.UI.Modules.Timing.Flyouts.Session
{
	public class GridTypeViewModel
	{
		public int GridTypeId { get; set; }

		public bool IsSpecific { get; set; }

		public string Name { get; set; }

		public GridTypeOptionsViewModelBase GridTypeOptions { get; set; }
	}

	public abstract class GridTypeOptionsViewModelBase : NotifyObject
	{
		/// <summary>
		/// A plain Subject does not replay, so subscribers see only changes raised after they
		/// subscribe, not the ones raised while the constructor runs.
		/// </summary>
		private readonly Subject<Unit> _valueChangedSubject = new Subject<Unit>();

		private readonly IEnumerable<SessionListInfo> _allSessions;
		private readonly Func<SessionListInfo, bool> _qualifyingSessionSelector;
		private readonly bool _allowMultipleSelectedSessions;
		/// <summary>
		/// Ids taken from the constructor's qualifyingSessions; when non-empty they decide the
		/// initial ticks instead of the session's stored GridType.
		/// </summary>
		private readonly List<int> _selectedQualifyingSessionIds;

		private bool _repecharge;
		private bool _selectQualifiers;
		private SessionListInfo _selectedRepechargeSession;
		private bool _allQualify;
		private short? _fromPosition;
		private short? _toPosition;
		private short _numberToPromote;
		private int _reverseTop;
		private bool _splitGridByClass;
		private bool _enableFromPosition;
		private bool _splitGridBySubClass;
		private IEnumerable<SessionListInfo> _repechargeSessions;
		private bool _includeDnfInReverseGrids;
		private bool _includeDnsInReverseGrids;
		private bool _includeDsqInReverseGrids;

		protected GridTypeOptionsViewModelBase(SessionInfo session, IEnumerable<SessionListInfo> allSessions, int gridTypeId, Func<SessionListInfo, bool> qualifyingSessionSelector, IEnumerable<SessionListInfo> qualifyingSessions, bool allowMultipleSelectedSessions)
		{
			_allSessions = allSessions;
			_qualifyingSessionSelector = qualifyingSessionSelector;
			_allowMultipleSelectedSessions = allowMultipleSelectedSessions;
			// Session must be assigned before FilterQualifyingSessions runs, because that method
			// reads Session.GridType when no ids were passed in.
			Session = session;

			_selectedQualifyingSessionIds = qualifyingSessions
				.Select(x => x.Id)
				.ToList();

			// The collection must exist before FilterQualifyingSessions clears and refills it.
			AvailableQualifyingSessions = new BindableCollection<CheckedSelectionItem<SessionListInfo>>();
			FilterQualifyingSessions();

			// The SelectQualifiers setter also sets AllQualify to the inverse value, so a session
			// without a GridType starts with AllQualify true.
			SelectQualifiers = session.GridType != null && !session.GridType.AllQualify;
			FromPosition = session.GridType?.FromPosition;
			ToPosition = session.GridType?.ToPosition;
			ReverseTop = session.GridType?.ReverseTop ?? 0;
			IncludeDnfInReverseGrids = session.GridType?.IncludeDnfInReverseGrids ?? false;
			IncludeDnsInReverseGrids = session.GridType?.IncludeDnsInReverseGrids ?? false;
			IncludeDsqInReverseGrids = session.GridType?.IncludeDsqInReverseGrids ?? false;

			SplitGridByClass = session.SplitGridByClass;
			SplitGridBySubClass = session.SplitGridBySubClass;

			// Repecharge is on only for a positive RepechargeSessionId; the lookup below yields
			// null if no entry in allSessions has that id.
			Repecharge = session.GridType != null && session.GridType.RepechargeSessionId.HasValue && session.GridType.RepechargeSessionId > 0;
			SelectedRepechargeSession = Repecharge ? allSessions.FirstOrDefault(s => s.Id == session.GridType.RepechargeSessionId) : null;
			// The offered repecharge sessions are those whose GridTypeId equals this option set's
			// gridTypeId.
			RepechargeSessions = allSessions.Where(s => s.GridTypeId == gridTypeId).ToList();
			NumberToPromote = session.GridType?.NumberToPromote ?? 0;

			// Applies the selection rules to the initial ticks with no session singled out; for
			// example, two ticked sessions force FromPosition to 0 and disable it, overriding the
			// value loaded above.
			OnSessionSelectionsChanged(0, false);
		}

		protected SessionInfo Session { get; private set; }

		/// <summary>
		/// Rebuilds the checkable list from every session that passes the selector, ticking at most
		/// one, or up to 999 when multiples are allowed, in source order.
		/// </summary>
		public void FilterQualifyingSessions()
		{
			// Ticked set: the constructor ids if there are any, otherwise the stored GridType ids,
			// matched against QualifyingSessionIds for plain sessions and QualifyingMergeIds for
			// combined ones; with no GridType nothing is ticked.
			var selectedSessions = _allSessions
				.Where(_qualifyingSessionSelector)
				.Where(s => _selectedQualifyingSessionIds.Any() ?
					_selectedQualifyingSessionIds.Contains(s.Id) :
					Session.GridType != null && (s.Type == SessionListTypeInfo.Session && Session.GridType.QualifyingSessionIds.Contains(s.Id) ||
												 s.Type == SessionListTypeInfo.Combined && Session.GridType.QualifyingMergeIds.Contains(s.Id)))
                .Take(_allowMultipleSelectedSessions ? 999 : 1)
				.ToList();

			AvailableQualifyingSessions.Clear();
			AvailableQualifyingSessions.AddRange(_allSessions
				.Where(_qualifyingSessionSelector)
				.Select(s =>
				{
					var selected = selectedSessions.Contains(s);
					// Ticking or unticking calls OnSessionSelectionsChanged with this session's
					// id, and any property change on the item raises ValueChanged.
					var item = new CheckedSelectionItem<SessionListInfo>
					{
						Id = s.Id,
						Name = s.Name,
						Item = s,
						Selected = selected,
						SelectedChanged = isSelected => OnSessionSelectionsChanged(s.Id, isSelected)
					};
					item.PropertyChanged += (sender, args) => OnValueChanged();
					return item;
				}));
		}

		/// <summary>
		/// Enforces the selection rules after a tick change: in single mode a newly ticked session
		/// unticks the others, then FromPosition stays enabled only while no more than one session
		/// is ticked.
		/// </summary>
		private void OnSessionSelectionsChanged(int sessionId, bool selected)
		{
			// when only one selection is allowed, deselect every other selected session
			if (selected && !_allowMultipleSelectedSessions)
			{
				foreach (var item in AvailableQualifyingSessions)
				{
					if (item.Id != sessionId && item.Selected)
					{
						item.Deselect();
					}
				}
			}

			// The count is taken after the deselects above; for example, three ticks in multi mode
			// reset FromPosition to 0 and lock it.
			if (AvailableQualifyingSessions.Count(x => x.Selected) > 1)
			{
				FromPosition = 0;
				EnableFromPosition = false;
			}
			else
			{
				EnableFromPosition = true;
			}
		}

		public IObservable<Unit> ValueChanged
		{
			get { return _valueChangedSubject; }
		}

		public bool AllQualify
		{
			get { return _allQualify; }
			set { SetAndNotify(ref _allQualify, value); }
		}

		public bool EnableFromPosition
		{
			get { return _enableFromPosition; }
			set { SetAndNotify(ref _enableFromPosition, value); }
		}

		public short? FromPosition
		{
			get { return _fromPosition; }
			set { SetAndNotify(ref _fromPosition, value); }
		}

		public short? ToPosition
		{
			get { return _toPosition; }
			set { SetAndNotify(ref _toPosition, value); }
		}

		public short NumberToPromote
		{
			get { return _numberToPromote; }
			set { SetAndNotify(ref _numberToPromote, value); }
		}

		public int ReverseTop
		{
			get { return _reverseTop; }
			set {
				// The three Enable flags are derived from ReverseTop, so each change re-notifies
				// them; setting it to 0 turns all three include options off.
				SetAndNotify(ref _reverseTop, value);
				NotifyOfPropertyChange(nameof(EnableIncludeDnfInReverseGrids));
				NotifyOfPropertyChange(nameof(EnableIncludeDnsInReverseGrids));
				NotifyOfPropertyChange(nameof(EnableIncludeDsqInReverseGrids));
			}
		}

		public bool IncludeDnfInReverseGrids
		{
			get { return _includeDnfInReverseGrids; }
			set { SetAndNotify(ref _includeDnfInReverseGrids, value); }
		}

		public bool EnableIncludeDnfInReverseGrids => ReverseTop > 0;

		public bool IncludeDnsInReverseGrids
		{
			get { return _includeDnsInReverseGrids; }
			set { SetAndNotify(ref _includeDnsInReverseGrids, value); }
		}

		public bool EnableIncludeDnsInReverseGrids => ReverseTop > 0;

		public bool IncludeDsqInReverseGrids
		{
			get { return _includeDsqInReverseGrids; }
			set { SetAndNotify(ref _includeDsqInReverseGrids, value); }
		}

		public bool EnableIncludeDsqInReverseGrids => ReverseTop > 0;

		public bool SplitGridByClass
		{
			get { return _splitGridByClass; }
			set { SetAndNotify(ref _splitGridByClass, value); }
		}

		public bool SplitGridBySubClass
		{
			get { return _splitGridBySubClass; }
			set { SetAndNotify(ref _splitGridBySubClass, value); }
		}

		public IObservableCollection<CheckedSelectionItem<SessionListInfo>> AvailableQualifyingSessions { get; private set; }

		public IEnumerable<SessionListInfo> RepechargeSessions
		{
			get { return _repechargeSessions; }
			// Assigned in the constructor; this setter raises no change notification.
			private set { _repechargeSessions = value; }
		}

		public bool Repecharge
		{
			get { return _repecharge; }
			set { SetAndNotify(ref _repecharge, value); }
		}

		public SessionListInfo SelectedRepechargeSession
		{
			get { return _selectedRepechargeSession; }
			set { SetAndNotify(ref _selectedRepechargeSession, value); }
		}

		public bool SelectQualifiers
		{
			get { return _selectQualifiers; }
			set
			{
				SetAndNotify(ref _selectQualifiers, value);
				// AllQualify is kept as the inverse of SelectQualifiers, so one change here raises
				// ValueChanged twice, once for each property.
				AllQualify = !value;
			}
		}

		protected void OnValueChanged()
		{
			_valueChangedSubject.OnNext(Unit.Default);
		}

		/// <summary>
		/// ValueChanged fires even when Set leaves the value unchanged, because OnValueChanged is
		/// called regardless of Set's outcome.
		/// </summary>
		private void SetAndNotify<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
		{
			Set(ref field, value, propertyName);
			OnValueChanged();
		}

		public abstract bool IsDirty();
		public abstract bool IsValid();
		public abstract void SaveChanges(UpdateSessionParams args);
	}

	/// <summary>
	/// Options for a session without a grid: the empty session list and a selector that rejects
	/// everything leave no qualifying candidates, leaving the auto-assign and expect-all flags plus
	/// the inherited class splits.
	/// </summary>
	public class NoGridTypeOptionsViewModel : GridTypeOptionsViewModelBase
	{
		private readonly int _numberOfGroups;
		private bool _expectAllInGroups;
		private bool _autoAssignTx;

		public NoGridTypeOptionsViewModel(SessionInfo session, int numberOfGroups)
			: base(session, Enumerable.Empty<SessionListInfo>(), 0, si => false, Enumerable.Empty<SessionListInfo>(), false)
		{
			_numberOfGroups = numberOfGroups;

			AutoAssignTx = session.AutoAssignTx;
			ExpectAllInGroups = session.ExpectAllInGroups;
		}

		public bool AutoAssignTx
		{
			get { return _autoAssignTx; }
			set
			{
				// Uses Set followed by OnValueChanged because SetAndNotify is private to the base
				// class.
				Set(ref _autoAssignTx, value);
				OnValueChanged();
			}
		}

		public bool ExpectAllInGroups
		{
			get { return _expectAllInGroups; }
			set
			{
				Set(ref _expectAllInGroups, value);
				OnValueChanged();
			}
		}

		/// <summary>
		/// With exactly one group, the label leaves out the group wording.
		/// </summary>
		public string ExpectAllText => _numberOfGroups == 1 ? "Add all competitors to session" : "Add all competitors in selected group(s) to session";

		public override bool IsDirty()
		{
			// Compares only this class's two flags against the loaded session.
			return Session != null && 
				(Session.AutoAssignTx != AutoAssignTx || Session.ExpectAllInGroups != ExpectAllInGroups);
		}

		public override bool IsValid()
		{
			return Session != null;
		}

		public override void SaveChanges(UpdateSessionParams args)
		{
			// No grid type is written; only the session flags and the class splits are carried in
			// the update.
			args.GridTypeInfo = null;
			args.ExpectAllInGroups = ExpectAllInGroups;
			args.AutoAssignTx = AutoAssignTx;
			args.SplitGridByClass = SplitGridByClass;
			args.SplitGridBySubClass = SplitGridBySubClass;
		}
	}

	/// <summary>
	/// Options for a grid built from a merge result: candidates are combined sessions or sessions
	/// with GridTypeId 5, none of them listed because the selector rejects all, plus a merge picker
	/// and its letter groups.
	/// </summary>
	public class MergeResultGridTypeOptionsViewModel : GridTypeOptionsViewModelBase
	{
		private readonly IEnumerable<SessionListInfo> _allMerges;

		private SessionListInfo _selectedMerge;

		public MergeResultGridTypeOptionsViewModel(SessionInfo session, IEnumerable<SessionListInfo> allSessions, IEnumerable<SessionListInfo> allMerges, MergeInfo selectedMerge, string[] mergeGroups)
			: base(session, allSessions.Where(s => s.Type == SessionListTypeInfo.Combined || s.GridTypeId == 5), 5, si => false, Enumerable.Empty<SessionListInfo>(), false)
		{
			_allMerges = allMerges;
			// Merges begins with a placeholder entry whose Id is left unset, ahead of the real
			// merges; IsValid needs a positive Id.
			Merges = new BindableCollection<SessionListInfo>(new[] { new SessionListInfo { Name = "<select merge>" } }.Concat(_allMerges));
			MergeGroups = new BindableCollection<SelectionItem<string>>();
			// SelectedMergeGroups is filled from mergeGroups before SelectedMerge is assigned, so
			// SetQualifyingGroups can keep those codes.
			SelectedMergeGroups = new BindableCollection<SelectionItem<string>>(mergeGroups.Select(x => new SelectionItem<string> { Code = x, Name = x }));
			// With no selectedMerge the first entry, the placeholder, is chosen; a selectedMerge
			// id that is not in the list leaves SelectedMerge null and produces no groups.
			SelectedMerge = Merges.FirstOrDefault(x => selectedMerge == null || x.Id == selectedMerge.Id);
		}

		public IObservableCollection<SessionListInfo> Merges { get; private set; }

		public IObservableCollection<SelectionItem<string>> MergeGroups { get; private set; }

		public SessionListInfo SelectedMerge
		{
			get { return _selectedMerge; }
			set
			{
				Set(ref _selectedMerge, value);
				// A null merge yields zero groups, which empties both group lists.
				SetQualifyingGroups(value == null ? 0 : value.NumberOfQualifyingGroups);
				OnValueChanged();
			}
		}

		public IObservableCollection<SelectionItem<string>> SelectedMergeGroups { get; private set; }

		/// <summary>
		/// Rebuilds the letter groups for the merge and keeps only earlier selections that still
		/// exist; numberOfGroups indexes Groups, so it must lie between 0 and 14. For example, 3
		/// groups with B and E selected before give A, B, C with only B selected.
		/// </summary>
		private void SetQualifyingGroups(int numberOfGroups)
		{
			var existingSelections = SelectedMergeGroups.Select(x => x.Code).ToList();
            MergeGroups.Clear();
			MergeGroups.AddRange(Enumerable.Range(0, numberOfGroups).Select(x => new SelectionItem<string>{ Code = Groups[x], Name = Groups[x] }));
			SelectedMergeGroups.Clear();
			SelectedMergeGroups.AddRange(MergeGroups.Where(g => existingSelections.Contains(g.Code)));
		}

		private static readonly string[] Groups = { "A", "B", "C", "D", "E", "F", "G", "H", "I", "J", "K", "L", "M", "N" };

		public class QualifyingGroupsViewModel
		{
			public string Name { get; set; }

			public string[] Groups { get; set; }
		}

		public override bool IsDirty()
		{
			// Reports changes unconditionally, without comparing against Session.
			return true;
		}

		public override bool IsValid()
		{
			// A real merge is required, then any one clause is enough; for example ToPosition 10 with FromPosition null passes
			// because null is read as 0, while a null ToPosition fails the position comparisons.
			return SelectedMerge != null && SelectedMerge.Id > 0 && (!Repecharge || (SelectedRepechargeSession != null && AllQualify)
				|| (ToPosition >= 0 && AllQualify) || ToPosition >= (FromPosition ?? 0));
		}

		public override void SaveChanges(UpdateSessionParams args)
		{
			// Call this only after IsValid passes: SelectedMerge is read without a check, and
			// args.GridTypeInfo must already be set by the caller.
			args.MergeId = SelectedMerge.Id;
			args.QualifyingGroups = SelectedMergeGroups.Select(g => g.Code).ToArray();
			args.SplitGridByClass = SplitGridByClass;
			args.SplitGridBySubClass = SplitGridBySubClass;

			// Repecharge values are written only when both the flag and a session are set;
			// otherwise both fields are cleared to null.
			if (Repecharge &&  SelectedRepechargeSession != null)
			{
				args.GridTypeInfo.RepechargeSessionId = SelectedRepechargeSession.Id;
				args.GridTypeInfo.NumberToPromote = NumberToPromote;
			}
			else
			{
				args.GridTypeInfo.RepechargeSessionId = null;
				args.GridTypeInfo.NumberToPromote = null;
			}

			args.GridTypeInfo.AllQualify = AllQualify;
			args.GridTypeInfo.FromPosition = FromPosition;
			args.GridTypeInfo.ToPosition = ToPosition;
		}
	}
}
