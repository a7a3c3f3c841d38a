/*
 * Shows regex match results in a grid whose group columns are rebuilt from the current schema.
 * ModelImpl creates its own control, so each model owns exactly one window. Setting InnerModel
 * moves the ApplySchema subscription to the new collection and rebuilds the columns at once. Later
 * schema changes rebuild them again through the same handler.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Dravidor;
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable.Controls.Trees;
using Dravidor.GUI.Portable;
using DravidorDevTools.RegularExpressions;

namespace ObroVex.GUI.ToolWindows
{
	public partial class RegexTestingToolWindow : UserControl
	{
		public RegexTestingToolWindow(ModelImpl model)
		{
			Model = model;
			InitializeComponent();
		}

		public ModelImpl Model { get; }

		private class RegexGroupColumn : DataGridTemplateColumn
		{
			public RegexGroupColumn(int index, string header)
			{
				Header = header;
				CellTemplate = new TemplateImpl(index);
			}

			class TemplateImpl : IDataTemplate
			{
				private int _Index;

				public TemplateImpl(int index)
				{
					_Index = index;
				}

				public Control Build(object param)
				{
					// Rows that are not match results get no cell control.
					if (param is IRegexMatchResult r)
					{
						string s = r.Groups.TryGet(_Index);
						return new TextBlock() { Text = s };
					}
					
					return null;
				}

				public bool Match(object data)
				{
					// Accepting every item lets this template serve all rows.
					return true;
				}
			}
		}

		public class ModelImpl : ToolWindowModelBase, ITabPageModel
		{
			private readonly RegexTestingToolWindow _Control;
			private IRegexMatchResultsCollection _InnerModel;

			public ModelImpl(IFullExecutionContext context, IDialogBoxWrapper activationTracker)
				: base(context.SystematicNode.SubNode(nameof(RegexTestingToolWindow)))
			{
				_Control = new RegexTestingToolWindow(this);
			}

			public string Name => "Regex Test Results";

			public event EventHandler TitleChanged;
			public event EventHandler RequestActivation;
			public object Icon => null;
			public event EventHandler RequestClose;
			public object Control => _Control;
			public void OnFocusStateChanged(FocusState state)
			{
			}

			public IRegexMatchResultsCollection InnerModel
			{
				get => _InnerModel;
				set
				{
					// Unsubscribe first so a replaced collection can no longer rebuild this grid's
					// columns.
					if(_InnerModel != null)
						_InnerModel.ApplySchema -= _InnerModel_ApplySchema;

					_InnerModel = value;
					RaisePropertyChanged(nameof(InnerModel));

					if (_InnerModel != null)
						_InnerModel.ApplySchema += _InnerModel_ApplySchema;

					// Runs even for null: group columns are then removed and none are added.
					_InnerModel_ApplySchema(value?.Schema);
				}
			}

			private void _InnerModel_ApplySchema(RegularExpressionSchema schema)
			{
				// Only group columns are removed, and other columns stay. The ToArray snapshot
				// keeps removal from changing the sequence being enumerated.
				foreach (var c in _Control.resultTree.Columns.OfType<RegexGroupColumn>().Reverse().ToArray())
					_Control.resultTree.Columns.Remove(c);

				if (schema != null)
				{
					// With no fields there is one column showing group 0. With fields "a" and "b"
					// there are columns a (index 0) and b (index 1).
					if (schema.Fields.IsNullOrEmpty())
						_Control.resultTree.Columns.Add(new RegexGroupColumn(0, "Line Text"));
					else
						for (int i = 0; i < schema.Fields.Length; i++)
						{
							_Control.resultTree.Columns.Add(new RegexGroupColumn(i, schema.Fields[i].Name));
						}
				}
			}

			internal void DoRequestClose()
			{
				RequestClose?.Invoke(this, EventArgs.Empty);
			}
		}
	}
}
