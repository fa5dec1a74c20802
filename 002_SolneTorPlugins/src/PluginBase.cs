using Microsoft.Xrm.Sdk;
using System.Text.Json;
using SolneTor.Core.Envelope;
using SolneTor.Core.Licensing;
using SolneTor.Plugins.Dataverse;
using SolneTor.Plugins.Licensing;
using SolneTor.Plugins.Telemetry;

namespace SolneTor.Plugins;

/// <summary>
/// Shared infrastructure for every SolneTor Custom API plugin.
///
/// <para>
/// <b>Before calling the operation:</b> <see cref="Execute"/> registers the
/// Syncfusion license so the Syncfusion-backed operations don't surface as
/// unlicensed output.
/// </para>
///
/// <para>
/// <b>Error mapping:</b> every <see cref="SolneTorException"/> (from the
/// core, or from <see cref="ParameterHelpers"/>) is translated to a Dataverse
/// <see cref="InvalidPluginExecutionException"/> whose body is a single
/// <c>{ "code": "...", "message": "..." }</c> JSON envelope. Unknown failures
/// go through the generic catch with a stable unexpected-error code.
/// </para>
///
/// <para>
/// After a successful operation a best-effort telemetry heartbeat is attempted.
/// </para>
/// </summary>
public abstract class PluginBase : IPlugin
{
    /// <summary>
    /// The one method a concrete subclass must implement. Receives the
    /// per-call <see cref="IServiceProvider"/> and the already-resolved
    /// <see cref="IPluginExecutionContext"/>.
    /// </summary>
    protected abstract void ExecuteOperation(IServiceProvider serviceProvider, IPluginExecutionContext context);

    public void Execute(IServiceProvider serviceProvider)
    {
        if (serviceProvider is null)
        {
            throw new ArgumentNullException(nameof(serviceProvider));
        }

        // The cast assumes Dataverse always supplies the execution context; if it is missing,
        // context is null and the operation fails inside the generic catch.
        var context = (IPluginExecutionContext)serviceProvider.GetService(
            typeof(IPluginExecutionContext))!;

        // Registration happens before the try block, so a failure here is not wrapped in the JSON
        // envelope.
        SyncfusionLicenseRegistrar.EnsureRegistered();

        try
        {
            ExecuteOperation(serviceProvider, context);
            // The heartbeat runs only after the operation succeeds and swallows its own errors, so
            // it cannot turn a success into a failure.
            TelemetryHeartbeat.TrySend(serviceProvider, context, DateTime.UtcNow);
        }
        catch (SolneTorException ex)
        {
            throw new InvalidPluginExecutionException(BuildErrorEnvelope(ex.Code, ex.Message));
        }
        catch (InvalidPluginExecutionException)
        {
            // Already a Dataverse-facing failure — don't double-wrap it.
            throw;
        }
        catch (Exception)
        {
            // The original exception message is deliberately not included; callers only ever see
            // the fixed text and code.
            throw new InvalidPluginExecutionException(
                BuildErrorEnvelope(ErrorCodes.InternalError, "SolneTor plugin produced an unexpected failure."));
        }
    }

    /// <summary>
    /// Builds an <see cref="IOrganizationService"/> scoped to the calling user,
    /// so that operations run under the same security context the Custom API
    /// was invoked with.
    /// </summary>
    protected static IOrganizationService GetOrganizationService(
        IServiceProvider serviceProvider,
        IPluginExecutionContext context)
    {
        var factory = (IOrganizationServiceFactory)serviceProvider
            .GetService(typeof(IOrganizationServiceFactory))!;
        // Using context.UserId rather than the initiating user means impersonated calls run as the
        // impersonated identity.
        return factory.CreateOrganizationService(context.UserId);
    }

    /// <summary>
    /// Fetches the <c>vdocs_LicenseKey</c> Environment Variable Value for
    /// <paramref name="service"/>, or null.
    /// </summary>
    protected static string? GetLicenseKey(IOrganizationService service)
        => EnvironmentVariableHelper.GetValue(service, "vdocs_LicenseKey");

    /// <summary>
    /// Constructs the <see cref="LicenseContext"/> that drives the core's
    /// entitlement check, using the calling environment's organisation and
    /// tenant ids plus the supplied wall-clock <paramref name="nowUtc"/>.
    /// </summary>
    protected static LicenseContext BuildLicenseContext(
        IOrganizationService service,
        IPluginExecutionContext context,
        DateTime nowUtc)
        => new(
            organizationId: context.OrganizationId.ToString(),
            tenantId: TenantIdHelper.GetTenantId(service),
            utcNow: nowUtc);

    /// <summary>
    /// Writes a single usage log row for a plugin invocation.
    /// </summary>
    protected static void WriteUsageRow(
        IOrganizationService service,
        string apiName,
        long durationMs,
        int inputBytes,
        int outputBytes,
        LicenseEdition edition,
        Guid callerUserId,
        DateTime nowUtc)
    {
        UsageLogger.WriteRow(
            service: service,
            apiName: apiName,
            durationMs: durationMs,
            inputBytes: inputBytes,
            outputBytes: outputBytes,
            edition: edition.ToString(),
            callerUserId: callerUserId,
            nowUtc: nowUtc);
    }

    private static string BuildErrorEnvelope(string code, string message)
    {
        // An anonymous type keeps the property names lowercase, for example
        // {"code":"...","message":"..."}.
        return JsonSerializer.Serialize(new { code, message });
    }
}
