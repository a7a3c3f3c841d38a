/*
 * Shows a disassembly line action as a code annotation: its name and icon come straight from the
 * LineAction's DisplayText and SymbolKind, and a click calls Activate, letting any exception reach
 * the caller.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace Dravidor.IDE.GUI.Debugging
{
	//Interaction logic for DisassemblyCodeAnnotationLabel.xaml
	public partial class DisassemblyCodeAnnotationLabel : UserControl, ICodeAnnotationContent, IComponentConnector
	{
		public DisassemblyCodeAnnotationLabel(LineAction lineAction)
		{
			this.Model = lineAction;
			this.InitializeComponent();
		}

		public LineAction Model { get; }

		public string SymbolName
		{
			get
			{
				return this.Model.DisplayText;
			}
		}

		public Enum SymbolIcon
		{
			get
			{
				return Model.SymbolKind;
			}
		}

		public void HandleClickOrThrow()
		{
			this.Model.Activate();
		}
	}
}
