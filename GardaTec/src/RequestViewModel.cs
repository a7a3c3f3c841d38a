/*
 * Abstract base for view models that wrap an AIEditingEngine, exposed as Model. Subclasses supply
 * Apply and Reset.
 */
using Dravidor.Core.Tools;

internal abstract class RequestViewModel : NotifyPropertyChangedImpl
{
	private readonly AIEditingEngine engine;

	public abstract void Apply();
	public abstract void Reset();

	public AIEditingEngine Model
	{
		get
		{
			return this.engine;
		}
	}

	public RequestViewModel(AIEditingEngine engine)
	{
		this.engine = engine;
	}

	internal virtual void OnStateChanged()
	{
	}
}
