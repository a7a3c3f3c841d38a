/*
 * Presents one debug frame as a row: its text as coloured blocks, the name and icon of the
 * resolved target, and a text filter. Blocks raises a change notification on each set, so the
 * replacement made by ApplyFilter redraws the row.
 */
using System;
using Dravidor.Core.Text;
using Dravidor.Core.Tools;
using DravidorDevTools.Tools;

public class SourceFrameViewModel : NotifyPropertyChangedImpl
{
	readonly DebugFrame _Frame;
	readonly SourceTargetResolver _TargetResolver;
	ColoredTextBlockCollection _Blocks;
	public SourceFrameViewModel(DebugFrame frame, SourceTargetResolver targetResolver)
	{
		_Frame = frame;
		_TargetResolver = targetResolver;
		_Blocks = ColoredTextBlockCollection.MakeSimple(Frame.GetText());
	}

	
	public DebugFrame Frame { get => _Frame; }
	public ColoredTextBlockCollection Blocks { get => _Blocks; set { _Blocks = value; OnPropertyChanged(nameof(Blocks)); } }


	public string TargetName => Target?.GetDescription();
	public Enum TargetIcon => Target?.GetIcon();
	private TargetInfo Target
	{
		get
		{
			var loc = Frame.GetLocation();
			if (loc.IsValid)
				return _TargetResolver?.Resolve(loc.File) ?? new TargetInfo(null, null);
			return null;
		}
	}

	public bool ApplyFilter(string filter)
	{
		// The method returns false only for a non-empty filter that the text lacks, and then the
		// plain blocks are restored. An empty or null filter goes to HighlightAll and counts as a
		// match.
		if (!string.IsNullOrEmpty(filter) && Frame.GetText().IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0)
		{
			Blocks = ColoredTextBlockCollection.MakeSimple(Frame.GetText());
			return false;
		}

		Blocks = ColoredTextBlockCollection.HighlightAll(Frame.GetText(), filter, StringComparison.OrdinalIgnoreCase, TextHighlightKind.Query);
		return true;
	}
}
