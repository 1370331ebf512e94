// Stand-in for IIS's Microsoft.Web.Administration (Windows only, not served by NuGet): the
// ServerManager members IisSiteConfigurator calls, held in memory for the life of the process.
// Edits are staged on a ServerManager's own lists and become visible to the next ServerManager
// only through CommitChanges.
namespace Microsoft.Web.Administration;

/// <summary>
/// Dispose releases nothing in this stub, so a disposed ServerManager keeps working; the real class
/// frees the configuration resources it holds.
/// </summary>
public enum ManagedPipelineMode { Integrated, Classic }

public enum ProcessModelIdentityType { LocalSystem, LocalService, NetworkService, SpecificUser, ApplicationPoolIdentity }

public sealed class ServerManager : IDisposable
{
    private static readonly object Gate = new();
    private static List<ApplicationPool> _committedPools = new();
    private static List<Site> _committedSites = new();

    public ServerManager()
    {
        lock (Gate)
        {
            ApplicationPools = new ApplicationPoolCollection(_committedPools);
            Sites = new SiteCollection(_committedSites);
        }
    }

    public ApplicationPoolCollection ApplicationPools { get; }
    public SiteCollection Sites { get; }

    /// <summary>
    /// This stub copies the lists without checking them; the real CommitChanges writes
    /// applicationHost.config and fails on entries IIS refuses, such as two application pools with
    /// the same name.
    /// </summary>
    public void CommitChanges()
    {
        lock (Gate)
        {
            _committedPools = new List<ApplicationPool>(ApplicationPools);
            _committedSites = new List<Site>(Sites);
        }
    }

    public void Dispose()
    {
    }
}

public sealed class ApplicationPoolCollection : List<ApplicationPool>
{
    internal ApplicationPoolCollection(IEnumerable<ApplicationPool> pools) : base(pools) { }

    public ApplicationPool? this[string name] =>
        Find(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));

    public ApplicationPool Add(string name)
    {
        var pool = new ApplicationPool(name);
        base.Add(pool);
        return pool;
    }
}

public sealed class ApplicationPool
{
    internal ApplicationPool(string name) => Name = name;

    public string Name { get; }
    public string ManagedRuntimeVersion { get; set; } = string.Empty;
    public ManagedPipelineMode ManagedPipelineMode { get; set; }
    public bool AutoStart { get; set; }
    public ProcessModel ProcessModel { get; } = new();
}

public sealed class ProcessModel
{
    public ProcessModelIdentityType IdentityType { get; set; } = ProcessModelIdentityType.ApplicationPoolIdentity;
}

public sealed class SiteCollection : List<Site>
{
    internal SiteCollection(IEnumerable<Site> sites) : base(sites) { }

    public Site? this[string name] =>
        Find(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>A new site with one binding and a root application whose root directory is physicalPath.</summary>
    public Site Add(string name, string protocol, string bindingInformation, string physicalPath)
    {
        var site = new Site(name);
        site.Bindings.Add(bindingInformation, protocol);
        var root = new Application("/");
        root.VirtualDirectories.Add(new VirtualDirectory("/") { PhysicalPath = physicalPath });
        site.Applications.Add(root);
        base.Add(site);
        return site;
    }
}

public sealed class Site
{
    internal Site(string name) => Name = name;

    public string Name { get; }
    public bool ServerAutoStart { get; set; }
    public BindingCollection Bindings { get; } = new();
    public List<Application> Applications { get; } = new();
}

public sealed class BindingCollection : List<Binding>
{
    public Binding Add(string bindingInformation, string bindingProtocol)
    {
        var binding = new Binding(bindingInformation, bindingProtocol);
        base.Add(binding);
        return binding;
    }
}

public sealed class Binding
{
    internal Binding(string bindingInformation, string protocol)
    {
        BindingInformation = bindingInformation;
        Protocol = protocol;
    }

    public string BindingInformation { get; }
    public string Protocol { get; }
}

public sealed class Application
{
    internal Application(string path) => Path = path;

    public string Path { get; }
    public string ApplicationPoolName { get; set; } = string.Empty;
    public List<VirtualDirectory> VirtualDirectories { get; } = new();
}

public sealed class VirtualDirectory
{
    internal VirtualDirectory(string path) => Path = path;

    public string Path { get; }
    public string PhysicalPath { get; set; } = string.Empty;
}
