/// <summary>
/// Holds a single read-only reference to the MainWorkspace, set once at construction.
/// </summary>
public class ServiceHost
{
    public readonly MainWorkspace Services;

    public ServiceHost(MainWorkspace services)
    {
        Services = services;
    }
}
