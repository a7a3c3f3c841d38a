/*
 * A user control docked at the bottom edge that holds a scroll bar, plus a model for the status
 * values shown beside it: cursor coordinates, selection size, and the chosen line ending and
 * indent style. The model's setters raise change notifications only when the value actually
 * differs. Choosing a line ending or indent style resizes its option list and then asks the editor
 * presenter to change the line class.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Dravidor.Core.Tools;

namespace Dravidor.GUI.Portable.AdvancedEditor.AuxiliaryControls;

public partial class HorizontalScrollBarTray : UserControl, IScrollBarAdornment, IEditorAdornment
{
	public HorizontalScrollBarTray(ModelImpl model)
	{
		Model = model;
		this.InitializeComponent();
	}

	public ModelImpl Model { get; }

	public Control Control => this;
	public PortableDirection Edge => PortableDirection.Bottom;
	public int Order => 0;

	/// <summary>
	/// Exposes the scroll bar named in the markup only through the interface.
	/// </summary>
	AdvancedScrollBar IScrollBarAdornment.ScrollBar => bar;

	public bool ShouldShow
	{
		// Write-only; visibility is handled entirely by KeyEventHooks.
		set => KeyEventHooks.SetVisibility(this, value);
	}


	public class ModelImpl : NotifyPropertyChangedImpl
	{
		public LineClassOption[] LineEndings { get; private set; } = new[]
		{
			new LineClassOption("CRLF", LineClassKind.CRLF),
			new LineClassOption("LF", LineClassKind.LF),
		};

		public LineClassOption[] IndentStyles { get; private set; } = new[]
		{
			new LineClassOption("TAB", LineClassKind.Tab),
			new LineClassOption("SPC", LineClassKind.SpcIndent),
		};

		public class LineClassOption
		{
			public readonly LineClassKind Type;

			public LineClassOption(string text, LineClassKind type = LineClassKind.Unknown, string warning = null)
			{
				Text = text;
				Type = type;
				Warning = warning;
			}

			public string Text { get; }
			public string Warning { get; }

			public override string ToString() => Text;

			/// <summary>
			/// The clone keeps the label but drops the kind to Unknown, so selecting it sends
			/// Unknown to the editor.
			/// </summary>
			public LineClassOption CloneWithWarning(string msg) => new(Text, LineClassKind.Unknown, msg);
		}

		/// <summary>
		/// While this guard is applied, the editor is not asked to change line class, so a
		/// selection set re-entrantly during a list change stays local.
		/// </summary>
		private UpdateGuard _ProgrammaticUpdateInProgress = new();

		AdvancedEditorPresenter _Editor;

		public ModelImpl(AdvancedEditorPresenter editor)
		{
			_Editor = editor;
		}

		string _CurrentCoordinates;

		public string CurrentCoordinates
		{
			get => _CurrentCoordinates;
			set
			{
				if (value == _CurrentCoordinates)
					return;
				_CurrentCoordinates = value;
				OnPropertyChanged();
			}
		}

		string _SelectionSize;

		public string SelectionSize
		{
			get => _SelectionSize;
			set
			{
				if (value == _SelectionSize)
					return;
				_SelectionSize = value;
                OnPropertyChanged();
			}
		}

		LineClassOption _SelectedLineEnding, _SelectedIndentStyle;

		public LineClassOption SelectedLineEnding
		{
			get => _SelectedLineEnding;
			set => UpdateSelectedLineEnding(value, true);
		}

		public LineClassOption SelectedIndentStyle
		{
			get => _SelectedIndentStyle;
			set => UpdateSelectedIndentStyle(value, true);
		}

		private void UpdateSelectedLineEnding(LineClassOption value, bool affectsOriginal)
		{
			if (_SelectedLineEnding == value)
				return;
			if (value is { })
			{
				using (_ProgrammaticUpdateInProgress.ApplyTemporarily())
				{
					// Matching is by reference, since LineClassOption overrides no equality.
					// Selecting a warning clone of "LF" gives -1, so the list becomes CRLF, LF,
					// clone. Selecting the original CRLF afterwards gives 0 with length 3, which
					// trims the list back to two.
					int i = LineEndings.IndexOf(c => c == value) ?? -1;
					if (i < 0)
					{
						LineEndings = LineEndings.Slice(0, 2).AppendSlow(value).ToArray();
						OnPropertyChanged(nameof(LineEndings));
					}
					else if (i < 2 && LineEndings.Length > 2)
					{
						LineEndings = LineEndings.Slice(0, 2);
						OnPropertyChanged(nameof(LineEndings));
					}
				}
			}

			(_SelectedLineEnding) = value;

			OnPropertyChanged(nameof(SelectedLineEnding));

			// Null or Unknown-kind options make the request with LineClassKind.Unknown.
			if (affectsOriginal && !_ProgrammaticUpdateInProgress.IsApplied)
				_Editor.RequestLineClassChange(value?.Type ?? LineClassKind.Unknown);
		}

		/// <summary>
		/// Same list handling as UpdateSelectedLineEnding, applied to IndentStyles.
		/// </summary>
		private void UpdateSelectedIndentStyle(LineClassOption value, bool affectsOriginal)
		{
			if (_SelectedIndentStyle == value)
				return;
			if (value is { })
			{
				using (_ProgrammaticUpdateInProgress.ApplyTemporarily())
				{
					int i = IndentStyles.IndexOf(c => c == value) ?? -1;
					if (i < 0)
					{
						IndentStyles = IndentStyles.Slice(0, 2).AppendSlow(value).ToArray();
						OnPropertyChanged(nameof(IndentStyles));
					}
					else if (i < 2 && IndentStyles.Length > 2)
					{
						IndentStyles = IndentStyles.Slice(0, 2);
						OnPropertyChanged(nameof(IndentStyles));
					}
				}
			}

			(_SelectedIndentStyle) = value;

			OnPropertyChanged(nameof(SelectedIndentStyle));

			if (affectsOriginal && !_ProgrammaticUpdateInProgress.IsApplied)
				_Editor.RequestLineClassChange(value?.Type ?? LineClassKind.Unknown);
		}
	}
}
