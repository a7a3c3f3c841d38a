/*
 * An Avalonia control that shows and edits the AI request context of the engine's active session:
 * the main editing scope, auxiliary scopes and guidelines. Its nested model follows the engine's
 * active-session change event and keeps the current session model, clearing it when that model is
 * dismissed. UI handlers pass drag-drop, key, tap and click input to the session's request context
 * or to model methods. Exceptions from those handlers are shown in an error dialog instead of
 * escaping.
 */
using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Interactivity;
using Avalonia.Input;
using Dravidor.GUI.Common;
using Dravidor.SourceCodePresentation;
using Dravidor.GUI.Portable.Controls.Text;
using ObroVex.GUI.Models;
using Dravidor.GUI.Portable.Controls.Basic;
using Dravidor.GUI.Portable.Controls.Trees;
using Dravidor.GUI.Portable.Controls.Specialized;
using Avalonia;

namespace ObroVex.GUI.ToolWindows
{
	public partial class ContextFineTuningWindow : UserControl
	{
		public const string DefaultTitle = "AI Context";

		public ContextFineTuningWindow(AIWorkbench engine)
		{
			// Model is assigned before InitializeComponent, so it already exists when the markup
			// loads.
			this.Model = new ModelImpl(engine, this);
			InitializeComponent();
		}
		public ModelImpl Model { get; }

		public class ModelImpl : CommonToolWindowContentModel
		{
			AIWorkbench _Engine;

			public ModelImpl(AIWorkbench engine, object control) : base(engine.SystematicNode.CreateChild("ContextFineTuningWindow"))
			{
				_Engine = engine;
				Control = control;
				_Engine.ActiveSessionChanged += _Engine_ActiveSessionChanged;
				// The handler ignores its arguments, so calling it with nulls picks up whatever
				// session is already active.
				_Engine_ActiveSessionChanged(null, null);
			}

			private void _Engine_ActiveSessionChanged(object sender, EventArgs e)
			{
				// This becomes null when there is no active session or when the active session is
				// not an AIWorkbenchSession.
				SessionModel = (_Engine.ActiveSession as AIWorkbenchSession)?.SessionModel;
			}

			public override void Dispose()
			{
				// The engine holds a reference to the handler through this subscription, so it
				// must be removed or the disposed model would keep reacting to session changes.
				_Engine.ActiveSessionChanged -= _Engine_ActiveSessionChanged;
				base.Dispose();
			}

			public string Name => DefaultTitle;
			public object Icon => AIToolWindowType.ContextFineTuning;
			public object Control { get; }

			public AIWorkbenchSessionModel SessionModel
			{
				get => _Model;
				set
				{
					// An unchanged value returns early, which avoids subscribing the same model to
					// Dismissed twice and sending a needless change notification.
					if (value == _Model)
						return;
					if (_Model != null)
						_Model.Dismissed -= _Model_Dismissed;
					_Model = value;
					if (_Model != null)
						_Model.Dismissed += _Model_Dismissed;
					SetChanged(nameof(SessionModel));
				}
			}

			private void _Model_Dismissed(object sender, EventArgs e)
			{
				// Going through the setter unsubscribes from the dismissed model and raises the
				// change notification.
				SessionModel = null;
			}

			AIWorkbenchSessionModel _Model;

			public event EventHandler TitleChanged;
			public event EventHandler RequestActivation;
			public event EventHandler RequestClose;

			public void OnFocusStateChanged(FocusState state)
			{
			}

			public void GoToMainEntity()
			{
				// Nothing happens when no editing scope is selected.
				var s = SessionModel.RequestContext.SelectedEditingScope?.Model;
				if (s != null)
				{
					var node = s.PrimaryOutlineNode;
					if(node != null)
					{
						var loc = node.PrimaryLocation;
						SessionModel.host.CodeEditorService.NavigateToLocation(s.FilePath, loc.Line, loc.CharOffset, null);
					}
					else
						SessionModel.host.CodeEditorService.NavigateToLocation(s.FilePath, -1, -1, null);
				}
			}

			public void EditSelectedGuideline()
			{
				var node = SessionModel.RequestContext.GuidelineTree.GetSelectedNode();
				_Engine.StartNewTask(new ConfigureGuidelinesTask(node));
			}

			public void CreateFirstGuideline()
			{
				// No node is passed here; the task is flagged to take its initial step.
				_Engine.StartNewTask(new ConfigureGuidelinesTask(null) { AssumeInitialStep = true });
			}

			public void SaveGlobalGuidelines()
			{
				_Engine.TriggerGlobalGuidelinesSaving();
			}
		}

		private void ScopeListBox_DragEnter(object sender, DragEventArgs e)
		{
			// The drop is offered as a link when the payload carries either data or an outline
			// node.
			if(e.TryGetData() != null || e.TryGetOutlineNode() != null)
				e.DragEffects = DragDropEffects.Link;
			else
				e.DragEffects = DragDropEffects.None;
		}

		private void ScopeListBox_Drop(object sender, DragEventArgs e)
		{
			try
			{
				// Both kinds of drop use the same brief quoting mode.
				var contextMode = new DravidorDevTools.Parsing.SemanticOutline.ReferencedNodeQuotingMode.Brief();
				
				// Data is checked first, so a payload carrying both data and an outline node adds
				// only a data scope.
				var str = e.TryGetData();
				if (str != null)
					Model.SessionModel.RequestContext.AddDataScope(str.Value, contextMode);
				else if (e.TryGetOutlineNode() is { } node)
					Model.SessionModel.RequestContext.AddScopeFromReference(node, contextMode);
			}
			catch (Exception ex)
			{
				ErrorDialog.Show(this, ex);
			}
		}

		private void ScopeListBox_KeyDown(object sender, KeyEventArgs e)
		{
			try
			{
				// Backspace and Delete both remove the selected scope.
				if (e.Key == Key.Back || e.Key == Key.Delete)
					Model.SessionModel.RequestContext.DeleteSelectedScope();
			}
			catch (Exception ex)
			{
				ErrorDialog.Show(this, ex);
			}
		}

		private void ListBox_MouseDoubleClick(object sender, TappedEventArgs e)
		{
			try
			{
				if(sender is ListBox lb)
					if(lb.SelectedItem is AuxiliaryScopeItem si)
						si.GoToDefinition(Model.SessionModel.host.CodeEditorService);
			}
			catch (Exception ex)
			{
				ErrorDialog.Show(this, ex);
			}
		}

		private void GoToMainEntity_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Model.GoToMainEntity();
			}
			catch (Exception ex)
			{
				ErrorDialog.Show(this, ex);
			}
		}

		private void TreeListBox_MouseDoubleClick(object sender, TappedEventArgs e)
		{
			try
			{
				Model.EditSelectedGuideline();
			}
			catch (Exception ex)
			{
				ErrorDialog.Show(this, ex);
			}
		}

		private void TreeListBox_ToggleItemsChecked(object sender, EventArgs<IReadOnlyList<TreeNode>> e)
		{
			// The current state is read from EffectiveIsEnabled, but the new value is written to
			// IsEnabled.
			e.ApplyTo<SemanticGuideline>
				(x => x.EffectiveIsEnabled,
				(x, y) => x.IsEnabled = y);
		}

		private void EditGuidelines_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// The button and the tree double-click share this same path.
				Model.EditSelectedGuideline();
			}
			catch (Exception ex)
			{
				ErrorDialog.Show(this, ex);
			}
		}

		private void CreateGuideline_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Model.CreateFirstGuideline();
			}
			catch (Exception ex)
			{
				ErrorDialog.Show(this, ex);
			}
		}

		private void SaveGuidelines_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Model.SaveGlobalGuidelines();
			}
			catch (Exception ex)
			{
				ErrorDialog.Show(this, ex);
			}
		}
	}
}
