using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SolneTor.Core.Templating;

/// <summary>
/// Built-in template tokens: <c>{{_date}}</c>, <c>{{_today}}</c>, <c>{{_now}}</c>,
/// <c>{{_user.name}}</c>, <c>{{_user.email}}</c>. Resolved per sub-document at JSON-merge
/// time rather than threading through every format's renderer.
///
/// Merge policy: if the caller's JSON already has a value at the same path, the caller's value wins.
/// Built-ins only fill in missing keys. Arrays at the top level are left untouched — tokens have no
/// home in a non-object document shape.
/// </summary>
public static class BuiltInTokens
{
    internal const string DateKey = "_date";
    internal const string TodayKey = "_today";
    internal const string NowKey = "_now";
    internal const string UserKey = "_user";

    /// <summary>
    /// Returns a new JSON document where built-in tokens have been filled in for any key that was not
    /// already present on the root object. Non-object data (arrays, scalars, null) are returned
    /// unchanged because tokens are an object-scope feature.
    /// </summary>
    public static JsonElement Merge(JsonElement data, BuiltInTokenContext context)
    {
        if (context == null)
        {
            throw new ArgumentNullException(nameof(context));
        }

        if (data.ValueKind != JsonValueKind.Object)
        {
            return data;
        }

        // This copies into a mutable node, so the caller's element is not modified.
        var root = JsonObject.Create(data) ?? new JsonObject();

        // {{_date}} = in the requested runner timezone (caller converts AsOf before building the ctx).
        DateTime anchor = DateTime.SpecifyKind(context.AsOfLocal, DateTimeKind.Unspecified);
        string today = anchor.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // The date and today keys hold the same value, and each can be overridden on its own.
        SetIfAbsent(root, DateKey, today);
        SetIfAbsent(root, TodayKey, today);

        // {{_now}} = ISO-8601 round-trip timestamp in the same timezone the caller used for AsOfLocal.
        string now = anchor.ToString("O", CultureInfo.InvariantCulture);
        SetIfAbsent(root, NowKey, now);

        // {{_user.*}} = only emit the sub-object when at least one of name/email has a value, and
        // only if the caller did not already define `_user` themselves.
        bool hasName = !string.IsNullOrWhiteSpace(context.UserName);
        bool hasEmail = !string.IsNullOrWhiteSpace(context.UserEmail);
        // If the caller supplies any user key, the built-in user object is skipped entirely, even
        // when the caller's value lacks name or email. The built-in values are not merged into it.
        if ((hasName || hasEmail) && !root.ContainsKey(UserKey))
        {
            var user = new JsonObject();
            if (hasName)
            {
                // Values are stored as given, not trimmed; whitespace-only values count as absent.
                user["name"] = context.UserName;
            }
            if (hasEmail)
            {
                user["email"] = context.UserEmail;
            }
            root[UserKey] = user;
        }

        // The result is parsed again so it can be returned as a JsonElement. Clone detaches it
        // from the document, which is disposed at the end of this scope.
        using var reparsed = JsonDocument.Parse(root.ToJsonString());
        return reparsed.RootElement.Clone();
    }

    private static void SetIfAbsent(JsonObject obj, string key, string value)
    {
        // Presence counts even when the caller's value is JSON null, so an explicit null is never
        // replaced.
        if (!obj.ContainsKey(key))
        {
            obj[key] = value;
        }
    }

    /// <summary>
    /// Canonical set of token paths known to the built-ins. Exposed so diagnostics can list them
    /// without re-hardcoding the list in every consumer.
    /// </summary>
    public static readonly IReadOnlyList<string> KnownTokenPaths = new[]
    {
        DateKey,
        TodayKey,
        NowKey,
        UserKey + ".name",
        UserKey + ".email",
    };
}
