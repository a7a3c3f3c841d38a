/*
 * Lets the user choose where a chat model runs (a local Ollama server, a remote Ollama host or a
 * cloud provider) and turns that choice into a ChatCompletionClientSetup. The constructor loads
 * every saved setup. It prefills the remote host from the first saved Ollama setup that isn't on
 * localhost. It then builds the cloud list from the other drivers. The filter text narrows and
 * sorts that list for display, and input checking runs ComputeSetup so that an incomplete choice
 * shows up as the exception thrown there.
 */
using Dravidor.GUI.Portable;
using Avalonia.Media;
using Dravidor;
using Dravidor.GUI.Portable.Controls.Basic;
using System.Collections.Generic;
using System.Linq;
using Dravidor.GUI.Portable.Wizards;
using System;
using Avalonia.Controls;
using Dravidor.Core.Tools;
using Avalonia.Markup.Xaml;
using Dravidor.Extensions;
using ObroVex.Engine;
using Dravidor.Core.Async;
using Avalonia.Threading;
using Avalonia.Controls.ApplicationLifetimes;
using Dravidor.Runtime.AppOS;
using Dravidor.Core.Tools.OS;
using Avalonia;
using ObroVex.Interfaces;
using System.Collections.Concurrent;
using Avalonia.Controls.Primitives;
using ObroVex.GUI.DialogWindows;
using System.Net.NetworkInformation;
using Avalonia.Data;
using System.Text.RegularExpressions;

#nullable enable

namespace ObroVex.Wizards.ModelImport
{
	public partial class ModelTypePage : UserControl
	{
		/// <summary>
		/// Model is assigned before InitializeComponent so it is already set while the markup
		/// loads; the view is created through the model's CreateControl.
		/// </summary>
		private ModelTypePage(ModelImpl model)
		{
			Model = model;
			InitializeComponent();
		}
		public ModelImpl Model { get; }

		public class ModelImpl : WizardPageModel
		{
			private readonly CodingEngine _Engine;
			private readonly ChatCompletionClientSetup[] _Setups;
			private bool _UseLocalLlama;
			private bool _UseRemoteLlama;
			private bool _UseCloud;
			private string? _LlamaHost;
			private const string OllamaDriverID = "com.ollama";
			private string? _CloudServiceFilter;
			private CloudServiceWrapper[]? _FilteredCloudServices;
			private CloudServiceWrapper? _SelectedCloudService;
			private List<CloudServiceWrapper> _CloudServices = new List<CloudServiceWrapper>();

			public ModelImpl(CodingEngine engine) : base("Model Location")
			{
				_Engine = engine;
				// Every saved setup is loaded once here; the host prefill, the cloud list and
				// ComputeLlamaSetup all read this array.
				_Setups = _Engine.ChatClients.GetSavedSetups().Select(s => s.Load()).ToArray();

				foreach (var setup in _Setups)
				{
					if (setup.DriverID == OllamaDriverID && ExtractOllamaHost(setup.Parameters.URL) != "localhost")
					{
						_LlamaHost = ExtractOllamaHost(setup.Parameters.URL);
						break;
					}
				}

				// Groups the saved setups by driver so each cloud driver below can find its own.
				var setupsByDriver = _Setups.GroupBy(s => s.DriverID).ToDictionary(g => g.Key, g => g.ToArray());

				// Ollama is left out because the local and remote options cover it, and custom
				// drivers are excluded as well.
				foreach (var driver in _Engine.ChatClients.Drivers.Where(d => d.ID != OllamaDriverID && !(d is CustomChatCompletionDriver)))
				{
					var existingSetups = DataExtensions.GetOrDefault(setupsByDriver, driver.ID);
					if (existingSetups != null)
					{
						// A driver gets one entry per saved setup; a driver with none gets a
						// single blank entry so it can still be picked.
						foreach (var setup in existingSetups)
							_CloudServices.Add(new CloudServiceWrapper(engine, driver, setup));
					}
					else
						_CloudServices.Add(new CloudServiceWrapper(engine, driver, null));
				}

				// With no filter set yet, this fills FilteredCloudServices with the whole sorted
				// list.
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
					OnInputsChanged();
				}
			}

			public bool UseRemoteLlama
			{
				get => _UseRemoteLlama;
				set
				{
					_UseRemoteLlama = value;
					OnPropertyChanged(nameof(UseRemoteLlama));
					OnInputsChanged();
				}
			}

			public bool UseCloud
			{
				get => _UseCloud;
				set
				{
					_UseCloud = value;
					OnPropertyChanged(nameof(UseCloud));
					OnInputsChanged();
					// Only the cloud switch also invalidates the following wizard pages.
					InvalidateNextPages();
				}
			}

			public string? LlamaHost
			{
				get => _LlamaHost;
				set
				{
					_LlamaHost = value;
					OnPropertyChanged(nameof(LlamaHost));
					OnInputsChanged();
				}
			}

			private ChatCompletionClientSetup ComputeLlamaSetup(string endpoint)
			{
				var existing = _Setups.FirstOrDefault(s => s.DriverID == OllamaDriverID && s.Parameters.URL == endpoint);
				if (existing != null)
					return existing;

				return new ChatCompletionClientSetup
				{
					DriverID = OllamaDriverID,
					Parameters = new ChatCompletionServiceParameters { URL = endpoint, UseStreamingMode = true }
				};
			}

			private static string ExtractOllamaHost(string url)
			{
				var match = Regex.Match(url, "^(https?:\\/\\/)?([^/]+)/?$");
				if (match.Success)
				{
					string host = match.Groups[2].Value;
					if (host.EndsWith(":11434"))
						host = host.Substring(0, host.Length - 6);
					return host;
				}
				return url;
			}

			public ChatCompletionClientSetup ComputeSetup()
			{
				// The flags are checked in a fixed order (local, remote, cloud), so if more than
				// one is set the earliest one wins.
				if (UseLocalLlama)
					return ComputeLlamaSetup("http://localhost:11434/");

				if (UseRemoteLlama)
				{
					string? host = LlamaHost;
					if (DataExtensions.IsNullOrEmpty(host))
						throw new Exception("Please enter the Ollama hostname, IP address or URL");

					if (host!.Contains("://"))
						return ComputeLlamaSetup(host);
					if (host.Contains(":"))
						return ComputeLlamaSetup("http://" + host + "/");
					return ComputeLlamaSetup("http://" + host + ":11434/");
				}

				if (UseCloud)
					return (SelectedCloudService ?? throw new Exception("Please select a cloud LLM provider")).CreateSetup();

				throw new Exception("Please select where to run the model");
			}

			public string? CloudServiceFilter
			{
				get => _CloudServiceFilter;
				set
				{
					_CloudServiceFilter = value;
					OnPropertyChanged(nameof(CloudServiceFilter));
					ApplyServiceFilter();
				}
			}

			public CloudServiceWrapper[]? FilteredCloudServices
			{
				get => _FilteredCloudServices;
				set
				{
					_FilteredCloudServices = value;
					OnPropertyChanged(nameof(FilteredCloudServices));
				}
			}

			public CloudServiceWrapper? SelectedCloudService
			{
				get => _SelectedCloudService;
				set
				{
					_SelectedCloudService = value;
					OnPropertyChanged(nameof(SelectedCloudService));
					OnInputsChanged();
				}
			}

			public ChatCompletionDriver? CloudDriver => SelectedCloudService?.Driver;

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
				// Matching is case-insensitive on the display name, and sorting uses the
				// lowercased display name, so "azure" and "Azure" sort together.
				FilteredCloudServices = _CloudServices?
					.Where(s => s.MatchesFilter(_CloudServiceFilter))
					.OrderBy(s => s.ToString().ToLower())
					.ToArray();
			}

			public override string CheckInputsAndReturnErrorIfAny()
			{
				// The result is thrown away; the call runs only so that a missing or incomplete
				// choice throws before the base check.
				ComputeSetup();
				return base.CheckInputsAndReturnErrorIfAny();
			}

			public override void CommitPage(WizardCommitContext context)
			{
				base.CommitPage(context);
			}

			public class CloudServiceWrapper : NotifyPropertyChangedImpl
			{
				private readonly CodingEngine _Engine;
				public readonly ChatCompletionDriver Driver;
				private ChatCompletionClientSetup? _ExistingSetup;

				public bool IsAlreadyConfigured => _ExistingSetup != null;

				public CloudServiceWrapper(CodingEngine engine, ChatCompletionDriver driver, ChatCompletionClientSetup? existingSetup)
				{
					_Engine = engine;
					Driver = driver;
					_ExistingSetup = existingSetup;
				}

				/// <summary>
				/// The display name is the saved setup's name when there is one, otherwise the
				/// driver's name; filtering and sorting both use it.
				/// </summary>
				public override string ToString() => _ExistingSetup?.Name ?? Driver.Name;

				public bool MatchesFilter(string? filter)
				{
					if (string.IsNullOrEmpty(filter))
						return true;
					if (ToString().IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
						return true;
					return false;
				}

				public ChatCompletionClientSetup CreateSetup()
				{
					// A saved setup is returned as it is, so choosing it reuses its parameters;
					// otherwise a new streaming setup with only the driver ID is built.
					if (_ExistingSetup != null)
						return _ExistingSetup;

					return new ChatCompletionClientSetup
					{
						DriverID = Driver.ID,
						Parameters = new ChatCompletionServiceParameters { UseStreamingMode = true }
					};
				}
			}
		}
	}
}
