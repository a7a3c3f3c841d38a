/*
 * Builds the right-click menu for a debug expression node by clearing the given ContextMenu and
 * refilling it with entries chosen from the node's flags, address, value type and the session's
 * debug engines. Each entry is a MenuItem whose Click runs a closure, so nothing happens until the
 * user picks an entry. The closures read the shared _context at click time, mostly to reach the
 * session's Navigator. Definition lookup and address-to-code resolution are asynchronous: the menu
 * starts them, and handlers attached with AddHandler either navigate or show a warning once the
 * result arrives.
 */
using GardaTec.Debugging.ToolWindows;
using System;
using System.Linq;
using System.Windows.Controls;
using DravidorDevTools.Debugging;
using Dravidor.Core.Tasks;
using Dravidor.GUI.Portable.Dialogs;

public class DebugExpressionMenuBuilder
{
	/// <summary>
	/// Supplies the session, expression settings and preferences used by every menu action.
	/// </summary>
	private readonly DebugExpressionContext _context;

	/// <summary>
	/// Decides both the entry's caption and which Navigator call AddWatch makes.
	/// </summary>
	public enum WatchTarget
	{
		Watch,
		LiveWatch,
		Graph,
	}

	public DebugExpressionMenuBuilder(DebugExpressionContext context)
	{
		this._context = context;
	}

	public void BuildContextMenu(ContextMenu m, DebugExpressionNode node, ErrorReporter2 kb, ExpressionCollection.TypeColumnOption columnSettings = null)
	{
		_context.SetPopupContextMenu(m);

		// True only when at least one current item yields a non-null GetLiveMemorySource(); a null GetLiveMemorySource() result
		// counts as false. This gates the Live Watch entry and is passed to twc1 for the graph
		// expression.
		var isCDebugger = _context.Session?.DebugEngines?.OfType<ExpressionValueItem>().Select(it => it.GetLiveMemorySource()).Any(it => it != null) ??
						  false;

		// Clearing first lets the same ContextMenu be rebuilt on each open without keeping entries
		// from the previous build.
		m.Items.Clear();

		m.Items.Add(CheckItem(_context.ExpressionSettings.Value.ExtendedValueFormatName, _context.ExpressionPreferences.Value.UseExtendedFormat, () =>
		{
			// MarkUnsaved returns the preferences object whose flag is then inverted;
			// NotifyValueChanged follows so listeners see the new value.
			_context.ExpressionPreferences.MarkUnsaved().UseExtendedFormat = !_context.ExpressionPreferences.Value.UseExtendedFormat;
			_context.ExpressionPreferences.NotifyValueChanged();
		}));

		// Comparing with true covers a null node, where the null-conditional call yields null
		// rather than false.
		if (node?.HasFlag(NodeFlag.ReadAddress) == true)
		{
			var miDefinition = Item($"Go to definition of '{node.Name}'...",
				() => GoToDefinition(_context.Session, node, kb));
			m.Items.Add(miDefinition);
		}

		if (node != null)
		{
			AddWatchCommands(m, node, kb, WatchTarget.Watch);

			if (isCDebugger && !node.HasFlag(NodeFlag.AddressOnly))
				AddWatchCommands(m, node, kb, WatchTarget.LiveWatch);

			// The returned string is an engine name, not an address: null skips the graph entry,
			// otherwise it is forwarded to PlotExpression.
			var evalAddress = GetGraphEngine(node, isCDebugger);
			if (evalAddress != null)
				AddWatchCommands(m, node, kb, WatchTarget.Graph, evalAddress);
			m.Items.Add(new Separator());

			var addr = node.GetAddress();
			// A node without an address gets neither go-to entry.
			if (addr != null)
			{
				// The x8 format pads to eight lowercase hex digits, so address 0x1A4 shows as
				// '0x000001a4'.
				m.Items.Add(Item(
					string.Format("Go to '0x{0:x8}' in Memory Window", addr.Address),
					() => _context.Session.Navigator.ShowMemory(addr.Address, 0L, node.Name)));

				// Resolving an address to code needs a current target.
				if (_context.Session?.CurrentTarget != null)
				{
					m.Items.Add(Item(
						string.Format("Go to code at '0x{0:x8}'", addr.Address),
						() => _context.Session.ResolveAddress(new AddressExpression.AbsoluteAddress(addr.Address))?.AddHandler(OnCodeLocated)));

					// Only a DisassemblyBlock with a valid location is navigated to, after marking
					// that location with a note naming the node; any other result shows a warning.
					void OnCodeLocated(AddressInfo info)
					{
						DisassemblyBlock block = info as DisassemblyBlock;
						if (block != null && block.Location.IsValid)
						{
							_context.Session.SetSourceLocation(block.Location, new SummaryNote("'" + node.Name + "' points here"));
							_context.Session.Navigator.GoToSource(block.Location, block, false);
							return;
						}
						kb.CommonMessageBox.Show(string.Format("Could not find any code at 0x{0:x8}", addr.Address), CommonMessageBoxImageType.Warning);
					}
				}
			}

			// Address-only nodes skip these entries, since both need an address and size from
			// WithAddressAndSize().
			if (!node.HasFlag(NodeFlag.AddressOnly))
			{
				m.Items.Add(Item($"View '{node.Name}' in Memory Window",
					() => node.WithAddressAndSize((address, size) =>
					{
						_context.Session.Navigator.ShowMemory(address, size, node.Name);
					})));

				m.Items.Add(Item($"Hardware breakpoint when '{node.Name}' changes", () => node.WithAddressAndSize((address, size) =>
					{
						_context.Session.Navigator.CreateDataBreakpoint(address, (int)size);
					})));
			}

			// The "View As" formats only apply when the node has an address; a null GetDisplayFormat() means
			// the default format.
			if (node.GetAddress() != null)
			{
				var addrBasedFormats = new MenuItem() { Header = $"View '{node.Name}' As" };
				// Checked states are computed once, when the menu is built.
				addrBasedFormats.Items.Add(CheckItem("Default", node.GetDisplayFormat() == null, () =>
				{
					node.SetDisplayFormat(null);
				}));
				addrBasedFormats.Items.Add(CheckItem("IP Address", node.GetDisplayFormat() is IpAddressFormat, () =>
				{
					node.SetDisplayFormat(new IpAddressFormat());
				}));
				addrBasedFormats.Items.Add(CheckItem("Bitmask", node.GetDisplayFormat() is BitmaskFormat, () =>
				{
					node.SetDisplayFormat(new BitmaskFormat());
				}));
				m.Items.Add(addrBasedFormats);
			}


			// The radix submenu appears only when the value offers more than one format.
			var numericRadix = node.Value as FormatProvider;
			if (numericRadix != null)
			{
				var formats = numericRadix.GetChoices();
				if (formats != null && formats.Length > 1)
				{
					MenuItem miFormats = new MenuItem() { Header = $"Format for {node.Name}:" };
					foreach (var format in formats)
					{
						// The entry whose key matches the currently selected key is shown checked.
						var mi = CheckItem(format.GetName(), numericRadix.GetSelectedKey() == format.GetKey(), () =>
						{
							node.SelectNumericFormat(numericRadix, format);
							// The preferences are marked unsaved and listeners are notified, so
							// the format change is propagated like other preference edits.
							_context.ExpressionPreferences.MarkUnsaved();
							_context.ExpressionPreferences.NotifyValueChanged();
						});
						miFormats.Items.Add(mi);
					}

					m.Items.Add(miFormats);
				}
			}
		}
		// The type-column toggle appears only when the caller passes column settings.
		if (columnSettings != null)
		{
			m.Items.Add(new Separator());
			m.Items.Add(CheckItem("Show type column", columnSettings.IsVisible(), () =>
			{
				columnSettings.SetVisible(!columnSettings.IsVisible());
			}));
		}
		m.Items.Add(new Separator());
		var mi2 = Item("Debug Expression Settings...", () =>
		{
			// With no session or navigator, the click does nothing.
			_context.Session?.Navigator?.ExecuteCommand(DebuggerGuiCommand.ExpressionSettings);
		});
		m.Items.Add(mi2);
	}

	/// <summary>
	/// The click handler ignores its sender and event arguments and just runs the action.
	/// </summary>
	static MenuItem Item(string header, Action action)
	{
		var item = new MenuItem { Header = header };
		item.Click += (s, e) => action();
		return item;
	}

	/// <summary>
	/// Same as Item, but it also shows a check mark reflecting isChecked.
	/// </summary>
	static MenuItem CheckItem(string header, bool isChecked, Action action)
	{
		var item = new MenuItem { Header = header, IsCheckable = true, IsChecked = isChecked };
		item.Click += (s, e) => action();
		return item;
	}

	/// <summary>
	/// The engine that plots the node in the graph window, or null when it cannot be plotted (its
	/// value is not a number): the live memory reader when the debugger has one, else the
	/// debugger's own sampling.
	/// </summary>
	static string GetGraphEngine(DebugExpressionNode node, bool hasLiveMemory)
	{
		if (!(node.GetEvaluatedValue() is ScalarValue))
			return null;
		return hasLiveMemory ? "LiveMemory" : "";
	}

	/// <summary>
	/// Starts an asynchronous definition lookup. A null lookup warns at once. When the lookup
	/// completes, an exception in its status is reported, a valid location is opened through the
	/// Navigator with a SourceLocationResult that has no address, and anything else produces a
	/// warning. Exceptions thrown while handling the result are also reported.
	/// </summary>
	public static void GoToDefinition(DebuggerSession session, DebugExpressionNode node, ErrorReporter2 kb)
	{
		var loc = node.BeginLocatingDefinition();
		if (loc == null)
		{
			kb?.CommonMessageBox.Show(node.Name + " does not contain any location information", CommonMessageBoxImageType.Warning);
			return;
		}
		loc.AddHandler(resolvedLoc =>
		{
			try
			{
				var ex = loc.StatusMessage?.Exception;
				if (ex != null)
					kb.ReportException(ex);
				else if (resolvedLoc.IsValid)
					session.Navigator.GoToSource(resolvedLoc, new SourceLocationResult(resolvedLoc, null), false);
				else
					kb?.CommonMessageBox.Show(node.Name + " does not contain any location information", CommonMessageBoxImageType.Warning);
			}
			catch (Exception ex)
			{
				kb.ReportException(ex);
			}
		});
	}

	/// <summary>
	/// Adds a single entry. customExpression matters only for Graph, where it carries the engine
	/// name from GetGraphEngine.
	/// </summary>
	private void AddWatchCommands(ContextMenu contextMenu, DebugExpressionNode node, ErrorReporter2 kb, WatchTarget watchList, string customExpression = null)
	{
		if (node == null)
			return;

		string text;
		switch (watchList)
		{
			case WatchTarget.LiveWatch:
				text = "Add to Live Watch...";
				break;
			case WatchTarget.Graph:
				text = "Add to Graph...";
				break;
			default:
				text = "Add to Watch...";
				break;
		}

		MenuItem miAdd = Item(text, () => AddWatch(node, watchList, customExpression, kb));
		contextMenu.Items.Add(miAdd);
	}

	/// <summary>
	/// GetFullName() gives the full expression path; null means none could be built, and the user is
	/// warned instead.
	/// </summary>
	private void AddWatch(DebugExpressionNode node, WatchTarget watchList, string customExpression, ErrorReporter2 kb)
	{
		string fullName = node.GetFullName();
		if (fullName != null)
		{
			try
			{
				// Graph requests go to PlotExpression with the engine name. Watch and Live Watch
				// go to AddToWatch, where Live Watch passes "LiveMemory" and Watch passes null.
				var request = new WatchExpressionRequest(fullName);
				if (watchList == WatchTarget.Graph)
					_context.Session.Navigator.PlotExpression(request, customExpression);
				else
					_context.Session.Navigator.AddToWatch(request, watchList == WatchTarget.LiveWatch ? "LiveMemory" : null, null);
			}
			catch (Exception ex)
			{
				kb.ReportException(ex);
			}
		}
		else
			kb?.CommonMessageBox.Show("Could not compute the full expression for " + node.Name, CommonMessageBoxImageType.Warning);
	}

	/// <summary>
	/// Annotation placed at the located code; it has no icon and always reports itself enabled.
	/// </summary>
	private class SummaryNote : AnnotationContent, IControlStatus
	{
		private readonly string _summary;

		public SummaryNote(string summary)
		{
			_summary = summary;
		}

		public Enum Icon => null;
		public string Summary => _summary;
		public bool IsEnabled => true;
	}

	/// <summary>
	/// Pairs a source location with an optional address, so a bare location can be passed where a
	/// DisassemblyBlock is expected.
	/// </summary>
	public class SourceLocationResult : DisassemblyBlock, AddressInfo
	{
		readonly DebuggerSourceLocation _location;
		readonly ulong? _address;

		public SourceLocationResult(DebuggerSourceLocation location, ulong? address)
		{
			_location = location;
			_address = address;
		}

		public DebuggerSourceLocation Location => _location;
		public ulong? Address => _address;
	}
}
