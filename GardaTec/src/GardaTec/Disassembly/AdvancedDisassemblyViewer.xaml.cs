/*
 * Hosts an advanced editor for a DisassemblyDocument3 set through the Document dependency
 * property. Each change to that property is copied into _Document, which the address bar reads to
 * size its column. The constructor adds that bar to the editor, and the bar shows each line's
 * assembler code.
 */
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable.AdvancedEditor;
using System.Windows;

namespace GardaTec.Disassembly
{
	public partial class AdvancedDisassemblyViewer : System.Windows.Controls.UserControl
	{
		static AdvancedDisassemblyViewer()
		{
			// Registered in the static constructor with a null default.
			DocumentProperty = DependencyPropertyBuilder<DisassemblyDocument3>.Register<AdvancedDisassemblyViewer>("Document", null, PropertyFlags.None);
		}

		public AdvancedDisassemblyViewer()
		{
			Model = new ModelImpl();
			InitializeComponent();
			txtEditor.AddEditorBar(new DiasssemblyAddressBar(this));
		}

		public AdvancedEditorPresenter Editor { get { return txtEditor; } }

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs args)
		{
			base.OnPropertyChanged(args);
			// The cached _Document is updated only when the changed property is Document.
			if (((PropertyChangeFilter)DocumentProperty).Matches(args.Property))
				_Document = Document;
		}
		public ModelImpl Model { get; }
		public DisassemblyDocument3 Document
		{
			get { return DocumentProperty.GetValue(this); }
			set { DocumentProperty.SetValue(this, value); }
		}

		private partial class DiasssemblyAddressBar : AddressBarBase
		{
			public DiasssemblyAddressBar(AdvancedDisassemblyViewer viewer) : base(viewer.txtEditor)
			{
				_Viewer = viewer;
			}

			/// <summary>
			/// Two characters plus two per pointer byte; for example, a pointer size of 8 gives 18.
			/// With no document or no metadata the size falls back to 4, giving 10.
			/// </summary>
			protected override int MaxTextWidthInCharacters => 2 + 2 * (_Viewer._Document?.BuildLinkerMetadata()?.PointerSize??4);

			/// <summary>
			/// A line that is null yields null text.
			/// </summary>
			protected override string GetLineText(EditorLineContext context) => context.Line?.AssemblerCode;

			protected override System.Windows.Size MeasureOverride(System.Windows.Size constraint)
			{
				var baseSize = base.MeasureOverride(constraint);
				// Adds 4 units to the measured width and keeps the height.
				return new System.Windows.Size(baseSize.Width + 4, baseSize.Height);
			}
		}

		public class ModelImpl : NotifyPropertyChangedImpl
		{
			public ModelImpl()
			{


			}
		}
	}
}
