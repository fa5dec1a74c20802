// Stand-in for Dataverse: runs one SolneTor plug-in class the way Dataverse runs a Custom API,
// over an in-memory organization service, and prints what it answered.
//
// Usage:
//   dotnet run --project stubs/DataverseHost -- <PluginClass> [Name=value ...] [Name=@file ...]
//       [Name=<file ...] [--seed seed.json] [--save Name=file ...]
//
//   <PluginClass>   short class name of an IPlugin in SolneTor.Plugins (e.g. PingPlugin).
//   Name=value      input parameter Name as the string value (names are case-sensitive).
//   Name=@file      input parameter Name as the file's bytes in base64.
//   Name=<file      input parameter Name as the file's text (for values too long for one argument).
//   --seed file     loads the seed below into the in-memory Dataverse.
//   --save N=file   writes output parameter N, decoded from base64 (as text when it is not), to file.
//
// It prints every output parameter as "Name: value" (long base64 shortened), or, when the plug-in
// throws InvalidPluginExecutionException, its Message (the plug-ins' {"code","message"} JSON
// envelope) and exits 1; then the rows the plug-in created, updated or deleted. Trace lines go to
// stderr. Exit codes: 0 success, 1 the plug-in failed, 2 bad command line or seed.
//
// Seed JSON (every key optional; unknown keys are rejected; // comments allowed):
// {
//   "organizationId": "<guid>",            default 0a0a0a0a-0000-4000-8000-000000000001
//   "organizationName": "solnetorhost",
//   "tenantId": "<text>",                  RetrieveCurrentOrganization Detail.TenantId,
//                                          default 0a0a0a0a-0000-4000-8000-000000000004
//   "userId": "<guid>",                    context UserId, default 0a0a0a0a-0000-4000-8000-000000000002
//   "initiatingUserId": "<guid>",          default = userId
//   "businessUnitId": "<guid>",
//   "userFullName": "Host User",           the systemuser row made for the user(s) when the seed
//   "userEmail": "host.user@example.com",  has none (fullname, internalemailaddress)
//   "timeZoneOffsetMinutes": 0,            LocalTimeFromUtcTime adds this, whatever the zone code
//   "environmentVariables": {              definition + value rows, as Dataverse keeps them
//     "vdocs_TelemetryEndpoint": "http://127.0.0.1:5099/",
//     "vdocs_LicenseKey": { "defaultValue": "...", "value": null }
//   },
//   "rows": {                              rows by table; "id" optional (a new guid); [] declares
//     "account": [                         an empty table (known to RetrieveEntity)
//       { "id": "<guid>", "name": "Contoso", "numberofemployees": 12, "revenue": { "money": 1000.5 },
//         "primarycontactid": { "ref": "contact", "id": "<guid>", "name": "optional" },
//         "statecode": { "option": 0 }, "createdon": { "date": "2024-01-31T10:00:00Z" },
//         "someguid": { "guid": "<guid>" }, "creditonhold": false, "rating": 4.5 }
//     ]
//   },
//   "files": [                             file columns (InitializeFileBlocksDownload/DownloadBlock)
//     { "table": "vdocs_template", "id": "<guid>", "column": "vdocs_templatefile",
//       "path": "template.docx", "fileName": "t.docx" }   path is relative to the seed file;
//   ],                                                    or "base64": "..." instead of "path"
//   "labels": { "account": { "name": "Account Name" } }   display names for RetrieveEntity
// }
// Values: string; number (int, long when larger, decimal when it has a fraction or exponent);
// bool; null; {"ref":table,"id":guid[,"name":text]} EntityReference; {"option":n} OptionSetValue;
// {"money":x} Money; {"date":iso} DateTime (UTC); {"guid":g} Guid.
// Always present: environment variable definitions of the SolneTor solution (no value) and a
// systemuser row for the calling user.
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.Xrm.Sdk;
using SolneTor.DataverseHost;

return HostProgram.Run(args);

public static class HostProgram
{
    private const string PluginAssemblyName = "SolneTor.Plugins";

    /// <summary>Runs the command line above; returns the exit code.</summary>
    public static int Run(string[] args)
    {
        string? pluginName = null;
        string? seedPath = null;
        var inputs = new List<(string Name, string Value)>();
        var saves = new List<(string Name, string Path)>();

        try
        {
            for (var i = 0; i < args.Length; i++)
            {
                var arg = args[i];
                if (arg is "--help" or "-h")
                {
                    Console.WriteLine("usage: DataverseHost <PluginClass> [Name=value ...] [Name=@file ...] [Name=<file ...] [--seed seed.json] [--save Name=file ...]");
                    return 0;
                }

                if (arg == "--seed")
                {
                    seedPath = Next(args, ref i, arg);
                }
                else if (arg == "--save")
                {
                    var (name, path) = Split(Next(args, ref i, arg));
                    saves.Add((name, path));
                }
                else if (arg.StartsWith("--", StringComparison.Ordinal))
                {
                    throw new UsageException($"Unknown option {arg}.");
                }
                else if (pluginName is null && !arg.Contains('='))
                {
                    pluginName = arg;
                }
                else
                {
                    var (name, value) = Split(arg);
                    inputs.Add((name, value.StartsWith('@') ? Convert.ToBase64String(File.ReadAllBytes(value[1..]))
                        : value.StartsWith('<') ? File.ReadAllText(value[1..]) : value));
                }
            }

            if (pluginName is null) throw new UsageException("Name the plug-in class to run, e.g. PingPlugin.");
        }
        catch (Exception ex) when (ex is UsageException or IOException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine(ex.Message);
            return 2;
        }

        var service = new InMemoryOrganizationService();
        Type pluginType;
        try
        {
            Seed.Load(service, seedPath);
            pluginType = FindPlugin(pluginName);
        }
        catch (Exception ex) when (ex is UsageException or IOException or UnauthorizedAccessException or FormatException
                                       or InvalidOperationException or System.Text.Json.JsonException or KeyNotFoundException)
        {
            Console.Error.WriteLine(ex.Message);
            return 2;
        }

        var context = HostPluginExecutionContext.For(service.Settings, MessageNameOf(pluginType));
        foreach (var (name, value) in inputs)
            context.InputParameters[name] = value;

        var exitCode = 0;
        try
        {
            var plugin = CreatePlugin(pluginType);
            plugin.Execute(new HostServiceProvider(context, service));
            foreach (var parameter in context.OutputParameters)
                Console.WriteLine($"{parameter.Key}: {Show(parameter.Value)}");
        }
        catch (InvalidPluginExecutionException ex)
        {
            Console.Error.WriteLine($"{pluginType.Name} failed (InvalidPluginExecutionException):");
            Console.WriteLine(ex.Message);
            exitCode = 1;
        }
        catch (Exception ex)
        {
            // Dataverse would report any other exception as a failed call too.
            Console.Error.WriteLine($"{pluginType.Name} failed with {ex.GetType().FullName}:");
            Console.WriteLine(ex.Message);
            Console.Error.WriteLine(ex);
            exitCode = 1;
        }

        PrintChanges(service);

        if (exitCode == 0)
        {
            foreach (var (name, path) in saves)
            {
                if (!context.OutputParameters.TryGetValue(name, out var value) || value is not string text)
                {
                    Console.Error.WriteLine($"--save: output parameter '{name}' is not a string output of this call.");
                    exitCode = 2;
                    continue;
                }

                byte[] bytes;
                try
                {
                    bytes = Convert.FromBase64String(text);
                }
                catch (FormatException)
                {
                    bytes = System.Text.Encoding.UTF8.GetBytes(text);
                }

                try
                {
                    File.WriteAllBytes(path, bytes);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    Console.Error.WriteLine($"--save: cannot write {name} to {path}: {ex.Message}");
                    exitCode = 2;
                    continue;
                }

                Console.Error.WriteLine($"Saved {name} to {path} ({bytes.Length} bytes).");
            }
        }

        return exitCode;
    }

    private static string Next(string[] args, ref int i, string option)
        => ++i < args.Length ? args[i] : throw new UsageException($"{option} needs a value.");

    private static (string Name, string Value) Split(string arg)
    {
        var at = arg.IndexOf('=');
        if (at <= 0) throw new UsageException($"Expected Name=value, got '{arg}'.");
        return (arg[..at], arg[(at + 1)..]);
    }

    private static Type FindPlugin(string name)
    {
        var assembly = Assembly.Load(new AssemblyName(PluginAssemblyName));
        Type[] types;
        try
        {
            types = assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException ex)
        {
            types = ex.Types.Where(t => t is not null).ToArray()!;
        }

        var plugins = types.Where(t => typeof(IPlugin).IsAssignableFrom(t) && t is { IsAbstract: false, IsClass: true }).ToList();
        return plugins.FirstOrDefault(t => t.Name == name || t.FullName == name)
            ?? plugins.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase))
            ?? throw new UsageException($"No plug-in class '{name}' in {PluginAssemblyName}. Plug-ins: "
                                        + string.Join(", ", plugins.Select(t => t.Name).OrderBy(n => n)));
    }

    private static IPlugin CreatePlugin(Type type)
    {
        // Dataverse passes the step's unsecure and secure configuration when the class takes them.
        var withConfig = type.GetConstructor(new[] { typeof(string), typeof(string) });
        return (IPlugin)(withConfig is not null
            ? withConfig.Invoke(new object?[] { null, null })
            : Activator.CreateInstance(type)!);
    }

    /// <summary>The Custom API message name: vdocs_ plus the class name without "Plugin".</summary>
    private static string MessageNameOf(Type type)
        => "vdocs_" + (type.Name.EndsWith("Plugin", StringComparison.Ordinal) ? type.Name[..^"Plugin".Length] : type.Name);

    private static void PrintChanges(InMemoryOrganizationService service)
    {
        var changes = service.Changes;
        if (changes.Count == 0) return;

        Console.WriteLine();
        Console.WriteLine("Rows created or changed:");
        foreach (var change in changes)
        {
            var what = string.Join("+", new[] { change.Created ? "created" : null, change.Updated ? "updated" : null, change.Deleted ? "deleted" : null }
                .Where(w => w is not null));
            Console.WriteLine($"  {change.Table} {change.Id} ({what})");
            var row = service.Find(change.Table, change.Id);
            if (row is null) continue;
            foreach (var attribute in row.Attributes.OrderBy(a => a.Key, StringComparer.Ordinal))
                Console.WriteLine($"    {attribute.Key}: {Show(attribute.Value)}");
        }
    }

    private static readonly Regex Base64Text = new("^[A-Za-z0-9+/]+={0,2}$", RegexOptions.Compiled);

    /// <summary>A value for the printout; base64 over 120 characters is shortened.</summary>
    private static string Show(object? value) => value switch
    {
        null => "null",
        string text when text.Length > 120 && text.Length % 4 == 0 && Base64Text.IsMatch(text)
            => $"{text[..60]}... (base64, {text.Length} chars, {text.Length / 4 * 3 - text.Count(c => c == '=')} bytes)",
        string text => text,
        EntityReference reference => $"ref({reference.LogicalName}, {reference.Id}{(reference.Name is null ? "" : ", " + reference.Name)})",
        OptionSetValue option => $"option({option.Value})",
        Money money => $"money({money.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)})",
        AliasedValue aliased => Show(aliased.Value),
        DateTime time => time.ToString("o", System.Globalization.CultureInfo.InvariantCulture),
        bool flag => flag ? "true" : "false",
        byte[] bytes => $"({bytes.Length} bytes)",
        EntityCollection collection => $"{collection.Entities.Count} {collection.EntityName} rows",
        IFormattable formattable => formattable.ToString(null, System.Globalization.CultureInfo.InvariantCulture),
        _ => value.ToString() ?? string.Empty,
    };

    private sealed class UsageException : Exception
    {
        public UsageException(string message) : base(message) { }
    }
}
