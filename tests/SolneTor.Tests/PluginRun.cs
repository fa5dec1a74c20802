using System.Text.Json;
using Microsoft.Xrm.Sdk;
using SolneTor.DataverseHost;

namespace SolneTor.Tests;

/// <summary>Runs a plug-in the way Dataverse does, over the in-memory Dataverse stand-in.</summary>
internal static class PluginRun
{
    public static InMemoryOrganizationService NewService()
    {
        var service = new InMemoryOrganizationService();
        Seed.Load(service, null);
        return service;
    }

    public static ParameterCollection Run(IPlugin plugin, params (string Name, string Value)[] inputs)
        => Run(plugin, NewService(), inputs);

    public static ParameterCollection Run(IPlugin plugin, InMemoryOrganizationService service, params (string Name, string Value)[] inputs)
    {
        // The message name is "vdocs_" plus the class name with "Plugin" removed, e.g.
        // PdfMergePlugin gives vdocs_PdfMerge.
        var context = HostPluginExecutionContext.For(service.Settings, "vdocs_" + plugin.GetType().Name.Replace("Plugin", ""));
        foreach (var (name, value) in inputs)
        {
            // Every input is passed as a string, as the plug-ins receive them.
            context.InputParameters[name] = value;
        }

        plugin.Execute(new HostServiceProvider(context, service));
        return context.OutputParameters;
    }

    /// <summary>The code of the {code,message} envelope the plug-in fails with.</summary>
    public static string ErrorCode(IPlugin plugin, params (string Name, string Value)[] inputs)
        => ErrorCode(() => Run(plugin, inputs));

    /// <summary>
    /// A failure must be an InvalidPluginExecutionException whose message is JSON with a "code"
    /// property; anything else fails the test.
    /// </summary>
    public static string ErrorCode(Action run)
        => JsonDocument.Parse(Assert.Throws<InvalidPluginExecutionException>(run).Message).RootElement.GetProperty("code").GetString()!;
}
