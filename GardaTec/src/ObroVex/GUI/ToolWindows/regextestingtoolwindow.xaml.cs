/*
 * Tool window that shows regex test results in a grid whose columns follow the schema of the
 * attached RegexTestingModel. ModelImpl creates its own view and tracks InnerModel's
 * SchemaSelected event. On each schema change it removes the previous group columns and adds one
 * column per schema field, or a single Line Text column when the schema has no fields.
 */
using Dravidor.Core.Text;
using Dravidor.Core.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using ObroVex.GUI.RegexEditor;
using Dravidor.GUI.Portable.Abstractions;

namespace ObroVex.GUI.ToolWindows
{
	/// <summary>
	/// Interaction logic for RegexTestingToolWindow.xaml
	/// </summary>
	public partial class RegexTestingToolWindow : UserControl
	{
		public RegexTestingToolWindow(ModelImpl model)
		{
			Model = model;
			InitializeComponent();
		}

		public ModelImpl Model { get; }

		private class RegexGroupColumn : GridViewColumn
		{
			public RegexGroupColumn(int index, string title)
			{
				Header = title;
				// Binds to Values[index] of each row; for example, index 2 gives the path
				// "Values[2]", so each row's values are matched to columns by position.
				DisplayMemberBinding = new Binding(string.Format("{0}[{1}]", "Values", index));
			}
		}

		public partial class ModelImpl : ToolWindowModelBase, IToolWindow2, IFocusAware
		{
			readonly RegexTestingToolWindow _Control;
			RegexTestingModel _InnerModel;

			/// <summary>
			/// Model and view are created together; the view keeps this model as its Model.
			/// </summary>
			/// <summary>The window's node in the command system (the scope given to the base).</summary>
			public SystematicScope SystematicNode => Scope;

			public ModelImpl(AIEditingEngine engine, IWorkspaceContext model) : base(ErrorReporter.CreateChild(engine.SystematicNode, "RegexTestingToolWindow"))
			{
				// The view is created here with this model as its Model, so Control returns it as
				// soon as the model exists.
				_Control = new RegexTestingToolWindow(this);
			}

			public string Name => "Regex Test Results";

			public object Icon => null;

			public object Control => _Control;

			public event EventHandler TitleChanged;
			public event EventHandler RequestActivation;
			public event EventHandler RequestClose;
			public void OnFocusStateChanged(FocusState change)
			{
			}

			public RegexTestingModel InnerModel
			{
				get { return _InnerModel; }
				set
				{
					if (_InnerModel != null)
						_InnerModel.SchemaSelected -= _InnerModel_ApplySchema;
					_InnerModel = value;
					Notify(nameof(InnerModel));
					if (_InnerModel != null)
						_InnerModel.SchemaSelected += _InnerModel_ApplySchema;
					// Applied immediately for the new model, and with null when the model is
					// cleared, so stale columns are removed even without a SchemaSelected event.
					_InnerModel_ApplySchema(value?.CurrentSchema);
				}
			}

			private void _InnerModel_ApplySchema(DravidorDevTools.RegularExpressions.RegularExpressionSchema schema)
			{
				// Only RegexGroupColumn entries are removed, so columns declared in XAML stay.
				// ToArray copies the list so that removal does not disturb the enumeration.
				foreach (var col in _Control.resultTree.Columns.OfType<RegexGroupColumn>().Reverse().ToArray())
				{
					_Control.resultTree.Columns.Remove(col);
				}
				if (schema != null)
				{
					if (schema.Fields.IsNullOrEmpty())
						_Control.resultTree.Columns.Add(new RegexGroupColumn(0, "Line Text"));
					else
						for (int i = 0; i < schema.Fields.Length; i++)
							_Control.resultTree.Columns.Add(new RegexGroupColumn(i, schema.Fields[i].Name));
				}
			}

			internal void DoRequestClose()
			{
				RequestClose?.Invoke(this, EventArgs.Empty);
			}
		}
	}
}
