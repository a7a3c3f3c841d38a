/*
 * Drives a wizard page for configuring a cloud chat-completion service, with the page control
 * bound to a ModelImpl that holds the form state and raises a change notification on each property
 * set. Configure must run first: it takes a setup and a driver, fills the properties from them,
 * and picks a unique reference name for a setup that has none. CheckInputsAndReturnErrorIfAny
 * blocks progress when the driver needs an API key and none is entered. GetUpdatedSetup writes the
 * edited values back into that same setup object.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using ObroVex.Interfaces;
using System;
using Dravidor.Logging;
using Dravidor.Core.Generators;
using Dravidor.Core.Tools;
using Dravidor.GUI.Portable.Controls.Basic;
using ObroVex.Engine;

namespace ObroVex.Wizards.ModelImport
{
public partial class CloudConfigurationPage : UserControl
	{
	public ModelImpl Model 
		{
		get;}

	public CloudConfigurationPage(ModelImpl model)
		{
		Model = model;
		InitializeComponent();
		}

	/// <summary>
	/// Opens the key-creation URL that Configure copied from the driver; any exception is shown to
	/// the user rather than propagated.
	/// </summary>
	private void GenerateAPIKey_Click(object sender, RoutedEventArgs args)
		{
		try
			{
			UIHelpers.SafeExecuteUrl(Model.APIKeyURL);
			}
		catch (Exception e)
			{
			this.ShowError(e);
			}
		}

	public class ModelImpl : WorkbenchConfigurationPageModel
		{
		string _ServiceName;
		ChatCompletionServiceDriver _Driver;
		ChatCompletionServiceDriverFlags _DriverFlags;
		ChatCompletionClientSetup _Setup;
		string _EndpointURL;
		string _APIKey;
		string _ReferenceName;
		bool _IsNameReadOnly;
		bool _ShowEndpoint;
		bool _ShowAPIKey;
		private readonly Engine.WorkbenchEngine _Engine;
		private string _APIKeyURL;
		bool _UseStreamingMode;

		public ModelImpl(Engine.WorkbenchEngine engine)
			: base("Cloud Service Configuration")
			{
			_Engine = engine;
			}

		protected override Control CreateControl()
			{
			return new CloudConfigurationPage(this);
			}

		public override string CheckInputsAndReturnErrorIfAny()
			{
			// Only drivers flagged NeedsAPIKey require a key, and an empty string counts as
			// missing.
			if ((_DriverFlags & ChatCompletionServiceDriverFlags.NeedsAPIKey) != 0)
				{
				if (string.IsNullOrEmpty(_APIKey))
					return _Driver?.DisplayName + " requires an API key";
				}

			return base.CheckInputsAndReturnErrorIfAny();
			}

		public override void PreparePage(ConfiguratorState state)
			{
			base.PreparePage(state);
			}

		public override void CommitPage(ConfiguratorCore cfg)
			{
			base.CommitPage(cfg);
			}

		public string ServiceName
			{
			get { return _ServiceName; }
			private set { _ServiceName = value; OnPropertyChanged(nameof(ServiceName)); }
			}
		
		public string EndpointURL
			{
			get { return _EndpointURL; }
			set { _EndpointURL = value; OnPropertyChanged(nameof(EndpointURL)); }}

		public string APIKey
			{
			get { return _APIKey; }
			set { _APIKey = value; OnPropertyChanged(nameof(APIKey)); SetConfigurationStepToCurrentPage(); }}


		public string ReferenceName
			{
			get { return _ReferenceName; }
			set { _ReferenceName = value; OnPropertyChanged(nameof(ReferenceName)); }
			}

		public bool IsNameReadOnly
			{
			get { return _IsNameReadOnly; }
			set { _IsNameReadOnly = value; OnPropertyChanged(nameof(IsNameReadOnly)); }}

		public bool ShowEndpoint
			{
			get { return _ShowEndpoint; }
			set { _ShowEndpoint = value; OnPropertyChanged(nameof(ShowEndpoint)); }
			}

		public bool ShowAPIKey
			{
			get { return _ShowAPIKey; }
			set { _ShowAPIKey = value; OnPropertyChanged(nameof(ShowAPIKey)); }
			}

		public string APIKeyURL
			{
			get { return _APIKeyURL; }
			private set { _APIKeyURL = value;  OnPropertyChanged(nameof(APIKeyURL)); }
			}



		public bool UseStreamingMode
			{
			get { return _UseStreamingMode; }
			set { _UseStreamingMode = value; OnPropertyChanged(nameof(UseStreamingMode)); }}

		public void Configure(ChatCompletionClientSetup setup, ChatCompletionServiceDriver driver)
			{
			_Driver = driver;
			_DriverFlags = driver?.Flags ?? 0;
			_Setup = setup;

			this.ServiceName = driver.DisplayName;
			this.UseStreamingMode = setup.Parameters.UseStreamingMode;
			// A null name marks a new setup, which gets an editable default name; an existing
			// setup keeps its name read-only.
			if (setup.Name == null)
				{
				IsNameReadOnly = false;
				setup.Name = driver.DisplayName;
				// Because c is pre-incremented, names go "Name", then "Name #2", "Name #3" and so
				// on, so "#1" is never produced.
				int c = 1;
				while (_Engine.ChatCompletions.Find(setup.Name) != null)
					setup.Name = driver.DisplayName + " #" + (++c).ToString();
				}
			else
				IsNameReadOnly = true;
			this.ReferenceName = setup.Name;

			// Shows the saved URL if there is one, otherwise the driver's default.
			this.EndpointURL = setup?.Parameters.URL ?? driver.DefaultEndpointURL;
			this.APIKey = setup?.Parameters.APIKey;
			// Drivers flagged FixedEndpoint hide the endpoint field.
			this.ShowEndpoint = (_DriverFlags & ChatCompletionServiceDriverFlags.FixedEndpoint) == 0;
			this.ShowAPIKey = (_DriverFlags & ChatCompletionServiceDriverFlags.NeedsAPIKey) != 0;
			APIKeyURL = driver.APIKeyCreationUrl;
			}

		/// <summary>
		/// Depends on Configure having set _Setup and _Driver; changes and returns the setup object
		/// that was passed in.
		/// </summary>
		public ChatCompletionClientSetup GetUpdatedSetup()
			{
			_Setup.Parameters.URL = EndpointURL.NullIfEmpty();
			// An empty endpoint, or one equal to the driver default, is stored as null, so the
			// setup keeps following the driver's default; Configure falls back to that default
			// when it loads the setup again.
			if (_Setup.Parameters.URL == _Driver.DefaultEndpointURL)
				_Setup.Parameters.URL = null;

			_Setup.Parameters.APIKey = APIKey.NullIfEmpty();
			_Setup.Parameters.UseStreamingMode = UseStreamingMode;
			return _Setup;
			}
		}
	}
}
