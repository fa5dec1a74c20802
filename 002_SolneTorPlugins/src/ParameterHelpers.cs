using Microsoft.Xrm.Sdk;
using System.Text.Json;
using System.Text.Json.Serialization;
using SolneTor.Core.Envelope;

namespace SolneTor.Plugins;

/// <summary>
/// Shared helpers for extracting typed inputs out of a Dataverse Custom API's
/// <see cref="IPluginExecutionContext.InputParameters"/> bag.
/// </summary>
internal static class ParameterHelpers
{
    /// <summary>
    /// Fetches the context's input parameter named <paramref name="parameterName"/>
    /// as a string, throwing if the parameter is missing, null, empty, or not a string.
    /// </summary>
    public static string GetRequiredString(IPluginExecutionContext context, string parameterName)
        => GetOptionalString(context, parameterName)
           ?? throw new SolneTorException(ErrorCodes.InvalidInput, $"'{parameterName}' is a required input parameter.");

    /// <summary>
    /// Fetches the context's input parameter named <paramref name="parameterName"/>
    /// as a string if present, returning null if the parameter is absent, null,
    /// empty, or not a string.
    /// </summary>
    public static string? GetOptionalString(IPluginExecutionContext context, string parameterName)
    {
        // A null context fails fast with ArgumentNullException rather than the uniform error, so
        // it surfaces through the generic unexpected-error path in PluginBase.
        if (context is null)
        {
            throw new ArgumentNullException(nameof(context));
        }

        // A non-string value (for example a number or an entity reference) is treated the same as
        // absent, so callers only ever see a non-empty string or null.
        if (context.InputParameters.Contains(parameterName) && context.InputParameters[parameterName] is string value
            && value.Length > 0)
        {
            return value;
        }

        return null;
    }

    /// <summary>
    /// Decodes a standard base64 string into bytes. Returns null when the input
    /// is null or empty; throws with a clear parameter name when the input is malformed.
    /// </summary>
    public static byte[]? DecodeBase64(string base64, string parameterName)
    {
        if (string.IsNullOrEmpty(base64))
        {
            return null;
        }

        try
        {
            // Only standard base64 is accepted; URL-safe alphabets or stray characters throw
            // FormatException and are reported under the given parameter name.
            return Convert.FromBase64String(base64);
        }
        catch (FormatException ex)
        {
            throw new SolneTorException(ErrorCodes.InvalidInput, $"'{parameterName}' is not valid base64.", ex);
        }
    }

    /// <summary>
    /// Reads the single-file <c>fileName</c> / <c>fileContentBase64</c> pair.
    /// Throws if either parameter is missing or empty.
    /// </summary>
    public static FileInput GetSingleFileInput(IPluginExecutionContext context)
    {
        var fileName = GetRequiredString(context, "fileName");
        // The null-coalescing throw cannot fire for a value from GetRequiredString, which is never
        // empty, but keeps the non-null contract explicit.
        var bytes = DecodeBase64(GetRequiredString(context, "fileContentBase64"), "fileContentBase64")
            ?? throw new SolneTorException(ErrorCodes.InvalidInput, "Parameter 'fileContentBase64' is empty.");
        return new FileInput(fileName, bytes);
    }

    /// <summary>
    /// Reads the <c>files</c> JSON-array parameter used by operations that
    /// ingest multiple inputs. Each entry must carry a non-empty <c>name</c>
    /// and a base64 <c>content</c>.
    /// </summary>
    public static IReadOnlyList<FileInput> GetFiles(IPluginExecutionContext context)
    {
        var json = GetRequiredString(context, "files");

        List<FileEntryDto>? entries;
        try
        {
            // A JSON null literal deserialises to a null list rather than throwing, which the
            // empty check below also rejects.
            entries = JsonSerializer.Deserialize<List<FileEntryDto>>(json, OptionsJsonSettings);
        }
        catch (JsonException ex)
        {
            throw new SolneTorException(ErrorCodes.InvalidInput, "Parameter 'files' is not valid JSON.", ex);
        }

        // An empty array is rejected just like null, so every caller gets at least one file.
        if (entries is null || entries.Count == 0)
        {
            throw new SolneTorException(ErrorCodes.InvalidInput, "Parameter 'files' must contain at least one entry.");
        }

        // The index is carried into each error message, so "files[2].name" points the operator at
        // the exact failing entry.
        return entries.Select((entry, index) =>
        {
            if (string.IsNullOrWhiteSpace(entry.Name))
            {
                throw new SolneTorException(ErrorCodes.InvalidInput, $"'files[{index}].name' is required.");
            }

            // A null or empty content string yields null from DecodeBase64 and is turned into a
            // per-entry "is empty" error.
            var bytes = DecodeBase64(entry.Content, $"files[{index}].content")
                ?? throw new SolneTorException(ErrorCodes.InvalidInput, $"'files[{index}].content' is empty.");
            return new FileInput(entry.Name, bytes);
        }).ToList();
    }

    /// <summary>
    /// Deserialises the optional <c>options</c> JSON string parameter into
    /// <typeparamref name="TOptions"/>, deserialising an empty JSON object when the
    /// parameter is missing / empty. A payload that deserialises to null is
    /// rejected. Unknown keys are rejected with an operator-actionable error
    /// rather than silently applying defaults.
    /// </summary>
    public static TOptions GetOptions<TOptions>(IPluginExecutionContext context)
        where TOptions : class
    {
        var json = GetOptionalString(context, "options");
        // A missing or whitespace-only options value becomes "{}", so every property of TOptions
        // keeps its default.
        var jsonOrEmpty = string.IsNullOrWhiteSpace(json) ? "{}" : json!;

        try
        {
            var parsed = JsonSerializer.Deserialize<TOptions>(jsonOrEmpty, OptionsJsonSettings);
            // The JSON literal "null" deserialises to null without throwing; that case is reported
            // here as not an object.
            if (parsed is null)
            {
                throw new SolneTorException(ErrorCodes.InvalidInput, "Parameter 'options' is not a valid JSON object.");
            }

            // Runs only after a successful typed parse, so the JSON is known to be well formed
            // when it is parsed a second time.
            RejectUnknownOptionKeys(jsonOrEmpty, typeof(TOptions));

            return parsed;
        }
        catch (JsonException ex)
        {
            throw new SolneTorException(ErrorCodes.InvalidInput, "Parameter 'options' is not valid JSON for the target type.", ex);
        }
    }

    /// <summary>
    /// <c>JsonSerializerOptions</c> shared by every top-level parameter that is
    /// itself a JSON payload (<c>files</c>, <c>options</c>). Case-insensitive on
    /// property names so camelCase keys map onto the C# PascalCase record
    /// properties. Enums are read as camelCase strings or integers.
    /// </summary>
    private static readonly JsonSerializerOptions OptionsJsonSettings = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters =
        {
            new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true),
        },
    };

    /// <summary>
    /// Rejects unknown option keys after the typed deserialise call. Walks the
    /// top-level keys of the incoming JSON object and compares each (ignoring
    /// case) to the property names of the target options type. Unknown keys
    /// trigger a failure that names the offending keys and the set of valid ones.
    /// </summary>
    private static void RejectUnknownOptionKeys(string json, Type optionsType)
    {
        using var doc = JsonDocument.Parse(json);
        // Non-object roots are skipped here; in practice a scalar or array already failed the
        // typed deserialise above.
        if (doc.RootElement.ValueKind != JsonValueKind.Object)
        {
            return;
        }

        var validKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Public instance and static properties of the type are both included; the check covers
        // top-level keys only, so nested objects are not inspected.
        foreach (var prop in optionsType.GetProperties())
        {
            validKeys.Add(prop.Name);
        }

        var unknown = new List<string>();
        foreach (var kv in doc.RootElement.EnumerateObject())
        {
            if (!validKeys.Contains(kv.Name))
            {
                unknown.Add(kv.Name);
            }
        }

        if (unknown.Count == 0)
        {
            return;
        }

        // Valid names are shown in camelCase to match the wire form, for example "FieldName" is
        // listed as "fieldName".
        var validList = string.Join(", ",
            validKeys.OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                     .Select(n => char.ToLowerInvariant(n[0]) + n.Substring(1)));

        throw new SolneTorException(ErrorCodes.InvalidInput,
            $"Parameter 'options' contains unknown key{(unknown.Count == 1 ? "" : "s")}: "
            + string.Join(", ", unknown.Select(u => $"'{u}'"))
            + $". Valid keys are: {validList}.");
    }

    /// <summary>
    /// Reads the opaque <c>dataJson</c> payload and returns a detached
    /// <see cref="JsonElement"/> for the caller to map onto its own records.
    /// </summary>
    public static JsonElement GetDataElement(IPluginExecutionContext context)
    {
        var json = GetRequiredString(context, "dataJson");
        try
        {
            using var doc = JsonDocument.Parse(json);
            // Clone detaches the element from the pooled document, which is disposed when this
            // block exits; without it the returned element would be unusable.
            return doc.RootElement.Clone();
        }
        catch (JsonException ex)
        {
            throw new SolneTorException(ErrorCodes.InvalidInput, "Parameter 'dataJson' is not valid JSON.", ex);
        }
    }

    /// <summary>
    /// Wire shape of a single entry inside the <c>files</c> JSON-array
    /// parameter. Separate from <see cref="FileInput"/> so the on-the-wire
    /// JSON stays independent of the core's data contract.
    /// </summary>
    private sealed record FileEntryDto(string? Name, string? Content);
}
