/// <summary>
/// Ties an owner and scope to a store entry; Order ranks this registration against others.
/// </summary>
public class NodeRegistration
{
	public readonly ProjectOwner Owner;
	public readonly SystematicScope Root;
	public readonly ISourceResolver Descriptor;
	readonly NodeStore _store;
	readonly string _storeKey;
	public readonly IDocumentResolver Kind;
	public readonly int Order;

	public NodeRegistration(ProjectOwner owner, SystematicScope root, NodeStore store, string storeKey, ISourceResolver descriptor, IDocumentResolver kind, int order)
	{
		Owner = owner;
		Root = root;
		_store = store;
		_storeKey = storeKey;
		Descriptor = descriptor;
		Kind = kind;
		Order = order;
	}

	/// <summary>The language system's services for the editors of the driver (the same as Descriptor).</summary>
	public ISourceResolver EditorResources => Descriptor;

	/// <summary>
	/// Makes an assembly that the driver's objects need present for them: the drivers run in
	/// the IDE's own process, so it is loaded there.
	/// </summary>
	public void RegisterAssemblyForRemoting(string assemblyName)
	{
		System.Reflection.Assembly.Load(new System.Reflection.AssemblyName(assemblyName));
	}

	/// <summary>
	/// Saves the value under the key fixed at construction.
	/// </summary>
	public void Store(string value)
	{
		_store.Register(value, _storeKey);
	}
}
