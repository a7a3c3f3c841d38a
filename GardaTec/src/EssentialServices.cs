/*
 * Two type-keyed service lookups. TypedServiceContainer stores instances under their type
 * argument. ServiceLocator builds a service on first request from its registered factory, passing
 * it a new ProjectHost from ModelFactory, then caches it per type.
 */
using System;
using System.Collections.Generic;
using Dravidor.Core.Tools;

public class TypedServiceContainer
{
	public void Register<T>(T obj) where T : class
	{
		if (obj == null)
			throw new ArgumentNullException(nameof(obj));
		// The key is T, not the object's runtime type, so Register<IFoo>(foo) is found only by
		// Resolve<IFoo>. A second registration for the same T replaces the first.
		_services[typeof(T)] = obj;
	}

	public T Resolve<T>()
	{
		return (T)_services.GetOrDefault(typeof(T));
	}

	Dictionary<Type, object> _services = new Dictionary<Type, object>();
}

public class ServiceLocator : ServiceContainerBase
{
	public Func<ProjectHost> ModelFactory { get; set; }

	public T GetService<T>()
	{
		if (!_cachedServices.TryGetValue(typeof(T), out var service))
		{
			var key = new ServiceKey(null, typeof(T));
			// A missing registration returns default(T) without caching, so a later registration
			// is still picked up.
			if (!Registrations.TryGetValue(key, out var entry))
				return default(T);

			// ModelFactory runs only on a cache miss, and the created service is stored before it
			// is returned.
			service = _cachedServices[typeof(T)] = entry.GetFactory<ProjectHost, T>().Create(ModelFactory());
		}

		return (T)service;
	}

	Dictionary<Type, object> _cachedServices = new Dictionary<Type, object>();

	public ServiceLocator(string name, string id, Func<ProjectHost> modelFactory) : base(name, id)
	{
		ModelFactory = modelFactory;
	}
}
