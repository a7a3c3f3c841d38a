/*
 * Links a hex editor document to a memory data source and keeps the document's display options in
 * step with the stored debugger memory preferences. Unless the caller supplies a data source, one
 * that reads through the debugger session is created. The preferences are applied once during
 * construction and again on each change. Dispose unsubscribes from the preferences and then
 * disposes both the document and the data source, so the view model owns whichever data source it
 * was given.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using GardaTec.Debugging.ToolWindows;

public class DebuggerMemoryViewModel : IDisposable
{
    private readonly HexEditorDocument hexDocument;

    private readonly ITimeFormatter dataSource;

    private readonly DebuggerSession debugSession;

    private readonly PreferenceStore<DebuggerMemoryPreferences> preferences;

    private readonly ITokenColors services;

    private MemorySelection.HighlightScheme activeHighlight;

    public HexEditorDocument HexDocument
    {
        get
        {
            return hexDocument;
        }
    }

    public ITimeFormatter DataSource
    {
        get
        {
            return dataSource;
        }
    }

    public DebuggerSession DebugSession
    {
        get
        {
            return debugSession;
        }
    }

    public PreferenceStore<DebuggerMemoryPreferences> Preferences
    {
        get
        {
            return preferences;
        }
    }

    public ITokenColors Services
    {
        get
        {
            return services;
        }
    }

    public event System.EventHandler HighlightChanged;

    public MemorySelection.HighlightScheme ActiveHighlight
    {
        get
        {
            return activeHighlight;
        }

        set
        {
            activeHighlight = value;
            // Raised on every assignment, even when the new scheme equals the current one.
            HighlightChanged?.Invoke(this, System.EventArgs.Empty);
        }
    }

    public DebuggerMemoryViewModel(ICommandGroup commands, DebuggerSession session, PreferenceStore<DebuggerMemoryPreferences> preferences, ITokenColors services, ITimeFormatter dataSource = null)
    {
        // The data source must be assigned before the next line, because the document is built
        // from the DataSource property.
        this.dataSource = dataSource ?? new HexMemoryDataSource(session);
        hexDocument = new HexEditorDocument(commands.AddChild("HexDocument"), DataSource, false, null);
        debugSession = session;
        this.preferences = preferences;
        this.services = services;
        Preferences.ValueChanged += OnPreferencesChanged;
        // Applies the current preference values immediately, so the document starts in the
        // configured state without waiting for a change event.
        OnPreferencesChanged(Preferences, null);
    }

    private void OnPreferencesChanged(PreferenceHolder<DebuggerMemoryPreferences> sender, PreferenceChangedArgs<DebuggerMemoryPreferences> args)
    {
        HexDocument.SetShowCharacters(Preferences.Value.ShowCharacterValues);
        HexDocument.SetWordSize(Preferences.Value.WordSizeInBytes);
    }

    public void Dispose()
    {
        Preferences.ValueChanged -= OnPreferencesChanged;
        HexDocument.Dispose();
        // Also disposes a data source passed in by the caller, so callers must not keep using it
        // after this view model is disposed.
        DataSource.Dispose();
    }
}
