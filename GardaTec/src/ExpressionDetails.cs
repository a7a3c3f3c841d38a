using System;
using Dravidor.Core.Tools;
using DravidorDevTools.Debugging;

namespace DravidorDevTools.Debugging
{
	/// <summary>
	/// A detail view of a watched expression (its memory, its bytes, a plot of it), which loads
	/// while it is shown.
	/// </summary>
	public interface DebugExpressionDetail
	{
		/// <summary>Tells the detail whether it is shown, so it loads and refreshes only then.</summary>
		void SetActiveState(bool isActive);
	}

	/// <summary>
	/// A detail whose content is a value that is loaded once.
	/// </summary>
	public interface IExpressionValueSource<T>
	{
		IDeferredResult<T> GetResultTask();

		/// <summary>The value as it is now: loaded, or not yet.</summary>
		ExpressionValueSnapshot<T> GetSnapshot() => new ExpressionValueSnapshot<T>(GetResultTask());
	}

	/// <summary>
	/// A value that is being loaded, as it is at one moment.
	/// </summary>
	public class ExpressionValueSnapshot<T>
	{
		readonly IDeferredResult<T> _Task;

		public ExpressionValueSnapshot(IDeferredResult<T> task) => _Task = task;

		public bool IsLoaded => _Task != null && _Task.IsCompleted;

		/// <summary>The value once it is loaded; the default value before.</summary>
		public T GetValue() => IsLoaded ? _Task.Result : default(T);
	}

	/// <summary>
	/// The memory an expression points to: the address it is at.
	/// </summary>
	public interface IMemoryExpressionDetail : DebugExpressionDetail, IExpressionValueSource<AddressInfo>
	{
	}

	/// <summary>
	/// The bytes of an expression's value.
	/// </summary>
	public interface IBufferExpressionDetail : DebugExpressionDetail, IExpressionValueSource<BufferResult>
	{
	}

	/// <summary>
	/// An expression that can be plotted over time.
	/// </summary>
	public interface IPlottableExpressionDetail : DebugExpressionDetail
	{
		/// <summary>A graph of the expression; the caller disposes it.</summary>
		PlottedExpressionGraph CreateGraph();
		/// <summary>The watch expression the detail plots.</summary>
		DebugExpressionNode GetExpression();
	}

	/// <summary>
	/// A graph of an expression: the chart that holds its bands and the settings the data hints
	/// format its values with. Disposing it disposes the chart's data.
	/// </summary>
	public class PlottedExpressionGraph : IDisposable
	{
		readonly IDisposable _Owner;

		public PlottedExpressionGraph(ChartHost sourceDocument, DebuggerServices bindingInformation, IDisposable owner)
		{
			SourceDocument = sourceDocument;
			BindingInformation = bindingInformation;
			_Owner = owner;
		}

		public ChartHost SourceDocument { get; }
		public DebuggerServices BindingInformation { get; }

		public void Dispose() => _Owner?.Dispose();
	}

	/// <summary>
	/// The detail views a value offers.
	/// </summary>
	public enum PortableValueDetailType
	{
		Memory,
		Buffer,
		Plot,
	}
}

/// <summary>
/// The bytes read for a value; Buffer is null when nothing could be read.
/// </summary>
public class BufferResult
{
	public BufferResult(byte[] buffer, ulong? address = null)
	{
		Buffer = buffer;
		Address = address;
	}

	public byte[] Buffer { get; }
	public ulong? Address { get; }

	/// <summary>A copy of the bytes (empty when there are none).</summary>
	public byte[] ToArray() => Buffer == null ? Array.Empty<byte>() : (byte[])Buffer.Clone();
}

/// <summary>
/// The settings the debugger's value views share: how values are formatted (the session's and
/// the saved expression preferences) and the saved graph preferences.
/// </summary>
public class DebuggerServices
{
	readonly PreferenceHolder<DebuggerExpressionSettings> _LocalSettings;
	readonly PreferenceStore<DebuggerExpressionPreferences> _ExpressionPreferences;
	readonly PreferenceStore<DebuggerGraphPreferences> _GraphPreferences;

	public DebuggerServices(PreferenceHolder<DebuggerExpressionSettings> localSettings, PreferenceStore<DebuggerExpressionPreferences> expressionPreferences, PreferenceStore<DebuggerGraphPreferences> graphPreferences)
	{
		_LocalSettings = localSettings;
		_ExpressionPreferences = expressionPreferences;
		_GraphPreferences = graphPreferences;
	}

	public PreferenceHolder<DebuggerExpressionSettings> LocalSavedSettings() => _LocalSettings;
	public PreferenceStore<DebuggerExpressionPreferences> SavedExpressionPreferences() => _ExpressionPreferences;
	public PreferenceStore<DebuggerGraphPreferences> SavedGraphPreferences() => _GraphPreferences;
}
