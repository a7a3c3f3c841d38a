using System;
using System.Diagnostics;
using Dravidor.Core;
using Dravidor.Core.Tools;

namespace DravidorDevTools.Building
{
	/// <summary>
	/// The state of a running build as the output and error windows show it: in progress, then
	/// succeeded, failed or cancelled, with a status line naming the project being built and, when
	/// timing is on, how long it took.
	/// </summary>
	public class ObservableBuildStatus : NotifyPropertyChangedImpl
	{
		public enum AdvancedBuildStatus
		{
			InProgress,
			Succeeded,
			Failed,
			Cancelled,
		}

		readonly bool _TimingEnabled;
		readonly Stopwatch _Timer = Stopwatch.StartNew();
		AdvancedBuildStatus _State;
		StatusReport _StatusMessage;

		public ObservableBuildStatus(SimpleBuildOperationType operationType, bool isInProgress, bool timingEnabled)
		{
			OperationType = operationType;
			_TimingEnabled = timingEnabled;
			_State = isInProgress ? AdvancedBuildStatus.InProgress : AdvancedBuildStatus.Succeeded;
		}

		public SimpleBuildOperationType OperationType { get; }

		public AdvancedBuildStatus State
		{
			get => _State;
			private set
			{
				if (_State == value)
					return;
				bool wasInProgress = IsInProgress;
				_State = value;
				OnPropertyChanged(nameof(State));
				if (wasInProgress != IsInProgress)
				{
					OnPropertyChanged(nameof(IsInProgress));
					IsInprogressChanged?.Invoke(this, EventArgs.Empty);
				}
			}
		}

		public bool IsInProgress => _State == AdvancedBuildStatus.InProgress;

		public event EventHandler IsInprogressChanged;

		public StatusReport StatusMessage
		{
			get => _StatusMessage;
			private set
			{
				_StatusMessage = value;
				OnPropertyChanged(nameof(StatusMessage));
			}
		}

		/// <summary>
		/// Starts the status of one project of the build; the build as a whole stays in progress.
		/// </summary>
		public ProjectStatus OnProjectBuildStarting(SimpleBuildOperationType type, string projectName)
		{
			State = AdvancedBuildStatus.InProgress;
			return new ProjectStatus(this, type, projectName);
		}

		/// <summary>
		/// Ends the build with its result; the status line tells the outcome and, with timing on,
		/// the time the whole build took.
		/// </summary>
		public void OnCompleted(BuildResult result)
		{
			_Timer.Stop();
			State = result == BuildResult.OK ? AdvancedBuildStatus.Succeeded : result == BuildResult.Cancelled ? AdvancedBuildStatus.Cancelled : AdvancedBuildStatus.Failed;
			var text = State == AdvancedBuildStatus.Succeeded ? "Build succeeded" : State == AdvancedBuildStatus.Cancelled ? "Build cancelled" : "Build failed";
			if (_TimingEnabled)
				text += $" in {_Timer.Elapsed.TotalSeconds:0.0} seconds";
			StatusMessage = new StatusReport(State == AdvancedBuildStatus.Failed ? StatusReportType.Error : State == AdvancedBuildStatus.Succeeded ? StatusReportType.Success : StatusReportType.Info, text);
		}

		public class ProjectStatus
		{
			readonly ObservableBuildStatus _Owner;
			readonly SimpleBuildOperationType _Type;
			readonly string _ProjectName;
			readonly Stopwatch _Timer = new Stopwatch();

			internal ProjectStatus(ObservableBuildStatus owner, SimpleBuildOperationType type, string projectName)
			{
				_Owner = owner;
				_Type = type;
				_ProjectName = projectName;
			}

			public void OnBuildStarted()
			{
				_Timer.Start();
				_Owner.StatusMessage = new StatusReport(StatusReportType.InProgress, (_Type == SimpleBuildOperationType.Clean ? "Cleaning " : "Building ") + _ProjectName + "...");
			}

			/// <summary>
			/// A project that failed fails the build at once; a project that succeeded leaves the
			/// build in progress for the next one.
			/// </summary>
			public void OnProjectBuilt(bool succeeded)
			{
				_Timer.Stop();
				var text = _ProjectName + (succeeded ? " built" : " failed to build");
				if (_Owner._TimingEnabled)
					text += $" in {_Timer.Elapsed.TotalSeconds:0.0} seconds";
				_Owner.StatusMessage = new StatusReport(succeeded ? StatusReportType.InProgress : StatusReportType.Error, text);
				if (!succeeded)
					_Owner.State = AdvancedBuildStatus.Failed;
			}
		}
	}
}
