/*
 * Shows a disassembly document in an advanced editor, with an address gutter added beside the
 * text. Whenever the Document property changes, its value is copied into a private field. The
 * nested address bar reads that field to size its width and to get the address text for each
 * editor line.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable.AdvancedEditor;
using Dravidor.GUI.Portable.Controls;
using Dravidor.GUI.Portable.Controls.Specialized;

namespace GardaTec.Disassembly
{
	public partial class AdvancedDisassemblyViewer : UserControl
	{
		/// <summary>
		/// Mirrors Document and stays null until it is set; the address bar then falls back to
		/// defaults and shows no addresses.
		/// </summary>
		private DisassemblyDocument _Document;
		public AdvancedDisassemblyViewer()
		{
			Model = new ModelImpl();
			InitializeComponent();
			// This runs after InitializeComponent, which loads the markup that declares txtEditor.
			txtEditor.AddEditorBar(new DiasssemblyAddressBar(this));
		}

		public AdvancedEditorPresenter Editor => txtEditor;

		public static readonly StyledProperty<DisassemblyDocument> DocumentProperty = AvaloniaProperty.Register<AdvancedDisassemblyViewer, DisassemblyDocument>(nameof(Document));

		protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			if (e.Property == DocumentProperty)
				_Document = Document;
		}
		public ModelImpl Model { get; }
		public DisassemblyDocument Document { get => GetValue(DocumentProperty); set => SetValue(DocumentProperty, value); }

		public class ModelImpl : NotifyPropertyChangedImpl
		{
			public ModelImpl()
			{
			}
		}
		class DiasssemblyAddressBar : AddressBarBase
		{
			AdvancedDisassemblyViewer _Viewer;

			public DiasssemblyAddressBar(AdvancedDisassemblyViewer viewer)  : base(viewer.txtEditor)
			{
				_Viewer = viewer;
			}

			protected override int MaxTextWidthInCharacters
			{
				get
				{
					const int extraCharacters = 2;
					const int charactersPerAddressNibble = 2;
					// For example, an address size of 8 gives 2 + 2 × 8 = 18 characters, and with
					// no document or architecture the default of 4 gives 10.
					return extraCharacters + charactersPerAddressNibble * (_Viewer._Document?.Architecture?.GetAddressSize() ?? 4);
				}
			}

			protected override string GetLineText(IEditorLineContext line)
			{
				// Editor lines with no backing Line get null text; otherwise the document formats
				// the address from the line's index.
				return line.Line == null ? null : _Viewer._Document?.GetLineAddressText(line.Line.Index);
			}
			protected override Size MeasureOverride(Size availableSize)
			{
				// The width is the base measure plus 4.
				var s = base.MeasureOverride(availableSize);
				//Add extra inset between line numbers and text
				return new Size(s.Width + 4, s.Height);
			}
		}
	}

}
