/*
 * Stores named chat client setups and language model setups as files under a ModelCatalog folder,
 * and keeps registered drivers in memory by display name. A service is built by resolving a
 * model's client instance to a client setup, and then that setup's DriverID to a driver. While a
 * service is activated, that path is skipped and the active service is returned instead. A fixed
 * pseudo client instance groups evaluation models, which are reconciled against a provider list
 * instead of against stored client setups.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ObroVex.Engine;
using Dravidor.Core.Tools;

public class AIModelCatalog
{
	/// <summary>
	/// Pseudo instance name that FindChatClient answers with a built-in setup instead of a stored
	/// one.
	/// </summary>
	private const string EvaluationClientInstance = "(Evaluation models)";

	private readonly SettingsStore<string, ChatCompletionClientSetup> _clientSetups;
	private readonly SettingsStore<LanguageModelKey, LanguageModelSetup> _languageModels;
	private readonly ChatClientContext _context;
	private Dictionary<string, IChatServiceDriver> _drivers = new Dictionary<string, IChatServiceDriver>();
	private IChatCompletionClient _activeService;

	public AIModelCatalog(ChatClientContext context, string baseDirectory)
	{
		string catalogDirectory = Path.Combine(baseDirectory, "ModelCatalog");
		_clientSetups = new SettingsStore<string, ChatCompletionClientSetup>(catalogDirectory, ".llmprovider", setup => setup.Name, null, false);
		var languageModels = new SettingsStore<LanguageModelKey, LanguageModelSetup>(catalogDirectory, ".llmref", setup => setup.Key, null, false);
		// Model setups are stored in files named from the ModelID through this helper, not from
		// the whole key.
		languageModels.SetFileNameForKey(key => Pluralizer.GetFirstLine(key.ModelID, ':', key.ModelID));
		_languageModels = languageModels;
		_context = context;
	}

	public IEnumerable<IChatServiceDriver> Drivers => _drivers.Values;

	public void RegisterDriver(IChatServiceDriver driver)
	{
		_drivers[driver.DisplayName] = driver;
	}

	public IChatCompletionClient CreateService(ChatCompletionClientSetup setup, bool? useStreamingMode = default)
	{
		// While a service is activated, every call returns it and ignores both setup and
		// useStreamingMode.
		if (_activeService != null)
			return _activeService;

		var driver = _drivers.GetOrDefault(setup.DriverID ?? "");
		if (driver == null)
			throw new Exception("Unknown driver ID:" + setup.DriverID);

		var parameters = setup.Parameters;
		if (useStreamingMode.HasValue)
			parameters.UseStreamingMode = useStreamingMode.Value;
		return driver.CreateClient(_context, parameters);
	}

	public IChatCompletionClient CreateService(LanguageModelSetup setup)
	{
		var client = FindChatClient(setup.Key.ClientInstance) ?? throw new Exception("Unknown AI service instance: " + setup.Key.ClientInstance);
		return CreateService(client);
	}

	public ItemHolder<ChatCompletionClientSetup> SaveChatClientSetup(ChatCompletionClientSetup setup)
	{
		// An unnamed setup gets the driver's ServiceName, then a numeric suffix until no stored
		// setup has that name. With ServiceName "Chat" and both "Chat" and "Chat2" already taken,
		// index goes to 2 and then 3, and the name becomes "Chat3".
		if (setup.Name == null)
		{
			var driver = _drivers.GetOrDefault(setup.DriverID ?? "") ?? throw new Exception("Unknown driver ID:" + setup.DriverID);
			setup.Name = driver.ServiceName;
			int index = 1;
			while (_clientSetups.FindByKey(setup.Name) != null)
				setup.Name = driver.ServiceName + (++index);
		}

		var existing = _clientSetups.FindByKey(setup.Name);
		if (existing != null)
		{
			existing.SetValue(setup);
			return existing;
		}
		return _clientSetups.AddNew(setup);
	}

	public IEnumerable<ItemHolder<ChatCompletionClientSetup>> GetChatClientSetups() => _clientSetups.GetItems();

	public ItemHolder<LanguageModelSetup> SaveLanguageModelSetup(LanguageModelSetup setup, bool overwriteExisting = false)
	{
		if (overwriteExisting)
		{
			var existing = _languageModels.FindByKey(setup.Key);
			if (existing != null)
			{
				existing.SetValue(setup);
				return existing;
			}
		}
		return _languageModels.AddNew(setup);
	}

	public ChatCompletionClientSetup FindChatClient(string name)
	{
		if (name == EvaluationClientInstance)
			return new ChatCompletionClientSetup { DriverID = "com.dravidor.model-evaluation" };
		return _clientSetups.FindByKey(name)?.GetValue();
	}

	public ItemHolder<LanguageModelSetup> FindLanguageModel(LanguageModelKey key) => _languageModels.FindByKey(key);

	public IDisposable ActivateService(IChatCompletionClient service)
	{
		// The handle clears the slot only if it still holds this service, so disposing an older
		// activation after a newer one leaves the newer one active.
		_activeService = service;
		return new DisposeHelper(() =>
		{
			if (_activeService == service)
				_activeService = null;
		});
	}

	public IEnumerable<ItemHolder<LanguageModelSetup>> LanguageModels => _languageModels.GetItems();

	public void RemoveLanguageModel(LanguageModelKey key)
	{
		_languageModels.Delete(key);
	}

	public bool SyncEvaluationModels(IModelProviderInfo[] providers)
	{
		// ToDictionary throws if two providers share a ProviderName.
		var availableProviders = providers.ToDictionary(provider => provider.ProviderName);
		bool changed = false;
		var existingModels = new Dictionary<string, ItemHolder<LanguageModelSetup>>();

		// Iterates a snapshot because matching entries are deleted from the store inside the loop;
		// models are matched by ModelID against ProviderName. For example, stored evaluation
		// models A and B with providers B and C deletes A, keeps B, then adds C, and returns true.
		foreach (var holder in LanguageModels.ToArray())
		{
			var setup = holder.GetValue();
			if (setup != null && setup.Key.ClientInstance == EvaluationClientInstance)
			{
				if (!availableProviders.ContainsKey(setup.Key.ModelID))
				{
					_languageModels.Delete(setup.Key);
					changed = true;
				}
				else
					existingModels[setup.Key.ModelID] = holder;
			}
		}

		foreach (var provider in providers)
		{
			if (!existingModels.ContainsKey(provider.ProviderName))
			{
				SaveLanguageModelSetup(new LanguageModelSetup
				{
					Key = new LanguageModelKey { ClientInstance = EvaluationClientInstance, ModelID = provider.ProviderName },
					Alias = provider.BaseUrl + " (evaluation)",
					ModelKindHint = 4
				});
				changed = true;
			}
		}
		return changed;
	}
}
