/*
 * Extends the debug expression context with what live watches use: a workspace host, a command
 * group kept as Evaluator, and the live watch preferences. All three are set once in the
 * constructor and are read-only; the session and expression settings go to the base class.
 */
using DravidorDevTools.Debugging;

public class LiveWatchExpression : DebugExpressionContext
{
	public readonly IWorkspaceContext WatchHost;
	public readonly ICommandGroup Evaluator;
	public readonly PreferenceStore<LiveWatchPreferences> Preferences;

	/// <summary>The live watch preferences (update interval...), as the watch windows name them.</summary>
	public PreferenceStore<LiveWatchPreferences> LiveWatchPreference => Preferences;

	public LiveWatchExpression(
		DebuggerSession session,
		PreferenceHolder<DebuggerExpressionSettings> expressionSettings,
		PreferenceStore<DebuggerExpressionPreferences> savedExpressionPreferences,
		IWorkspaceContext watchHost,
		ICommandGroup evaluator,
		PreferenceStore<LiveWatchPreferences> preferences) : base(session, expressionSettings, savedExpressionPreferences)

	{
		WatchHost = watchHost;
		Evaluator = evaluator;
		Preferences = preferences;
	}
}
