// Stand-in for Dataverse: the host's settings (organization, tenant, user) and the loading of a
// seed JSON file (rows, file columns, environment variables) into the in-memory organization
// service. The seed shape is documented at the top of Program.cs.
using System.Globalization;
using System.Text.Json;
using Microsoft.Xrm.Sdk;

namespace SolneTor.DataverseHost;

/// <summary>Who and where the call runs; fixed defaults unless the seed says otherwise.</summary>
public sealed class HostSettings
{
    public static readonly Guid DefaultOrganizationId = new("0a0a0a0a-0000-4000-8000-000000000001");
    public static readonly Guid DefaultUserId = new("0a0a0a0a-0000-4000-8000-000000000002");
    public static readonly Guid DefaultBusinessUnitId = new("0a0a0a0a-0000-4000-8000-000000000003");
    public const string DefaultTenantId = "0a0a0a0a-0000-4000-8000-000000000004";

    public Guid OrganizationId { get; set; } = DefaultOrganizationId;
    public string OrganizationName { get; set; } = "solnetorhost";
    public string TenantId { get; set; } = DefaultTenantId;
    public Guid UserId { get; set; } = DefaultUserId;
    public Guid InitiatingUserId { get; set; } = DefaultUserId;
    public Guid BusinessUnitId { get; set; } = DefaultBusinessUnitId;
    public string UserFullName { get; set; } = "Host User";
    public string UserEmail { get; set; } = "host.user@example.com";

    /// <summary>LocalTimeFromUtcTime adds this many minutes, whatever the time-zone code.</summary>
    public int TimeZoneOffsetMinutes { get; set; }
}

public static class Seed
{
    /// <summary>
    /// Environment variable definitions the SolneTor solution installs with it; they exist with no
    /// value until the seed (or a plug-in) sets one.
    /// </summary>
    public static readonly string[] SolutionEnvironmentVariables =
    {
        "vdocs_LicenseKey",
        "vdocs_TelemetryEndpoint",
        "vdocs_TelemetryOptOut",
        "vdocs_TelemetryLastSeen",
        "vdocs_RegisteredCompanyName",
        "vdocs_RegisteredContactEmail",
    };

    /// <summary>
    /// Loads <paramref name="path"/> (when given) into the service and its settings, then adds
    /// what is still missing: the solution's environment variable definitions and a systemuser
    /// row for the calling and initiating users.
    /// </summary>
    public static void Load(InMemoryOrganizationService service, string? path)
    {
        if (path is not null)
        {
            using var document = JsonDocument.Parse(File.ReadAllText(path), new JsonDocumentOptions
            {
                CommentHandling = JsonCommentHandling.Skip,
                AllowTrailingCommas = true,
            });
            Apply(service, document.RootElement, Path.GetDirectoryName(Path.GetFullPath(path))!);
        }

        foreach (var schemaName in SolutionEnvironmentVariables)
        {
            if (FindDefinition(service, schemaName) is null)
                SetEnvironmentVariable(service, schemaName, defaultValue: null, value: null);
        }

        var settings = service.Settings;
        foreach (var userId in new[] { settings.UserId, settings.InitiatingUserId }.Distinct())
        {
            if (service.Find("systemuser", userId) is null)
            {
                service.SeedRow(new Entity("systemuser", userId)
                {
                    ["fullname"] = settings.UserFullName,
                    ["internalemailaddress"] = settings.UserEmail,
                    ["businessunitid"] = new EntityReference("businessunit", settings.BusinessUnitId),
                });
            }
        }
    }

    private static void Apply(InMemoryOrganizationService service, JsonElement root, string baseDirectory)
    {
        if (root.ValueKind != JsonValueKind.Object) throw new FormatException("The seed must be a JSON object.");
        var settings = service.Settings;
        JsonElement? files = null;

        foreach (var property in root.EnumerateObject())
        {
            var value = property.Value;
            switch (property.Name)
            {
                case "organizationId": settings.OrganizationId = value.GetGuid(); break;
                case "organizationName": settings.OrganizationName = value.GetString()!; break;
                case "tenantId": settings.TenantId = value.GetString()!; break;
                case "userId":
                    var initiatingFollows = settings.InitiatingUserId == settings.UserId;
                    settings.UserId = value.GetGuid();
                    if (initiatingFollows) settings.InitiatingUserId = settings.UserId;
                    break;
                case "initiatingUserId": settings.InitiatingUserId = value.GetGuid(); break;
                case "businessUnitId": settings.BusinessUnitId = value.GetGuid(); break;
                case "userFullName": settings.UserFullName = value.GetString()!; break;
                case "userEmail": settings.UserEmail = value.GetString()!; break;
                case "timeZoneOffsetMinutes": settings.TimeZoneOffsetMinutes = value.GetInt32(); break;
                case "rows":
                    foreach (var table in value.EnumerateObject())
                    {
                        service.EnsureTable(table.Name);
                        foreach (var row in table.Value.EnumerateArray())
                            service.SeedRow(ToEntity(table.Name, row));
                    }

                    break;
                case "files":
                    files = value;
                    break;
                case "environmentVariables":
                    foreach (var variable in value.EnumerateObject())
                    {
                        if (variable.Value.ValueKind == JsonValueKind.Object)
                        {
                            SetEnvironmentVariable(service, variable.Name,
                                OptionalString(variable.Value, "defaultValue"), OptionalString(variable.Value, "value"));
                        }
                        else
                        {
                            SetEnvironmentVariable(service, variable.Name, null, ScalarText(variable.Value));
                        }
                    }

                    break;
                case "labels":
                    foreach (var table in value.EnumerateObject())
                    {
                        var labels = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        foreach (var column in table.Value.EnumerateObject()) labels[column.Name] = column.Value.GetString()!;
                        service.Labels[table.Name] = labels;
                    }

                    break;
                default:
                    throw new FormatException($"Unknown seed key '{property.Name}'.");
            }
        }

        // Files last, so the rows they belong to exist and get their file id.
        if (files is { } list)
        {
            foreach (var file in list.EnumerateArray())
                AddFile(service, file, baseDirectory);
        }
    }

    private static Entity ToEntity(string table, JsonElement row)
    {
        var id = row.TryGetProperty("id", out var idElement) ? idElement.GetGuid() : Guid.NewGuid();
        var entity = new Entity(table, id);
        foreach (var attribute in row.EnumerateObject())
        {
            if (attribute.Name == "id") continue;
            entity[attribute.Name] = ToValue(attribute.Value);
        }

        return entity;
    }

    /// <summary>
    /// A seed value as an SDK value: string, int (long when larger), decimal (a number with a
    /// fraction or exponent), bool, null, or an object: {"ref": table, "id": guid, "name"?} →
    /// EntityReference, {"option": n} → OptionSetValue, {"money": x} → Money, {"date": iso} → DateTime
    /// (UTC), {"guid": g} → Guid.
    /// </summary>
    public static object? ToValue(JsonElement value)
    {
        switch (value.ValueKind)
        {
            case JsonValueKind.String: return value.GetString();
            case JsonValueKind.True: return true;
            case JsonValueKind.False: return false;
            case JsonValueKind.Null: return null;
            case JsonValueKind.Number:
                var raw = value.GetRawText();
                if (raw.IndexOfAny(new[] { '.', 'e', 'E' }) >= 0) return value.GetDecimal();
                return value.TryGetInt32(out var i) ? (object)i : value.GetInt64();
            case JsonValueKind.Object:
                if (value.TryGetProperty("ref", out var table))
                {
                    return new EntityReference(table.GetString(), value.GetProperty("id").GetGuid())
                    {
                        Name = OptionalString(value, "name"),
                    };
                }

                if (value.TryGetProperty("option", out var option)) return new OptionSetValue(option.GetInt32());
                if (value.TryGetProperty("money", out var money)) return new Money(money.GetDecimal());
                if (value.TryGetProperty("date", out var date))
                {
                    return DateTime.Parse(date.GetString()!, CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
                }

                if (value.TryGetProperty("guid", out var guid)) return guid.GetGuid();
                break;
        }

        throw new FormatException($"Seed value {value.GetRawText()} is not one of: string, number, bool, null, ref, option, money, date, guid.");
    }

    private static void AddFile(InMemoryOrganizationService service, JsonElement file, string baseDirectory)
    {
        var table = file.GetProperty("table").GetString()!;
        var id = file.GetProperty("id").GetGuid();
        var column = file.GetProperty("column").GetString()!;
        var path = OptionalString(file, "path");
        byte[] content;
        if (path is not null)
        {
            path = Path.Combine(baseDirectory, path);
            content = File.ReadAllBytes(path);
        }
        else
        {
            content = Convert.FromBase64String(OptionalString(file, "base64")
                ?? throw new FormatException("A seed file needs \"path\" or \"base64\"."));
        }

        var fileName = OptionalString(file, "fileName") ?? (path is not null ? Path.GetFileName(path) : column);
        service.AddFile(table, id, column, content, fileName);
    }

    /// <summary>
    /// Environment variables as Dataverse stores them: an environmentvariabledefinition row
    /// (schemaname, defaultvalue) and, when there is a current value, an environmentvariablevalue
    /// row (value, environmentvariabledefinitionid lookup).
    /// </summary>
    public static void SetEnvironmentVariable(InMemoryOrganizationService service, string schemaName, string? defaultValue, string? value)
    {
        var definition = FindDefinition(service, schemaName);
        var definitionId = definition?.Id ?? Guid.NewGuid();
        var row = new Entity("environmentvariabledefinition", definitionId)
        {
            ["schemaname"] = schemaName,
            ["displayname"] = schemaName,
            ["type"] = new OptionSetValue(100000000),
        };
        if (defaultValue is not null) row["defaultvalue"] = defaultValue;
        service.SeedRow(row);

        if (value is null) return;
        var existing = service.Rows("environmentvariablevalue").FirstOrDefault(r =>
            r.GetAttributeValue<EntityReference>("environmentvariabledefinitionid")?.Id == definitionId);
        service.SeedRow(new Entity("environmentvariablevalue", existing?.Id ?? Guid.NewGuid())
        {
            ["schemaname"] = schemaName + "_Value",
            ["value"] = value,
            ["environmentvariabledefinitionid"] = new EntityReference("environmentvariabledefinition", definitionId),
        });
    }

    private static Entity? FindDefinition(InMemoryOrganizationService service, string schemaName)
        => service.Rows("environmentvariabledefinition").FirstOrDefault(r =>
            string.Equals(r.GetAttributeValue<string>("schemaname"), schemaName, StringComparison.OrdinalIgnoreCase));

    private static string? OptionalString(JsonElement element, string name)
        => element.TryGetProperty(name, out var value) && value.ValueKind != JsonValueKind.Null ? ScalarText(value) : null;

    private static string? ScalarText(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.String => value.GetString(),
        JsonValueKind.Null => null,
        JsonValueKind.True => "true",
        JsonValueKind.False => "false",
        _ => value.GetRawText(),
    };
}
