// Stand-in for Dataverse: what a plug-in gets from its IServiceProvider. The execution context,
// a tracing service writing to stderr, and an organization service factory handing out the
// in-memory organization service.
using Microsoft.Xrm.Sdk;

namespace SolneTor.DataverseHost;

/// <summary>The execution context of one Custom API call (a synchronous, main-operation call at depth 1).</summary>
public sealed class HostPluginExecutionContext : IPluginExecutionContext
{
    public int Stage { get; set; } = 30;
    public IPluginExecutionContext ParentContext { get; set; } = null!;
    public int Mode { get; set; }
    public int IsolationMode { get; set; } = 2;
    public int Depth { get; set; } = 1;
    public string MessageName { get; set; } = string.Empty;
    public string PrimaryEntityName { get; set; } = "none";
    public Guid? RequestId { get; set; } = Guid.NewGuid();
    public string SecondaryEntityName { get; set; } = "none";
    public ParameterCollection InputParameters { get; set; } = new();
    public ParameterCollection OutputParameters { get; set; } = new();
    public ParameterCollection SharedVariables { get; set; } = new();
    public Guid UserId { get; set; }
    public Guid InitiatingUserId { get; set; }
    public Guid BusinessUnitId { get; set; }
    public Guid OrganizationId { get; set; }
    public string OrganizationName { get; set; } = string.Empty;
    public Guid PrimaryEntityId { get; set; }
    public EntityImageCollection PreEntityImages { get; set; } = new();
    public EntityImageCollection PostEntityImages { get; set; } = new();
    public EntityReference OwningExtension { get; set; } = null!;
    public Guid CorrelationId { get; set; } = Guid.NewGuid();
    public bool IsExecutingOffline { get; set; }
    public bool IsOfflinePlayback { get; set; }
    public bool IsInTransaction { get; set; }
    public Guid OperationId { get; set; } = Guid.NewGuid();
    public DateTime OperationCreatedOn { get; set; } = DateTime.UtcNow;

    /// <summary>A context for <paramref name="messageName"/> with the ids from the host settings.</summary>
    public static HostPluginExecutionContext For(HostSettings settings, string messageName) => new()
    {
        MessageName = messageName,
        UserId = settings.UserId,
        InitiatingUserId = settings.InitiatingUserId,
        BusinessUnitId = settings.BusinessUnitId,
        OrganizationId = settings.OrganizationId,
        OrganizationName = settings.OrganizationName,
    };
}

/// <summary>Plug-in trace lines go to stderr.</summary>
public sealed class StderrTracingService : ITracingService
{
    public void Trace(string format, params object[] args)
    {
        var line = args is { Length: > 0 } ? string.Format(format, args) : format;
        Console.Error.WriteLine("[trace] " + line);
    }
}

/// <summary>Every user gets the same in-memory organization service (no security roles here).</summary>
public sealed class InMemoryOrganizationServiceFactory : IOrganizationServiceFactory
{
    private readonly InMemoryOrganizationService _service;

    public InMemoryOrganizationServiceFactory(InMemoryOrganizationService service) => _service = service;

    public IOrganizationService CreateOrganizationService(Guid? userId) => _service;
}

/// <summary>Answers the plug-in's GetService calls by type; null for anything else.</summary>
public sealed class HostServiceProvider : IServiceProvider
{
    private readonly Dictionary<Type, object> _services = new();

    public HostServiceProvider(IPluginExecutionContext context, InMemoryOrganizationService service, ITracingService? tracing = null)
    {
        _services[typeof(IPluginExecutionContext)] = context;
        _services[typeof(IExecutionContext)] = context;
        _services[typeof(IOrganizationServiceFactory)] = new InMemoryOrganizationServiceFactory(service);
        _services[typeof(ITracingService)] = tracing ?? new StderrTracingService();
    }

    public object? GetService(Type serviceType)
        => _services.TryGetValue(serviceType, out var service) ? service : null;
}
