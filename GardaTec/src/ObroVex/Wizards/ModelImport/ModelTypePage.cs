/*
 * Wizard page model where the user chooses where the model runs: on this machine, on another host
 * running the local-model driver, or at a cloud service. The constructor loads the saved chat
 * client setups and fills the remote host from the first such setup that does not point at
 * localhost. It also builds one cloud entry for each saved setup of every other non-local driver,
 * or one blank entry for a driver with no setups. ComputeSetup turns the current choice into a
 * ChatCompletionClientSetup, reusing a saved one where it matches, and
 * CheckInputsAndReturnErrorIfAny relies on its exceptions for validation.
 */
using Dravidor.GUI.Portable.Dialogs;
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using ObroVex.Engine;
using ObroVex.GUI.DialogWindows;
using Dravidor.Core.Tools;
using Dravidor.GUI;
using System.Text.RegularExpressions;
using ObroVex.Interfaces;

namespace ObroVex.Wizards.ModelImport
{
	public partial class ModelTypePage
	{
		public partial class ModelImpl : MenuEntry2
		{
			readonly List<CloudServiceWrapper> _CloudServices = new List<CloudServiceWrapper>();
			private const string OllamaDriverID = "com.ollama";
			readonly AIEditingEngine _Engine;
			readonly ChatCompletionClientSetup[] _Setups;
			string _LlamaHost, _CloudServiceFilter;
			bool _UseLocalLlama, _UseRemoteLlama, _UseCloud;
			CloudServiceWrapper[] _FilteredCloudServices;
			CloudServiceWrapper _SelectedCloudService;

			public ModelImpl(AIEditingEngine engine) : base("Model Location")
			{
				_Engine = engine;
				_Setups = _Engine.Annotations.GetChatClientSetups().Select(ac => ac.GetValue()).ToArray();

				foreach (var setup in _Setups)
					if (setup.DriverID == OllamaDriverID && ExtractOllamaHost(setup.Parameters.URL) != "localhost")
					{
						_LlamaHost = ExtractOllamaHost(setup.Parameters.URL);
						break;
					}

				var setupsByDriver = _Setups.GroupBy(a => a.DriverID).ToDictionary(a => a.Key, a => a.ToArray());
				// Drivers are matched to setups by DisplayName, the same value CreateSetup writes
				// as DriverID; the local-model driver and LocalDriverInfo drivers are left out of
				// the cloud list.
				foreach (var driver in _Engine.Annotations.Drivers.Where(a => a.DisplayName != OllamaDriverID && !(a is LocalDriverInfo)))
				{
					var setups = setupsByDriver.GetOrDefault(driver.DisplayName);
					if (setups != null)
					{
						foreach (var setup in setups)
							_CloudServices.Add(new CloudServiceWrapper(engine, driver, setup));
					}
					else
						_CloudServices.Add(new CloudServiceWrapper(engine, driver, null));
				}
				ApplyServiceFilter();
			}

			protected override Control CreateControl() => new ModelTypePage(this);
			public bool UseLocalLlama
			{
				get => _UseLocalLlama;
				set
				{
					_UseLocalLlama = value;
					OnPropertyChanged(nameof(UseLocalLlama));
					RaiseStateChanged();
				}
			}
			public bool UseRemoteLlama
			{
				get => _UseRemoteLlama;
				set
				{
					_UseRemoteLlama = value;
					OnPropertyChanged(nameof(UseRemoteLlama));
					RaiseStateChanged();
				}
			}
			public bool UseCloud
			{
				get => _UseCloud;
				set
				{
					_UseCloud = value;
					OnPropertyChanged(nameof(UseCloud));
					RaiseStateChanged();
					// Unlike the other two options, choosing the cloud also raises a navigation
					// request.
					RaiseNavigationRequested();
				}
			}
			public string LlamaHost
			{
				get => _LlamaHost;
				set
				{
					_LlamaHost = value;
					OnPropertyChanged(nameof(LlamaHost));
					RaiseStateChanged();
				}
			}
			private ChatCompletionClientSetup ComputeLlamaSetup(string endpoint)
			{
				// A saved setup is reused only when its URL equals the endpoint string exactly;
				// otherwise a new streaming setup is built, and this method does not save it.
				var existing = _Setups.FirstOrDefault(e => e.DriverID == OllamaDriverID && e.Parameters.URL == endpoint);
				if (existing != null)
					return existing;
				return new ChatCompletionClientSetup()
				{
					DriverID = OllamaDriverID,
					Parameters = new ChatCompletionServiceParameters()
					{
						URL = endpoint,
						UseStreamingMode = true
					}
				};
			}
			static string ExtractOllamaHost(string s)
			{
				// Strips an optional http or https scheme and one trailing slash, then drops a
				// port of 11434, so box:11434 becomes box; text that contains a path does not
				// match and comes back unchanged.
				var match = System.Text.RegularExpressions.Regex.Match(s, @"^(https?:\/\/)?([^/]+)/?$");
				if (match.Success)
				{
					var result = match.Groups[2].Value;
					if (result.EndsWith(":11434"))
						result = result.Substring(0, result.Length - 6);
					return result;
				}
				return s;
			}

			public ChatCompletionClientSetup ComputeSetup()
			{
				// The flags are checked in the order local, remote, cloud, so the first one set
				// wins even if several are true.
				if (UseLocalLlama)
					return ComputeLlamaSetup("http://localhost:11434/");
				if(UseRemoteLlama)
				{
					var s = LlamaHost;
					if (s.IsNullOrEmpty())
						throw new Exception("Please enter the Ollama hostname, IP address or URL");
					// Text with a scheme is used as it is, host:port gets only the scheme and a
					// trailing slash, and a bare host also gets port 11434, so box becomes the
					// http URL for box:11434.
					if (s.Contains("://"))
						return ComputeLlamaSetup(s);
					else if (s.Contains(":"))
						return ComputeLlamaSetup("http://" + s + "/");
					else
						return ComputeLlamaSetup("http://" + s + ":11434/");
				}

				if (UseCloud)
					return ((SelectedCloudService ?? throw new Exception("Please select a cloud LLM provider")).CreateSetup());

				throw new Exception("Please select where to run the model");
			}

			public string CloudServiceFilter
			{
				get => _CloudServiceFilter;
				set
				{
					_CloudServiceFilter = value;
					OnPropertyChanged(nameof(CloudServiceFilter));
					ApplyServiceFilter();
				}
			}
			public CloudServiceWrapper[] FilteredCloudServices
			{
				get => _FilteredCloudServices;
				set
				{
					_FilteredCloudServices = value;
					OnPropertyChanged(nameof(FilteredCloudServices));
				}
			}
			public CloudServiceWrapper SelectedCloudService
			{
				get => _SelectedCloudService;
				set
				{
					_SelectedCloudService = value;
					OnPropertyChanged(nameof(SelectedCloudService));
					RaiseStateChanged();
				}
			}
			public IChatServiceDriver CloudDriver => SelectedCloudService?.Driver;

			public ModelKindIcon ModelTypeHintIcon
			{
				get
				{
					if (UseLocalLlama)
						return ModelKindIcon.Local;
					if (UseRemoteLlama)
						return ModelKindIcon.Network;
					if (UseCloud)
						return ModelKindIcon.Cloud;
					return ModelKindIcon.Unknown;
				}
			}
			private void ApplyServiceFilter()
			{
				// Keeps the cloud entries whose display text contains the filter, ignoring case,
				// sorted by lowercase text.
				FilteredCloudServices = _CloudServices?.Where(a => a.MatchesFilter(_CloudServiceFilter)).OrderBy(a => a.ToString().ToLower()).ToArray();
			}

			public override string CheckInputsAndReturnErrorIfAny()
			{
				// The result is thrown away; the call only lets a missing choice or host surface
				// as an exception.
				ComputeSetup();
				return base.CheckInputsAndReturnErrorIfAny();
			}

			public override void CommitPage(ToggleState2 commit)
			{
				base.CommitPage(commit);
			}

			public partial class CloudServiceWrapper : Dravidor.Core.Tools.NotifyPropertyChangedImpl
			{
				readonly AIEditingEngine _Engine;
				public readonly IChatServiceDriver Driver;
				readonly ChatCompletionClientSetup _ExistingSetup;

				public bool IsAlreadyConfigured => _ExistingSetup != null;
				public CloudServiceWrapper(AIEditingEngine engine, IChatServiceDriver driver, ChatCompletionClientSetup existingSetup)
				{
					_Engine = engine;
					Driver = driver;
					_ExistingSetup = existingSetup;
				}
				/// <summary>
				/// Shows the saved setup's name when there is one, otherwise the driver's service
				/// name; MatchesFilter searches this same text.
				/// </summary>
				public override string ToString() => _ExistingSetup?.Name ?? Driver.ServiceName;
				public bool MatchesFilter(string filter)
				{
					if (string.IsNullOrEmpty(filter))
						return true;
					if (ToString().IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
						return true;
					return false;
				}

				public ChatCompletionClientSetup CreateSetup()
				{
					// The saved setup is returned as the same object; a new setup is keyed by the
					// driver's DisplayName and has streaming turned on.
					if (_ExistingSetup != null)
						return _ExistingSetup;
					return new ChatCompletionClientSetup()
					{
						DriverID = Driver.DisplayName,
						Parameters = new ChatCompletionServiceParameters()
						{
							UseStreamingMode = true
						}
					};
				}
			}
		}
	}
}
