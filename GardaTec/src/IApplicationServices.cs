using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

/// <summary>
/// What the application host gives the workspace: its UI dispatcher, its version, and the
/// services that parts of the IDE register by type for the others to find. One instance stands
/// for each host, so the host itself may be passed where the services are asked for.
/// </summary>
public class IApplicationServices : IVersionInfo
{
	static readonly ConditionalWeakTable<AppHost, IApplicationServices> _ByHost = new ConditionalWeakTable<AppHost, IApplicationServices>();

	readonly AppHost _Host;
	readonly Dictionary<Type, object> _Services = new Dictionary<Type, object>();
	readonly ProjectFileTreeModel.ValueChangeNotifier _SelectionHolder = new ProjectFileTreeModel.ValueChangeNotifier();

	IApplicationServices(AppHost host)
	{
		_Host = host;
	}

	public static implicit operator IApplicationServices(AppHost host) => host == null ? null : _ByHost.GetValue(host, h => new IApplicationServices(h));

	public AppHost Host => _Host;

	public UiDispatcher GetDispatcher() => _Host.Scheduler;

	public Version GetVersion() => _Host.Version;

	/// <summary>Where the files window is docked, which the file trees of every workspace follow.</summary>
	public ProjectFileTreeModel.ValueChangeNotifier GetSelectionHolder() => _SelectionHolder;

	/// <summary>The licensing engine of the application (the IDE's start sets it; null until then).</summary>
	public object LicensingEngine { get; set; }

	/// <summary>
	/// Makes the service the one found for T, replacing an earlier one.
	/// </summary>
	public void RegisterService<T>(T service) where T : class
	{
		lock (_Services)
			_Services[typeof(T)] = service;
	}

	/// <summary>
	/// The service registered for T, or null.
	/// </summary>
	public T TryGet<T>() where T : class
	{
		lock (_Services)
			return _Services.TryGetValue(typeof(T), out var service) ? (T)service : null;
	}

	/// <summary>
	/// The service registered for T; throws when there is none.
	/// </summary>
	public T GetService<T>()
	{
		lock (_Services)
			return _Services.TryGetValue(typeof(T), out var service) ? (T)service : throw new InvalidOperationException("No service of type " + typeof(T).Name + " is registered");
	}
}
