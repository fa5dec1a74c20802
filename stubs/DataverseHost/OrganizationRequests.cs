// Stand-in for Dataverse: the Execute messages the SolneTor plug-ins send (RetrieveEntity,
// RetrieveCurrentOrganization, LocalTimeFromUtcTime, InitializeFileBlocksDownload, DownloadBlock)
// and the file columns they read. Any other message, such as ExportPdfDocument (Dataverse's own
// renderer), answers with an OrganizationServiceFault. SDK responses expose typed properties read
// from Results["<Property>"], so each response fills Results under those names.
using System.Reflection;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Organization;

namespace SolneTor.DataverseHost;

public sealed partial class InMemoryOrganizationService
{
    private sealed record StoredFile(byte[] Content, string FileName);

    private readonly Dictionary<(string Table, Guid Id, string Column), StoredFile> _files = new();
    private readonly Dictionary<string, StoredFile> _downloads = new();

    /// <summary>Stores the content of a file column; the row's column holds a file id, as in Dataverse.</summary>
    public void AddFile(string table, Guid id, string column, byte[] content, string fileName)
    {
        lock (_gate)
        {
            _files[(table.ToLowerInvariant(), id, column.ToLowerInvariant())] = new StoredFile(content, fileName);
            if (_tables.TryGetValue(table, out var rows) && rows.TryGetValue(id, out var row))
                row[column] = Guid.NewGuid();
        }
    }

    public OrganizationResponse Execute(OrganizationRequest request)
    {
        if (request is null) throw new ArgumentNullException(nameof(request));
        lock (_gate)
        {
            return request.RequestName switch
            {
                "RetrieveEntity" => RetrieveEntity(request),
                "RetrieveCurrentOrganization" => RetrieveCurrentOrganization(),
                "LocalTimeFromUtcTime" => LocalTimeFromUtcTime(request),
                "InitializeFileBlocksDownload" => InitializeFileBlocksDownload(request),
                "DownloadBlock" => DownloadBlock(request),
                _ => throw Fault(NotSupported, $"The message '{request.RequestName}' is not available in this stand-in for Dataverse."),
            };
        }
    }

    private static T Parameter<T>(OrganizationRequest request, string name)
        => request.Parameters.TryGetValue(name, out var value) && value is T typed ? typed : default!;

    /// <summary>
    /// EntityFilters and the other request parameters are ignored, so attributes always come back.
    /// Dataverse leaves Attributes null when EntityFilters asks for the entity only.
    /// </summary>
    private OrganizationResponse RetrieveEntity(OrganizationRequest request)
    {
        var logicalName = Parameter<string>(request, "LogicalName");
        if (string.IsNullOrEmpty(logicalName) || !_tables.TryGetValue(logicalName, out var rows))
            throw Fault(unchecked((int)0x80041102), $"Could not find an entity with logical name '{logicalName}'.");

        logicalName = logicalName.ToLowerInvariant();
        var idAttribute = PrimaryId(logicalName);

        // Columns in order of first appearance; the type comes from the first non-null value.
        var columns = new List<string> { idAttribute };
        var samples = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase) { [idAttribute] = Guid.Empty };
        // Only columns that some row holds are listed, and a column whose values are all null
        // comes out as String. Dataverse lists every column in the table's schema.
        foreach (var row in rows.Values)
        {
            foreach (var attribute in row.Attributes)
            {
                if (!samples.ContainsKey(attribute.Key)) columns.Add(attribute.Key);
                if (!samples.TryGetValue(attribute.Key, out var seen) || seen is null) samples[attribute.Key] = attribute.Value;
            }
        }

        var primaryName = columns.FirstOrDefault(c => c == "name")
            ?? columns.FirstOrDefault(c => c == "fullname")
            ?? columns.FirstOrDefault(c => c.EndsWith("name", StringComparison.OrdinalIgnoreCase));

        Labels.TryGetValue(logicalName, out var labels);
        var attributes = columns.Select(column =>
        {
            var metadata = new AttributeMetadata { LogicalName = column, SchemaName = column };
            var label = labels is not null && labels.TryGetValue(column, out var l) ? l : column;
            metadata.DisplayName = UserLabel(label);
            SetNonPublic(metadata, nameof(AttributeMetadata.AttributeType), TypeOf(column, samples[column], idAttribute));
            SetNonPublic(metadata, nameof(AttributeMetadata.IsValidForRead), (bool?)true);
            SetNonPublic(metadata, nameof(AttributeMetadata.EntityLogicalName), logicalName);
            SetNonPublic(metadata, nameof(AttributeMetadata.IsPrimaryId), (bool?)(column == idAttribute));
            SetNonPublic(metadata, nameof(AttributeMetadata.IsPrimaryName), (bool?)(column == primaryName));
            return metadata;
        }).ToArray();

        var entity = new EntityMetadata { LogicalName = logicalName, SchemaName = logicalName, DisplayName = UserLabel(logicalName) };
        SetNonPublic(entity, nameof(EntityMetadata.PrimaryIdAttribute), idAttribute);
        SetNonPublic(entity, nameof(EntityMetadata.PrimaryNameAttribute), primaryName);
        SetNonPublic(entity, nameof(EntityMetadata.Attributes), attributes);

        var response = new RetrieveEntityResponse { ResponseName = "RetrieveEntity" };
        response.Results["EntityMetadata"] = entity;
        return response;
    }

    private static AttributeTypeCode TypeOf(string column, object? sample, string idAttribute) => sample switch
    {
        _ when column == idAttribute => AttributeTypeCode.Uniqueidentifier,
        OptionSetValue when column == "statecode" => AttributeTypeCode.State,
        OptionSetValue when column == "statuscode" => AttributeTypeCode.Status,
        EntityReference when column == "ownerid" => AttributeTypeCode.Owner,
        OptionSetValue => AttributeTypeCode.Picklist,
        EntityReference => AttributeTypeCode.Lookup,
        Money => AttributeTypeCode.Money,
        bool => AttributeTypeCode.Boolean,
        int => AttributeTypeCode.Integer,
        long => AttributeTypeCode.BigInt,
        decimal => AttributeTypeCode.Decimal,
        double => AttributeTypeCode.Double,
        DateTime => AttributeTypeCode.DateTime,
        Guid => AttributeTypeCode.Uniqueidentifier,
        string text when text.Length > 4000 => AttributeTypeCode.Memo,
        _ => AttributeTypeCode.String,
    };

    private static Label UserLabel(string text)
    {
        // Labels are always in language 1033 here. Dataverse gives the user-localized label in the
        // calling user's language.
        var localized = new LocalizedLabel(text, 1033);
        return new Label(localized, new[] { localized });
    }

    // These setters are non-public in SDK 9.0.2.60.
    private static void SetNonPublic(object target, string property, object? value)
        => target.GetType().GetProperty(property, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)!
            .GetSetMethod(nonPublic: true)!.Invoke(target, new[] { value });

    private OrganizationResponse RetrieveCurrentOrganization()
    {
        var response = new RetrieveCurrentOrganizationResponse { ResponseName = "RetrieveCurrentOrganization" };
        response.Results["Detail"] = new OrganizationDetail
        {
            OrganizationId = Settings.OrganizationId,
            FriendlyName = Settings.OrganizationName,
            UniqueName = Settings.OrganizationName,
            UrlName = Settings.OrganizationName,
            TenantId = Settings.TenantId,
            EnvironmentId = Settings.OrganizationId.ToString(),
            OrganizationVersion = "9.2.0.0",
            State = OrganizationState.Enabled,
        };
        return response;
    }

    private OrganizationResponse LocalTimeFromUtcTime(OrganizationRequest request)
    {
        var utc = Parameter<DateTime>(request, "UtcTime");
        var response = new LocalTimeFromUtcTimeResponse { ResponseName = "LocalTimeFromUtcTime" };
        // TimeZoneCode is ignored and one fixed offset is applied, with no daylight-saving rules.
        // Dataverse applies the rules of the requested zone.
        response.Results["LocalTime"] = DateTime.SpecifyKind(utc.AddMinutes(Settings.TimeZoneOffsetMinutes), DateTimeKind.Unspecified);
        return response;
    }

    private OrganizationResponse InitializeFileBlocksDownload(OrganizationRequest request)
    {
        var target = Parameter<EntityReference>(request, "Target");
        var column = Parameter<string>(request, "FileAttributeName");
        if (target is null || string.IsNullOrEmpty(column))
            throw Fault(NotSupported, "InitializeFileBlocksDownload needs Target and FileAttributeName.");
        if (!_files.TryGetValue((target.LogicalName.ToLowerInvariant(), target.Id, column.ToLowerInvariant()), out var file))
            throw Fault(ObjectDoesNotExist, $"No file attachment found for attribute: {column} EntityId: {target.Id}.");

        var token = Guid.NewGuid().ToString("N");
        _downloads[token] = file;
        var response = new InitializeFileBlocksDownloadResponse { ResponseName = "InitializeFileBlocksDownload" };
        response.Results["FileContinuationToken"] = token;
        response.Results["FileSizeInBytes"] = (long)file.Content.Length;
        response.Results["FileName"] = file.FileName;
        response.Results["IsChunkingSupported"] = true;
        return response;
    }

    private OrganizationResponse DownloadBlock(OrganizationRequest request)
    {
        var token = Parameter<string>(request, "FileContinuationToken");
        if (token is null || !_downloads.TryGetValue(token, out var file))
            throw Fault(NotSupported, "The file continuation token is not valid.");

        var offset = (int)Math.Clamp(Parameter<long>(request, "Offset"), 0, file.Content.Length);
        var length = (int)Math.Clamp(Parameter<long>(request, "BlockLength"), 0, file.Content.Length - offset);
        var response = new DownloadBlockResponse { ResponseName = "DownloadBlock" };
        response.Results["Data"] = file.Content.AsSpan(offset, length).ToArray();
        return response;
    }
}
