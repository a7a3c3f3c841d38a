using System;
using DravidorDevTools.Debugging;

/// <summary>
/// Disassembly page for a frame without source, with a link to the nearest caller that has source.
/// </summary>
public class DisassemblyViewModel : DebugViewModelBase, MissingSourceModel
{
	private readonly IMemoryReader _memoryReader;
	private readonly ICallStackSource _callStack;
	private readonly int _frameIndex;
	private readonly PreferenceStore<DisassemblyViewPreferences> _preferences;
	private IDeferredResult<DisassemblyResult> _disassembly;
	private string _summaryText;
	private AnnotationContent _annotation;
	private string _addressText;
	private string _containingMemoryRegion;
	private string _callerName;
	private DebugFrame _callerFrame;

	public DisassemblyBlock Target => target;

	public DisassemblyViewModel(MainWorkspace session, DisassemblyBlock target, IMemoryReader memoryReader, ICallStackSource callStack, FrameInfo frame) : base(session, target)
	{
		_memoryReader = memoryReader;
		_callStack = callStack;
		_frameIndex = frame.FrameIndex;
		_preferences = ((PreferenceProvider)session.PreferencesFile).GetPreferences<DisassemblyViewPreferences>();
		_annotation = frame.Annotation;

		_callStack.AddChangedHandler(OnCallStackChanged);
		// Frame notifications must be on, or OnCallStackChanged never sees the Frames flag.
		_callStack.SetNotificationFlags(_callStack.GetNotificationFlags() | CallStackNotificationFlags.Frames);
		UpdateCallerFrame();

		_disassembly = _memoryReader?.BeginDisassembly(new AddressExpression.AtAddress((AddressInfo)target), DisassemblyContents.All);
		if (_disassembly != null)
		{
			_disassembly.Completed += OnDisassemblyCompleted;
			// Reads the current value at once; the completed handler updates again when the result
			// arrives.
			UpdateDisassembly(_disassembly.IsCompleted ? _disassembly.Result : null);
		}
	}

	private void OnCallStackChanged(object sender, CallStackChangedEventArgs e)
	{
		if ((e.Flags & CallStackNotificationFlags.Frames) != 0)
			UpdateCallerFrame();
	}

	/// <summary>
	/// Searches outward from the frame below this one; with no frame having source, the caller
	/// becomes null.
	/// </summary>
	private void UpdateCallerFrame()
	{
		var frames = _callStack?.GetFrames();
		if (frames == null)
			return;

		DebugFrame caller = null;
		for (int i = _frameIndex + 1; i < frames.Length; i++)
		{
			if (frames[i].SourceLocation.IsValid)
			{
				caller = frames[i];
				break;
			}
		}

		CallerName = caller?.DisplayName;
		_callerFrame = caller;
		OnPropertyChanged("CallerName");
	}

	private void UpdateDisassembly(DisassemblyResult result)
	{
		// Nothing is known until the result arrives.
		if (result == null)
			return;
		_summaryText = result.GetSummary();
		// Falls back to the target's address when the result has none; for example 0x1F40 shows as
		// "0x00001F40".
		ulong? address = result.GetAddress() ?? ((AddressInfo)target)?.GetAddress();
		if (address.HasValue)
			AddressText = string.Format("0x{0:X8}", address.Value);
		else
			AddressText = "???";

		ContainingMemoryRegion = result.GetMemoryRegion();
		OnPropertyChanged("Summary");
		OnPropertyChanged("AddressText");
		OnPropertyChanged("ContainingMemoryRegion");
	}

	public override void ExecuteAction(SessionCommand command)
	{
		if (command == SessionCommand.GoToCaller)
		{
			_callerFrame?.Activate(FrameActivationKind.Automatic);
			return;
		}
		base.ExecuteAction(command);
	}

	public LocationSummary Summary => new LocationSummary(_summaryText, _annotation, true);

	public string AddressText
	{
		get { return _addressText; }
		private set { _addressText = value; }
	}

	public string ContainingMemoryRegion
	{
		get { return _containingMemoryRegion; }
		private set { _containingMemoryRegion = value; }
	}

	public string CallerName
	{
		get { return _callerName; }
		private set { _callerName = value; }
	}

	public bool ShowDisassemblyAutomatically
	{
		get { return ((PreferenceHolder<DisassemblyViewPreferences>)_preferences).Value.ShowAutomatically; }
		set
		{
			// Returns early on an equal value so the store is not marked unsaved for nothing.
			if (((PreferenceHolder<DisassemblyViewPreferences>)_preferences).Value.ShowAutomatically == value)
				return;
			_preferences.MarkUnsaved().ShowAutomatically = value;
			_preferences.NotifyValueChanged();
			OnPropertyChanged("ShowDisassemblyAutomatically");
		}
	}

	private void OnDisassemblyCompleted(object sender, EventArgs e)
	{
		UpdateDisassembly(_disassembly.IsCompleted ? _disassembly.Result : null);
	}
}
