/*
 * Pairs a search overlay control with its own view model, which creates the control in its
 * constructor and exposes it as PresentableControl. Up, down and close button clicks become
 * terminal operations raised through the model's HandleCommand event. Any exception from a handler
 * is passed to AppHost.ReportException instead of propagating.
 */
using System;
using Avalonia;
using Avalonia.Controls;

namespace GardaTec.Terminal;

public partial class TerminalSearchResultsOverlay : UserControl
{
	public class ModelImpl : Dravidor.Core.Tools.NotifyPropertyChangedImpl, IPresentableControl
	{
		public object PresentableControl => _Control;

		public event ChangeEventHandler<IPresentableControl> RequestingClose;
		private readonly TerminalSearchResultsOverlay _Control;

		/// <summary>True while the search box is shown over the terminal.</summary>
		public bool IsDisplayed { get; private set; }

		/// <summary>
		/// Sets the flag and raises the change notification so bindings see the new value.
		/// </summary>
		public void OnIsDisplayedChanged(bool shown)
		{
			IsDisplayed = shown;
			OnPropertyChanged(nameof(IsDisplayed));
		}

		public ModelImpl()
		{
			// The control is created once here and keeps a reference back to this model.
			_Control = new TerminalSearchResultsOverlay(this);
		}

		public void Close()
		{
			// Only notifies subscribers; nothing here hides the control itself.
			RequestingClose?.Invoke(this, EventArgs.Empty);
		}

		public string NavigationText
		{
			get { return _NavigationText; }
			set { _NavigationText = value; OnPropertyChanged(nameof(NavigationText)); }
		}


		public event EventHandler<TerminalCommandEventArgs> HandleCommand;

		public void RaiseCommand(TerminalCommandEventArgs.TerminalOperation operation)
		{
			HandleCommand?.Invoke(this, new TerminalCommandEventArgs(operation));
		}


		private string _NavigationText;
	}



	public TerminalSearchResultsOverlay(ModelImpl model)
	{
		Model = model;
		// Model is set first so it is already available during InitializeComponent.
		InitializeComponent();
	}


	public ModelImpl Model { get; }

	private void Up_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
	{
		try
		{
			Model.RaiseCommand(TerminalCommandEventArgs.TerminalOperation.MoveToPreviousSearchResult);
		}
		catch (Exception ex)
		{
			AppHost.ReportException(this, ex);
		}
	}

	private void Down_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
	{
		try
		{
			Model.RaiseCommand(TerminalCommandEventArgs.TerminalOperation.MoveToNextSearchResult);
		}
		catch (Exception ex)
		{
			AppHost.ReportException(this, ex);
		}
	}

	private void Close_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
	{
		try
		{
			// Raises RemoveSearchBox rather than calling Model.Close, so RequestingClose is not
			// fired here.
			Model.RaiseCommand(TerminalCommandEventArgs.TerminalOperation.RemoveSearchBox);
		}
		catch (Exception ex)
		{
			AppHost.ReportException(this, ex);
		}
	}
}
