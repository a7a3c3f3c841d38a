/*
 * Tool window for tuning the context an AI editing session uses. It shows the active session's
 * scopes and guidelines and lets the user add scopes by drag and drop, remove them by key, open
 * them in the IDE, and edit, create or save guidelines. ModelImpl follows the engine's
 * ActiveSessionChanged event and exposes the chat panel of the active AiEditSession2 as
 * SessionModel, dropping it when that session is disposed. Control handlers forward to ModelImpl
 * or SessionModel and report failures with ShowError.
 */
using Dravidor.Core.Trees.Presentable;
using Dravidor.Core.Tools;
using ObroVex.GUI.Models;
using ObroVex.GUI.RegexEditor;
using DravidorDevTools.Parsing.SemanticOutline;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ObroVex.GUI.ToolWindows
{
	public partial class ContextFineTuningWindow : UserControl
	{
		public const string DefaultTitle = "AI Context";
		public ModelImpl Model { get; }
		public ContextFineTuningWindow(AIEditingEngine engine)
		{
			Model = new ModelImpl(engine, this);
			InitializeComponent();
		}

		private void ScopeListBox_DragEnter(object sender, DragEventArgs e)
		{
			// Only drags carrying one of the two outline provider types get the Link effect; the
			// drop handler accepts the same two types.
			if (e.Data.GetData(typeof(DocumentOutlineProvider)) != null || e.Data.GetData(typeof(CachedOutlineProvider)) != null)
				e.Effects = DragDropEffects.Link;
			else
				e.Effects = DragDropEffects.None;
		}

		/// <summary>
		/// A dropped file (DocumentOutlineProvider) or outline node (CachedOutlineProvider) is
		/// added as a scope.
		/// </summary>
		private void ScopeListBox_Drop(object sender, DragEventArgs e)
		{
			try
			{
				var brief = new ReferencedNodeQuotingMode.Brief();
				// A document provider is tried before an outline-node provider. The snapshot is
				// added in brief quoting mode, and a drop matching neither type is ignored.
				if ((e.Data.GetData(typeof(DocumentOutlineProvider)) ?? e.Data.GetData(typeof(CachedOutlineProvider))) is IInfoProvider provider)
					Model.SessionModel.RequestContext.AddScopeFromReference(provider.CreateSnapshot(), brief);
			}
			catch (Exception ex)
			{
				this.ShowError(ex);
			}
		}

		private void ScopeListBox_KeyDown(object sender, KeyEventArgs e)
		{
			try
			{
				if (e.Key == Key.Delete || e.Key == Key.Back)
					Model.SessionModel.RequestContext.RemoveSelectedScope();
			}
			catch (Exception ex)
			{
				this.ShowError(ex);
			}
		}

		private void ListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			try
			{
				// Only an AuxiliaryScopeItem selection navigates; other item types are ignored.
				if (sender is ListBox l && l.SelectedItem is AuxiliaryScopeItem i)
					i.Go(Model.SessionModel.host.IdeHost);
			}
			catch (Exception ex)
			{
				this.ShowError(ex);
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
				this.ShowError(ex);
			}
		}

		private void TreeListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			try
			{
				Model.EditSelectedGuideline();
			}
			catch (Exception ex)
			{
				this.ShowError(ex);
			}
		}

		private void TreeListBox_ToggleItemsChecked(object param, CheckedItems<ICheckableNode> e)
		{
			e.ApplyCheckToAll<IPromptNode>(a => a.GetIsChecked(), (a, state) => a.SetIsChecked(state, true));
		}

		private void EditGuidelines_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Model.EditSelectedGuideline();
			}
			catch (Exception ex)
			{
				this.ShowError(ex);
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
				this.ShowError(ex);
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
				this.ShowError(ex);
			}
		}

		public partial class ModelImpl : ToolWindowModelBase, IToolWindow2, IFocusAware
		{
			readonly AIEditingEngine _Engine;
			AiEditSession _Model;

			/// <summary>The window's node in the command system (the scope given to the base).</summary>
			public SystematicScope SystematicNode => Scope;

			public ModelImpl(AIEditingEngine engine, object ctl) : base(ErrorReporter.CreateChild(engine.SystematicNode, "ContextFineTuningWindow"))
			{
				_Engine = engine;
				Control = ctl;
				_Engine.ActiveSessionChanged += _Engine_ActiveSessionChanged;
				// Called once directly so that a session already active at construction is picked
				// up without waiting for the event.
				_Engine_ActiveSessionChanged(null, null);
			}

			void _Engine_ActiveSessionChanged(object sender, EventArgs e)
			{
				// Sets SessionModel to null when no session is active or when the active session
				// is not an AiEditSession2.
				SessionModel = (_Engine.ActiveSession as AiEditSession2)?.ChatPanel;
			}

			public override void Dispose()
			{
				// Unsubscribing keeps the engine's event from calling this disposed model.
				_Engine.ActiveSessionChanged -= _Engine_ActiveSessionChanged;
				base.Dispose();
			}

			public string Name => DefaultTitle;

			public object Icon => AIToolWindowType.ContextFineTuning;

			public object Control { get; }

			public AiEditSession SessionModel
			{
				get => _Model;
				set
				{
					// A repeated assignment of the same session is ignored, so the Disposed
					// handler is never attached twice to one session.
					if (_Model == value)
						return;
					if (_Model != null)
						_Model.Disposed -= _Model_Dismissed;
					_Model = value;
					if (_Model != null)
						_Model.Disposed += _Model_Dismissed;
					Notify("SessionModel");
				}
			}

			void _Model_Dismissed(object sender, EventArgs e)
			{
				// Clearing SessionModel also detaches this handler through the setter.
				SessionModel = null;
			}

			public event EventHandler TitleChanged;
			public event EventHandler RequestActivation;
			public event EventHandler RequestClose;
			public void OnFocusStateChanged(FocusState change)
			{
			}

			public void GoToMainEntity()
			{
				// SessionModel is used without a null check, so a missing session throws, and the
				// control handler catches and shows the exception. Nothing happens unless the
				// selected scope references a document.
				if (SessionModel.RequestContext.SelectedEditingScope?.sourceReference is DocumentContextItem scope)
				{
					if (scope.OutlineNode is RootedSemanticOutlineNode node)
					{
						var loc = node.PrimaryLocation;
						SessionModel.host.IdeHost.Open(scope.RelativePath, loc.Line, loc.CharOffset, null, false);
					}
					else
						SessionModel.host.IdeHost.Open(scope.RelativePath, -1, -1, null, false);
				}
			}
			public void EditSelectedGuideline()
			{
				var gl = SessionModel.RequestContext.GuidelineTree.GetSelectedItem();
				// The selected guideline, possibly null, is wrapped in an EnabledToggle left at
				// its default state. CreateFirstGuideline instead passes null with IsEnabled set
				// to true.
				_Engine.ShowGuidelines(new EnabledToggle(gl));
			}

			public void CreateFirstGuideline()
			{
				_Engine.ShowGuidelines(new EnabledToggle(null) { IsEnabled = true });
			}
			public void SaveGlobalGuidelines()
			{
				_Engine.DocumentRouter.Save2();
			}
		}
	}
}
