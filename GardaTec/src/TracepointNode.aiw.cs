/*
 * Leaf view-model for one CodedTracepoint. Name, location, symbol, event count, check state and
 * level are read from the tracepoint, and edits go back to the model as rename or operation
 * requests. The node listens to the tracepoint's PropertyChanged and re-raises the matching view
 * properties, regrouping when the summary changes. Dispose unsubscribes, leaves the shared list
 * and sets a flag so that late events are ignored.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Dravidor.Core.Tools;
using GardaTec.Debugging.Tracing.ToolWindows;
using DravidorDevTools.Debugging;

public class TracepointNode : TreeNodeBase2, ITracepointLeafNode, ITracepointNodeBase
{
	public readonly int Index;
	private readonly List<TracepointNode> _allTracepoints;
	/// <summary>
	/// Last values handed out, so later checks can raise changes only when something actually
	/// differs.
	/// </summary>
	int? _lastAttachedTracepointEventCount;
	bool? _lastAreAttachedEventsAvailableResult;
	bool _disconnected;

	/// <summary>The node of a tracepoint, the index-th of the tree; it is one of allTracepoints while it lives and follows the tracepoint's changes.</summary>
	internal TracepointNode(TracepointTree model, TreeNodeBase2 parent, CodedTracepoint tracepoint, int index, List<TracepointNode> allTracepoints) : base(model, parent)
	{
		Tracepoint = tracepoint;
		Index = index;
		_allTracepoints = allTracepoints;
		_allTracepoints.Add(this);
		Tracepoint.PropertyChanged += AttachedTracepoint_PropertyChanged;
	}

	public override string Name => Tracepoint.GetUniqueName();

	public override string EditableName
	{
		get
		{
			// This is the last segment of the combined ID, falling back to the unique name when
			// splitting yields nothing.
			return PathHelper.SplitCombinedID(Tracepoint.GetCombinedID(), true)?.LastOrDefault() ?? Tracepoint.GetUniqueName();
		}

		set
		{
			if (value == EditableName)
				return;

			InvalidatePath();

			string newCombinedName;
			var allParts = PathHelper.SplitCombinedID(Tracepoint.GetCombinedID(), false);
			// For a multi-part ID only the last segment is replaced, keeping the folder prefix;
			// otherwise the new value becomes the whole ID.
			if (allParts != null && allParts.Length > 1)
			{
				allParts[allParts.Length - 1] = value;
				newCombinedName = PathHelper.AssembleCombinedIDFromParts(allParts);
			}
			else
				newCombinedName = value;

			model.ApplyRenames(new TracepointTree.TracepointRename[] { new TracepointTree.TracepointRename(this, newCombinedName) });
		}
	}
	public override string LocationText
	{
		get
		{
			var fileAndLine = $@"{Tracepoint.GetLocation().File.FileName}:{Tracepoint.GetLocation().OneBasedLine}";
			return fileAndLine;
		}
	}
	public override string SymbolText => Tracepoint.GetSymbolName();
	public override string EventCountText
	{
		get
		{
			var eventCount = Tracepoint.GetAttachedTracepoint()?.EventCount;
			// Storing the value the view just read lets NotifyEventCountIfChanged compare against
			// what is currently shown.
			_lastAttachedTracepointEventCount = eventCount;
			return eventCount?.ToString();
		}
	}
	public override string CreatedText => TimeFormatter.HumanReadableUTCTime(Tracepoint.GetCreated());

	/// <summary>
	/// Without a scope, the test is whether any events exist. With a scope, it is whether the
	/// event-result count reaches the scope's startSerial. With no attached tracepoint, both lifted
	/// comparisons are false.
	/// </summary>
	private bool AreAttachedEventsAvailablePlaceholder(ScopeController.Scope scope)
	{
		if (scope == null)
			return Tracepoint.GetAttachedTracepoint()?.EventCount > 0;
		return Tracepoint.GetAttachedTracepoint()?.GetNumEventResults() >= scope.startSerial;
	}

	public bool UpdateMatchState(ScopeController.Scope scope)
	{
		var result = AreAttachedEventsAvailablePlaceholder(scope);
		_lastAreAttachedEventsAvailableResult = result;
		return result;
	}

	/// <summary>
	/// Returns true when the state equals the stored one; otherwise it stores the new state and
	/// returns false.
	/// </summary>
	public bool MatchUnchanged(ScopeController.Scope value)
	{
		var curState = AreAttachedEventsAvailablePlaceholder(value);
		if (curState == _lastAreAttachedEventsAvailableResult)
			return true;
		_lastAreAttachedEventsAvailableResult = AreAttachedEventsAvailablePlaceholder(value);
		return false;
	}

	public void NotifyEventCountIfChanged()
	{
		var newEventCount = Tracepoint.GetAttachedTracepoint()?.EventCount;
		// If EventCountText was never read, the stored value is null, so any non-null count raises
		// the change.
		if (newEventCount != _lastAttachedTracepointEventCount)
			OnPropertyChanged(nameof(EventCountText));
	}

	public override bool IsBold => model.IsSelected(Tracepoint);

	public void NotifyBoldChanged()
	{
		OnPropertyChanged(nameof(IsBold));
	}

	public override bool? IsChecked
	{
		get => CheckStateHelper.GetTracepointIsChecked(Tracepoint);
		set
		{
			// A toggle is only requested when the value differs. The change is raised in every
			// case, so the view re-reads the real state even when nothing was applied.
			if (value != null && value != CheckStateHelper.GetTracepointIsChecked(Tracepoint))
				model.ApplyTracepointOperation(TracepointTree.TracepointOperation.Toggle, new TreeNodeBase2[] { this }, null);
			OnPropertyChanged(nameof(IsChecked));
		}
	}

	public override TraceSeverity Level
	{
		get
		{
			// A failed parse leaves 0, which maps to -1 and so looks up 1. The sign is dropped for
			// the lookup; for example, tag "-3" finds Number 3.
			int.TryParse(Tracepoint.GetLevelTag(), out var level);
			if (level == 0)
				level = -1;
			return model.SuggestedLevels.FirstOrDefault(l => l.Number == Math.Abs(level));
		}
		set
		{
			if (value == null)
				return;
			int newTextLevel = value.Number;
			// An unchecked node stores a negative tag; for example, Number 2 becomes "-2", which
			// the getter still reads as level 2.
			if (IsChecked == false)
				newTextLevel = -newTextLevel;
			model.ApplyTracepointOperation(TracepointTree.TracepointOperation.Rename, new TreeNodeBase2[] { this }, newTextLevel.ToString());
		}
	}

	void AttachedTracepoint_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
	{
		if(_disconnected)
			return;
		// A summary change alters the name and can move the node, so the node is regrouped after
		// the name notifications.
		if (e.PropertyName == "Summary")
		{
			InvalidatePath();
			OnPropertyChanged(nameof(Name));
			OnPropertyChanged(nameof(EditableName));
			model.RegroupTracepoint(this);
		}
		if (e.PropertyName == "Condition")
		{
			OnPropertyChanged(nameof(IsChecked));
			OnPropertyChanged(nameof(Level));
			// A condition change affects the check state, so the parents' cached tri-state must be
			// cleared.
			ParentItem?.RefreshAncestors();
		}
		if(e.PropertyName == "Location")
			OnPropertyChanged(nameof(LocationText));
		if (e.PropertyName == "SymbolName")
			OnPropertyChanged(nameof(SymbolText));
		if (e.PropertyName == "AttachedTracepoint")
			OnPropertyChanged(nameof(EventCountText));
	}

	public override void Dispose()
	{
		model?.ResetLayout();
		// The flag is set before unsubscribing, so any event still being delivered is ignored.
		_disconnected = true;
		_allTracepoints.Remove(this);
		Tracepoint.PropertyChanged -= AttachedTracepoint_PropertyChanged;
		base.Dispose();
	}

	internal override void CollectPaths(List<TracepointTree.TracepointWithPath> result, List<string> curFolder)
	{
		// The folder stack is copied because curFolder keeps changing as the walk goes on.
		result.Add(new TracepointTree.TracepointWithPath(this, curFolder.ToArray()));
	}
}
