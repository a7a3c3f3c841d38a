using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.XamlIl.Runtime;

namespace Dravidor.GUI.Portable.Controls
{
    /// <summary>
    /// What the hand-built resource dictionaries of XamlNamespaceProviders need from the XAML
    /// runtime: a build context that serves the root object, the stack of parents, the base URI
    /// and the namespace providers to the markup extensions and deferred entries created under it.
    /// </summary>
    public static class XamlBuildHelpers
    {
        public class XamlContext<TTarget> : IServiceProvider, IRootObjectProvider, IUriContext, IAvaloniaXamlIlEagerParentStackProvider
        {
            readonly IServiceProvider _parentServiceProvider;
            readonly object[] _staticProviders;
            readonly List<object> _parents = new List<object>();

            public XamlContext(IServiceProvider parentServiceProvider, object[] staticProviders, string baseUri)
            {
                _parentServiceProvider = parentServiceProvider;
                _staticProviders = staticProviders ?? Array.Empty<object>();
                BaseUri = baseUri == null ? null : new Uri(baseUri);
                Completion = new BuildCompletion();
            }

            /// <summary>The object being built.</summary>
            public TTarget RootObject { get; set; }

            /// <summary>The intermediate root: the object that entries are added to while building.</summary>
            public object IntermediateRootObject { get; set; }

            /// <summary>Tells when building has finished.</summary>
            public BuildCompletion Completion { get; }

            public Uri BaseUri { get; set; }

            /// <summary>Enters an object: it becomes the innermost parent of what is built next.</summary>
            public void PushParent(object parent) => _parents.Add(parent);

            /// <summary>Leaves the innermost parent.</summary>
            public void PopParent()
            {
                if (_parents.Count > 0)
                    _parents.RemoveAt(_parents.Count - 1);
            }

            object IRootObjectProvider.RootObject => RootObject;
            object IRootObjectProvider.IntermediateRootObject => IntermediateRootObject;

            public IReadOnlyList<object> DirectParentsStack => _parents;

            public IEnumerable<object> Parents
            {
                get
                {
                    for (int i = _parents.Count - 1; i >= 0; i--)
                        yield return _parents[i];
                    if (ParentProvider != null)
                        foreach (var p in ParentProvider.Parents)
                            yield return p;
                }
            }

            public IAvaloniaXamlIlEagerParentStackProvider ParentProvider
                => (_parentServiceProvider?.GetService(typeof(IAvaloniaXamlIlParentStackProvider)) as IAvaloniaXamlIlParentStackProvider)?.AsEagerParentStackProvider();

            public object GetService(Type serviceType)
            {
                if (serviceType == typeof(IRootObjectProvider) || serviceType == typeof(IUriContext)
                    || serviceType == typeof(IAvaloniaXamlIlParentStackProvider) || serviceType == typeof(IAvaloniaXamlIlEagerParentStackProvider))
                    return this;
                var provider = _staticProviders.FirstOrDefault(serviceType.IsInstanceOfType);
                if (provider != null)
                    return provider;
                return _parentServiceProvider?.GetService(serviceType);
            }
        }

        public class BuildCompletion
        {
            public bool IsCompleted { get; private set; }

            public void Complete() => IsCompleted = true;
        }
    }
}
