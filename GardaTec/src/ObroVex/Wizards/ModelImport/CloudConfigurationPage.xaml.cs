/*
 * A wizard page that sets up a cloud chat-completion client. Configure copies a client setup and
 * its service driver into bindable properties. The user then edits the endpoint, API key and
 * streaming mode, and GetUpdatedSetup writes these edits back into the same setup object and
 * returns it. Configure must run before validation or GetUpdatedSetup, since both read the driver,
 * flags and setup it stores. The driver's flags decide whether the endpoint and key boxes are
 * shown and whether an empty key blocks the page.
 */
using Dravidor.GUI.Portable.Dialogs;
using Dravidor.Core.Tools;
using Dravidor.IDE.GUI.Auxiliary;
using ObroVex;
using ObroVex.Engine;
using ObroVex.Interfaces;
using ObroVex.Wizards.ModelImport;
using DravidorDevTools;
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace ObroVex.Wizards.ModelImport
{
    /// <summary>
    /// Interaction logic for CloudConfigurationPage.xaml
    /// </summary>
    public partial class CloudConfigurationPage : UserControl
    {
        public CloudConfigurationPage(ModelImpl model)
        {
            Model = model;
            InitializeComponent();
        }

        public ModelImpl Model { get; }

        public partial class ModelImpl : MenuEntry2
        {
            readonly AIEditingEngine _Engine;
            IChatServiceDriver _Driver;
            ChatCompletionServiceDriverFlags _DriverFlags;
            ChatCompletionClientSetup _Setup;
            string _ServiceName, _EndpointURL, _APIKey, _ReferenceName, _APIKeyURL;
            bool _IsNameReadOnly, _ShowEndpoint, _ShowAPIKey, _UseStreamingMode;

            public ModelImpl(AIEditingEngine engine) : base("Cloud Service Configuration")
            {
                _Engine = engine;
            }

            protected override Control CreateControl()
            {
                return new CloudConfigurationPage(this);
            }
            public override string CheckInputsAndReturnErrorIfAny()
            {
                // A key is demanded only when the driver's flags ask for one; otherwise the base
                // class's checks decide.
                if ((_DriverFlags & ChatCompletionServiceDriverFlags.NeedsAPIKey) != 0 && string.IsNullOrEmpty(_APIKey))
                    return $"{_Driver?.ServiceName} requires an API key";
                return base.CheckInputsAndReturnErrorIfAny();
            }
            public override void PreparePage(DragState frame)
            {
                base.PreparePage(frame);
            }
            
            public override void CommitPage(ToggleState2 action)
            {
                base.CommitPage(action);
            }
            public string ServiceName { get => _ServiceName; private set { _ServiceName = value; OnPropertyChanged(nameof(ServiceName)); } }
            public string EndpointURL { get => _EndpointURL; set { _EndpointURL = value; OnPropertyChanged(nameof(EndpointURL)); } }
            /// <summary>
            /// Each key edit calls RevalidateAsync, so the missing-key error from
            /// CheckInputsAndReturnErrorIfAny can follow what the user types.
            /// </summary>
            public string APIKey { get => _APIKey; set { _APIKey = value; OnPropertyChanged(nameof(APIKey)); RevalidateAsync(); } }
            public string ReferenceName { get => _ReferenceName; set { _ReferenceName = value; OnPropertyChanged(nameof(ReferenceName)); } }
            public bool IsNameReadOnly { get => _IsNameReadOnly; set { _IsNameReadOnly = value; OnPropertyChanged(nameof(IsNameReadOnly)); } }
            public bool ShowEndpoint { get => _ShowEndpoint; set { _ShowEndpoint = value; OnPropertyChanged(nameof(ShowEndpoint)); } }
            public bool ShowAPIKey { get => _ShowAPIKey; set { _ShowAPIKey = value; OnPropertyChanged(nameof(ShowAPIKey)); } }
            public string APIKeyURL { get => _APIKeyURL; private set { _APIKeyURL = value; OnPropertyChanged(nameof(APIKeyURL)); } }
            public bool UseStreamingMode { get => _UseStreamingMode; set { _UseStreamingMode = value; OnPropertyChanged(nameof(UseStreamingMode)); } }

            public void Configure(ChatCompletionClientSetup setup, IChatServiceDriver infoOrDriver)
            {
                _Driver = infoOrDriver;
                _DriverFlags = infoOrDriver?.Flags ?? 0;
                _Setup = setup;
                ServiceName = infoOrDriver.ServiceName;
                UseStreamingMode = setup.Parameters.UseStreamingMode;
                if (setup.Name == null)
                {
                    //No name was passed, so we need to generate a unique one
                    IsNameReadOnly = false;
                    setup.Name = infoOrDriver.ServiceName;
                    // A missing name starts as the service name. While a chat client with that
                    // name exists, a number is added; baseIndex starts at 1 and is
                    // pre-incremented, so after "Svc" come "Svc #2", then "Svc #3". The chosen
                    // name is written into the setup itself.
                    int baseIndex = 1;
                    while (_Engine.Annotations.FindChatClient(setup.Name) != null)
                        setup.Name = infoOrDriver.ServiceName + " #" + (++baseIndex).ToString();
                }
                else
                {
                    //A name was passed, so we need to use it as is
                    IsNameReadOnly = true;
                }

                ReferenceName = setup.Name;
                // A saved URL wins. Without one the driver's base URL is shown, and
                // GetUpdatedSetup turns it back into null if it is left unchanged.
                EndpointURL = setup?.Parameters.URL ?? infoOrDriver.BaseUrl;
                APIKey = setup?.Parameters.APIKey;

                // The endpoint box is hidden for drivers flagged FixedEndpoint. The key box shows
                // only under NeedsAPIKey, the same flag that makes an empty key an error.
                ShowEndpoint = (_DriverFlags & ChatCompletionServiceDriverFlags.FixedEndpoint) == 0;
                ShowAPIKey = (_DriverFlags & ChatCompletionServiceDriverFlags.NeedsAPIKey) != 0;
                
                APIKeyURL = infoOrDriver.ApiKeyUrl;
            }

            /// <summary>
            /// The page holds the settings of a cloud service only: with a model run locally or on
            /// an Ollama host it is skipped (a disabled page is passed over by the wizard).
            /// </summary>
            public void UpdateLocalConfigSettingsVisibility(bool useCloud) => PageEnabled = useCloud;

            public ChatCompletionClientSetup GetUpdatedSetup()
            {
                // An empty endpoint becomes null, and so does one equal to the driver's base URL,
                // so a URL is stored only when it differs from the default; leaving the prefilled
                // base URL untouched saves null.
                _Setup.Parameters.URL = EndpointURL.NullIfEmpty();
                if (_Setup.Parameters.URL == _Driver.BaseUrl)
                    _Setup.Parameters.URL = null;

                // An empty key is likewise saved as null rather than as an empty string.
                _Setup.Parameters.APIKey = APIKey.NullIfEmpty();

                _Setup.Parameters.UseStreamingMode = UseStreamingMode;

                return _Setup;
            }
        }


        /// <summary>
        /// Opens the address in APIKeyURL, which Configure takes from the driver; a failure to open
        /// it is shown through the error reporter rather than thrown from the click handler.
        /// </summary>
        private void GenerateAPIKey_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ErrorReporter2.OpenPath(Model.APIKeyURL);
            }
            catch (Exception ex)
            {
                ErrorReporter2.ReportException(this, ex);
            }
        }
    }
}
