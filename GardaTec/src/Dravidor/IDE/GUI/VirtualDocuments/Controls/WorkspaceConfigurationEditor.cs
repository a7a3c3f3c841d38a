/*
 * Edits the configuration of each project in a workspace, with one ProjectWrapper per project and
 * one selected wrapper. Each wrapper obtains its IConfigurationEditor from the project only when
 * first asked, and creates the editor control lazily, falling back to a text message. A
 * SettingsChanged from any editor marks the model unsaved and raises UnsavedChanged. ApplyChanges
 * first validates every project and only then applies the pending changes.
 */
using Dravidor.IDE.GUI.VirtualDocuments.Controls;
using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Annotations;
using System.Windows.Annotations.Storage;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Dravidor.Core.Tools;
using System.Collections.Generic;
using DravidorDevTools.SymbolIndexes;
using System.Windows.Controls.Primitives;
using DravidorDevTools.Tools;
using Microsoft.Win32;
using System.Windows.Threading;
using System.Xml.Schema;
using System.Windows.Media.TextFormatting;
using Dravidor.IDE.GUI;
using Dravidor.IDE.GUI.ToolWindows;
namespace Dravidor.IDE.GUI.VirtualDocuments.Controls
{
	public partial class WorkspaceConfigurationEditor : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector
	{
		public WorkspaceConfigurationEditor(ProjectWorkspace Workspace)
		{
			this.Model = new WorkspaceConfigurationEditor.ModelImpl(Workspace);
			this.InitializeComponent();
		}

		
		// Model accessor.
		public WorkspaceConfigurationEditor.ModelImpl Model
		{
			get;
		}
		
		public partial class ModelImpl : NotifyPropertyChangedImpl
		{
			bool _IsUnsaved;
			WorkspaceConfigurationEditor.ProjectWrapper _SelectedProject;

			ProjectWorkspace _Workspace;

			public ModelImpl(ProjectWorkspace Workspace)
			{
				_Workspace = Workspace;
				ProjectWrappers = Workspace.ProjectObjects.ArraySelect(CreateProjectWrapper);
				// Starts with the first project selected.
				_SelectedProject = ProjectWrappers.TryGet(0);
			}
			
			private ProjectWrapper CreateProjectWrapper(IDocumentContainer e)
			{
				return new ProjectWrapper(e, this);
			}
			
			public bool IsUnsaved
			{
				get => _IsUnsaved;
				private set
				                   {
					_IsUnsaved = value;
					OnPropertyChanged(nameof(IsUnsaved));
				}
			}
			
			public event System.EventHandler UnsavedChanged;

			/// <summary>
			/// Sets IsUnsaved and raises UnsavedChanged on every call, even when the model is
			/// already unsaved.
			/// </summary>
			public void MarkUnsaved()
			{
				IsUnsaved = true;
				UnsavedChanged?.Invoke(this, System.EventArgs.Empty);
			}
			
			/// <summary>
			/// Runs two passes so that every project is validated before any change is applied.
			/// Reading ConfigurationEditor here creates editors even for projects that were never
			/// shown, and null results, including those of projects without an editor, are skipped.
			/// </summary>
			public void ApplyChanges()
			{
				List<IPendingConfigurationChanges> Failures = new List<IPendingConfigurationChanges>();
				
				foreach (var project in ProjectWrappers ?? Array.Empty<ProjectWrapper>())
					Failures.Add(project.ConfigurationEditor?.Validate());
				
				foreach (var e in Failures)
					e?.Apply();
			}
			
			public WorkspaceConfigurationEditor.ProjectWrapper[] ProjectWrappers
			{
				get;
			}
			
			public WorkspaceConfigurationEditor.ProjectWrapper SelectedProject
			{
				get => _SelectedProject;
				// No equality check is made, so every assignment raises a notification.
				set
				                 {
					_SelectedProject = value;
					OnPropertyChanged(nameof(SelectedProject));
				}
			}
		}

		public partial class ProjectWrapper
		{
			WorkspaceConfigurationEditor.ModelImpl _Model;
			IDocumentContainer _Project;

			public ProjectWrapper(IDocumentContainer Project, WorkspaceConfigurationEditor.ModelImpl Model)
			{
				_Project = Project;
				_Model = Model;
			}

			IConfigurationEditor _ConfigurationEditor;
			object _Configurator;

			/// <summary>
			/// Fetched on first access and cached, subscribing once per created editor. A project
			/// that is not an IProjectSelector, or that returns null, yields null, and the fetch is
			/// retried on the next access.
			/// </summary>
			public IConfigurationEditor ConfigurationEditor
			{
				get
				{
					if (_ConfigurationEditor == null)
					{
						_ConfigurationEditor = (_Project as IProjectSelector)?.GetAnalysis();
						if (_ConfigurationEditor != null)
						{
							_ConfigurationEditor.SettingsChanged += (a, x) => _Model.MarkUnsaved();
						}
					}
					return _ConfigurationEditor;
				}
			}

			/// <summary>
			/// The control is cached after the first access. Without an editor control, a stretched
			/// TextBlock reads, for example, "Core does not support editing configurations." for a
			/// project whose output is labelled Core.
			/// </summary>
			public object Configurator
			{
				get
				{
					if (_Configurator == null)
					{
						object control = ConfigurationEditor?.CreateControl();
						if (control == null)
						{
							control = new TextBlock
							{
								Text = ToString() + " does not support editing configurations.",
								HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
								VerticalAlignment = System.Windows.VerticalAlignment.Stretch
							};
						}
						_Configurator = control;
					}
					return _Configurator;
				}
			}

			/// <summary>
			/// Overridden ToString
			/// </summary>
			public override string ToString()
			{
				// Uses the project output's label, or "(unknown)" when the project, its output or
				// the label is null.
				return _Project?.Output?.Label ?? "(unknown)";
			}
		}
	}
}
