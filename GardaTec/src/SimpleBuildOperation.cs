/*
 * Wraps one named build source as a build operation whose title is that source's friendly type;
 * the result goes to the log through CompleteOperation.
 */
using System;
using Dravidor.Core.Tools;
using DravidorDevTools.Building;

public class SimpleBuildOperation : BuildOperation, IFileOpener, IDisposable
{ 
	public readonly BuildSourceName buildOperation;

	public override string Title => buildOperation.UserFriendlyType;

	public SimpleBuildOperation(SystematicScope scope, UiDispatcher dispatcher, BuildSourceName operation, AdvancedBuildLog log) : base(scope, dispatcher, log)
	{			
		buildOperation = operation;
	}

	public event TypedEventHandler<SimpleBuildOperation, EventArgs> Disposed;

	/// <summary>
	/// Disposed is raised only after base.Dispose returns.
	/// </summary>
	public override void Dispose()
	{
		base.Dispose();
		Disposed?.Invoke(this, EventArgs.Empty);
	}

	public void CompleteOperation(BuildResult result, BuildError error)
	{
		log.Complete(result, error);
	}
}
