/*
 * Hands out per-document editing-parameter holders and notifies every live holder whenever the
 * language service's settings change. Each holder adds itself to the tracker's set when created
 * and stays there until it is disposed. The tracker's own Dispose only detaches from the settings
 * event.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Dravidor;
using Dravidor.Core.Tools;
using DravidorDevTools.Editor.Interfaces;
using Dravidor.IDE.Framework;
using DravidorDevTools.Documents;

public class LanguageSettingsTracker : IDisposable
{
	readonly LoaderRegistry _BoardManager;
	readonly DocumentLanguageService _LanguageService;
	HashSet<DocumentSettingsValue> _Providers = new HashSet<DocumentSettingsValue>();

	public LanguageSettingsTracker(LoaderRegistry boardManager, DocumentLanguageService languageService)
	{
		_BoardManager = boardManager;
		_LanguageService = languageService;
		_LanguageService.settingsProvider.ValueChanged += OnLanguageSystemSettingsChanged;
	}

	void OnLanguageSystemSettingsChanged(PreferenceHolder<LanguageSystemSettings> sender, PreferenceChangedArgs<LanguageSystemSettings> eventArgsWithValue) => PushSettings();

	public void Dispose()
	{
		_LanguageService.settingsProvider.ValueChanged -= OnLanguageSystemSettingsChanged;
	}

	public IEditingParametersSink GetTracker(DocumentPath path) => new DocumentSettingsValue(this, path);

	void PushSettings()
	{
		// Re-raises each holder's event with its current cached value; a holder's value changes
		// only through ApplyLanguageSettings.
		foreach (var p in _Providers)
			p.RaiseValueChanged();
	}

	class DocumentSettingsValue : IEditingParametersSink, EditingParameterHolder<EditingParameters>, PreferenceHolder<EditingParameters>, IDisposable
	{
		readonly LanguageSettingsTracker _Manager;
		readonly DocumentPath path;
		LanguageSystemSettings.PerLanguageSettings _Cached;
		int _Generation;

		public DocumentSettingsValue(LanguageSettingsTracker manager, DocumentPath path)
		{
			_Manager = manager;
			this.path = path;
			// Starts from the service's default language settings until specific settings are
			// applied.
			_Cached = _Manager._LanguageService.DefaultLanguageSettings;
			_Manager._Providers.Add(this);
		}

		public EditingParameters Value => _Cached.Text;
		public int Generation {get => _Generation; private set => _Generation = value;}
		public event TypedEventHandler<PreferenceHolder<EditingParameters>, PreferenceChangedArgs<EditingParameters>> ValueChanged;

		public void Dispose()
		{
			_Manager._Providers.Remove(this);
		}

		public void RaiseValueChanged()
		{
			ValueChanged?.Invoke(this, new PreferenceChangedArgs<EditingParameters>(Value, Generation));
		}

		public void ApplyLanguageSettings(LanguageSystemSettings.PerLanguageSettings settings)
		{
			// Null keeps the cached settings and raises no event.
			if (settings == null)
				return;

			_Cached = settings;

			RaiseValueChanged();
		}
	}
}
