// Stand-in for Dataverse: an in-memory IOrganizationService. Tables of Entity rows by logical
// name; Create, Retrieve, Update, Delete and RetrieveMultiple (QueryExpression here, FetchXML in
// FetchXmlQuery.cs); Execute is in OrganizationRequests.cs. Failures are thrown as Dataverse
// throws them, FaultException<OrganizationServiceFault>.
using System.Globalization;
using System.ServiceModel;
using System.Text.RegularExpressions;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace SolneTor.DataverseHost;

public sealed partial class InMemoryOrganizationService : IOrganizationService
{
    // Dataverse error codes the stand-in answers with.
    public const int ObjectDoesNotExist = unchecked((int)0x80040217);
    public const int DuplicateRecord = unchecked((int)0x80040237);
    public const int NotSupported = unchecked((int)0x80040216);

    private readonly object _gate = new();
    private readonly Dictionary<string, Dictionary<Guid, Entity>> _tables = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<(string Table, Guid Id)> _changeOrder = new();
    private readonly Dictionary<(string Table, Guid Id), RowChange> _changes = new();

    /// <summary>Organization, tenant, user ids and the time-zone offset (from the seed).</summary>
    public HostSettings Settings { get; } = new();

    /// <summary>Display names for RetrieveEntity, by table then column (from the seed).</summary>
    public Dictionary<string, Dictionary<string, string>> Labels { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Rows created, updated or deleted through the service (not the seeded ones), in first-touch order.</summary>
    public IReadOnlyList<RowChange> Changes
    {
        get { lock (_gate) { return _changeOrder.Select(k => _changes[k]).ToList(); } }
    }

    /// <summary>Declares a table (so it exists with no rows).</summary>
    public void EnsureTable(string table)
    {
        lock (_gate) { Table(table); }
    }

    /// <summary>Adds a row without recording it as a change (seeding).</summary>
    public void SeedRow(Entity row)
    {
        lock (_gate)
        {
            var id = row.Id != Guid.Empty ? row.Id : Guid.NewGuid();
            var copy = Clone(row, null);
            copy.Id = id;
            copy[PrimaryId(row.LogicalName)] = id;
            Table(row.LogicalName)[id] = copy;
        }
    }

    /// <summary>Every row of a table (copies), or none when the table does not exist.</summary>
    public IReadOnlyList<Entity> Rows(string table)
    {
        lock (_gate)
        {
            return _tables.TryGetValue(table, out var rows) ? rows.Values.Select(r => Clone(r, null)).ToList() : new List<Entity>();
        }
    }

    /// <summary>The current row, or null when it does not exist (or was deleted).</summary>
    public Entity? Find(string table, Guid id)
    {
        lock (_gate)
        {
            return _tables.TryGetValue(table, out var rows) && rows.TryGetValue(id, out var row) ? Clone(row, null) : null;
        }
    }

    public Guid Create(Entity entity)
    {
        if (entity is null) throw new ArgumentNullException(nameof(entity));
        lock (_gate)
        {
            var idAttribute = PrimaryId(entity.LogicalName);
            var id = entity.Id;
            if (id == Guid.Empty && entity.Attributes.TryGetValue(idAttribute, out var given) && given is Guid g) id = g;
            if (id == Guid.Empty) id = Guid.NewGuid();

            var table = Table(entity.LogicalName);
            if (table.ContainsKey(id))
                throw Fault(DuplicateRecord, $"Cannot insert duplicate key: {entity.LogicalName} With Id = {id} already exists.");

            var row = Clone(entity, null);
            row.Id = id;
            row[idAttribute] = id;
            var now = DateTime.UtcNow;
            // Only createdon and modifiedon are filled, and a createdon passed by the caller is
            // kept. Dataverse also sets the owner, createdby and modifiedby, and ignores a
            // createdon given on create.
            if (!row.Contains("createdon")) row["createdon"] = now;
            if (!row.Contains("modifiedon")) row["modifiedon"] = now;
            table[id] = row;
            Record(entity.LogicalName, id).Created = true;
            return id;
        }
    }

    public Entity Retrieve(string entityName, Guid id, ColumnSet columnSet)
    {
        lock (_gate)
        {
            return Clone(GetRow(entityName, id), columnSet ?? new ColumnSet(false));
        }
    }

    public void Update(Entity entity)
    {
        if (entity is null) throw new ArgumentNullException(nameof(entity));
        lock (_gate)
        {
            var id = entity.Id;
            if (id == Guid.Empty && entity.Attributes.TryGetValue(PrimaryId(entity.LogicalName), out var given) && given is Guid g) id = g;
            var row = GetRow(entity.LogicalName, id);
            foreach (var attribute in entity.Attributes)
                row[attribute.Key] = attribute.Value;
            row.Id = id;
            row[PrimaryId(entity.LogicalName)] = id;
            row["modifiedon"] = DateTime.UtcNow;
            Record(entity.LogicalName, id).Updated = true;
        }
    }

    public void Delete(string entityName, Guid id)
    {
        lock (_gate)
        {
            GetRow(entityName, id);
            // Related rows are left untouched. Dataverse applies the cascade rules of the
            // relationships.
            _tables[entityName].Remove(id);
            Record(entityName, id).Deleted = true;
        }
    }

    /// <summary>
    /// Associate and Disassociate always throw in this stub. Dataverse links the rows through the
    /// named relationship.
    /// </summary>
    public void Associate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities)
        => throw Fault(NotSupported, "Associate is not available in this stand-in for Dataverse.");

    public void Disassociate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities)
        => throw Fault(NotSupported, "Disassociate is not available in this stand-in for Dataverse.");

    /// <summary>
    /// Only QueryExpression and FetchExpression run here. Dataverse also accepts QueryByAttribute.
    /// </summary>
    public EntityCollection RetrieveMultiple(QueryBase query)
    {
        lock (_gate)
        {
            return query switch
            {
                QueryExpression expression => RunQuery(expression),
                FetchExpression fetch => FetchXmlQuery.Run(this, fetch.Query),
                _ => throw Fault(NotSupported, $"{query?.GetType().Name} is not available in this stand-in for Dataverse."),
            };
        }
    }

    // ---- query evaluation -------------------------------------------------------------------

    /// <summary>One root row with the rows its link-entities joined, by alias (null row = no outer match).</summary>
    internal sealed class Joined
    {
        public Joined(Entity root) { Root = root; }
        public Entity Root { get; }
        public List<(string Alias, LinkEntity Link, Entity? Row)> Links { get; } = new();

        public Joined With(string alias, LinkEntity link, Entity? row)
        {
            var copy = new Joined(Root);
            copy.Links.AddRange(Links);
            copy.Links.Add((alias, link, row));
            return copy;
        }

        public Entity? RowOf(string alias)
            => Links.FirstOrDefault(l => string.Equals(l.Alias, alias, StringComparison.OrdinalIgnoreCase)).Row;
    }

    internal EntityCollection RunQuery(QueryExpression query)
    {
        var matched = Match(query);
        int? top = query.TopCount;
        // PageNumber and the paging cookie are ignored, so every call returns the first page and
        // MoreRecords is never set.
        if (query.PageInfo is { Count: > 0 } page) top = Math.Min(top ?? int.MaxValue, page.Count);

        var result = new EntityCollection { EntityName = query.EntityName };
        foreach (var joined in matched.Take(top ?? int.MaxValue))
            result.Entities.Add(Project(query, joined));
        // This stub always reports the returned count. Dataverse leaves TotalRecordCount at -1
        // unless the query asks for it.
        result.TotalRecordCount = result.Entities.Count;
        return result;
    }

    /// <summary>Joins, filters and orders; no column projection and no top.</summary>
    internal List<Joined> Match(QueryExpression query)
    {
        var aliases = AssignAliases(query);
        var rows = _tables.TryGetValue(query.EntityName, out var table) ? table.Values.ToList() : new List<Entity>();

        var matched = new List<Joined>();
        foreach (var root in rows)
        {
            foreach (var joined in ExpandLinks(new List<Joined> { new(root) }, null, query.LinkEntities, aliases))
            {
                if (MatchesFilter(query.Criteria, (alias, attribute) =>
                        Value(alias is null ? joined.Root : joined.RowOf(alias), attribute)))
                {
                    matched.Add(joined);
                }
            }
        }

        IOrderedEnumerable<Joined>? ordered = null;
        // Only the root table's orders are applied. Orders on link-entities are ignored, unlike in
        // Dataverse.
        foreach (var order in query.Orders)
        {
            Func<Joined, object?> key = j => Normalize(Value(j.Root, order.AttributeName));
            var descending = order.OrderType == OrderType.Descending;
            ordered = ordered is null
                ? (descending ? matched.OrderByDescending(key, SortComparer.Instance) : matched.OrderBy(key, SortComparer.Instance))
                : (descending ? ordered.ThenByDescending(key, SortComparer.Instance) : ordered.ThenBy(key, SortComparer.Instance));
        }

        return ordered?.ToList() ?? matched;
    }

    private static Dictionary<LinkEntity, string> AssignAliases(QueryExpression query)
    {
        var aliases = new Dictionary<LinkEntity, string>(ReferenceEqualityComparer.Instance);
        var n = 0;
        void Walk(IEnumerable<LinkEntity> links)
        {
            foreach (var link in links)
            {
                aliases[link] = string.IsNullOrEmpty(link.EntityAlias) ? link.LinkToEntityName + (++n) : link.EntityAlias;
                Walk(link.LinkEntities);
            }
        }

        Walk(query.LinkEntities);
        return aliases;
    }

    private List<Joined> ExpandLinks(List<Joined> combos, string? parentAlias, IEnumerable<LinkEntity> links, Dictionary<LinkEntity, string> aliases)
    {
        foreach (var link in links)
        {
            var alias = aliases[link];
            var candidates = _tables.TryGetValue(link.LinkToEntityName, out var table) ? table.Values.ToList() : new List<Entity>();
            var next = new List<Joined>();
            foreach (var combo in combos)
            {
                var parent = parentAlias is null ? combo.Root : combo.RowOf(parentAlias);
                var parentValue = parent is null ? null : Value(parent, link.LinkFromAttributeName);
                var matches = parentValue is null
                    ? new List<Entity>()
                    : candidates.Where(r => ValuesEqual(parentValue, Value(r, link.LinkToAttributeName))
                                            && MatchesFilter(link.LinkCriteria, (_, attribute) => Value(r, attribute))).ToList();

                if (matches.Count == 0)
                {
                    if (link.JoinOperator == JoinOperator.LeftOuter)
                        next.AddRange(ExpandLinks(new List<Joined> { combo.With(alias, link, null) }, alias, link.LinkEntities, aliases));
                    continue;
                }

                foreach (var match in matches)
                    next.AddRange(ExpandLinks(new List<Joined> { combo.With(alias, link, match) }, alias, link.LinkEntities, aliases));
            }

            combos = next;
        }

        return combos;
    }

    private static Entity Project(QueryExpression query, Joined joined)
    {
        var entity = Clone(joined.Root, query.ColumnSet ?? new ColumnSet(false));
        foreach (var (alias, link, row) in joined.Links)
        {
            if (row is null) continue;
            var columns = link.Columns ?? new ColumnSet(false);
            var names = columns.AllColumns ? row.Attributes.Keys.ToList() : columns.Columns.ToList();
            foreach (var name in names)
            {
                if (row.Attributes.TryGetValue(name, out var value))
                    entity[alias + "." + name] = new AliasedValue(link.LinkToEntityName, name, value);
            }
        }

        return entity;
    }

    internal static bool MatchesFilter(FilterExpression? filter, Func<string?, string, object?> lookup)
    {
        if (filter is null) return true;
        var results = filter.Conditions.Select(c => MatchesCondition(c, lookup(string.IsNullOrEmpty(c.EntityName) ? null : c.EntityName, c.AttributeName)))
            .Concat(filter.Filters.Select(f => MatchesFilter(f, lookup)))
            .ToList();
        if (results.Count == 0) return true;
        return filter.FilterOperator == LogicalOperator.Or ? results.Any(r => r) : results.All(r => r);
    }

    private static bool MatchesCondition(ConditionExpression condition, object? raw)
    {
        var value = Normalize(raw);
        var values = Flatten(condition.Values).Select(Normalize).ToList();
        object? First() => values.Count > 0 ? values[0] : null;

        switch (condition.Operator)
        {
            case ConditionOperator.Equal: return ValuesEqual(value, First());
            case ConditionOperator.NotEqual: return value is not null && !ValuesEqual(value, First());
            case ConditionOperator.Null: return value is null;
            case ConditionOperator.NotNull: return value is not null;
            case ConditionOperator.In: return values.Any(v => ValuesEqual(value, v));
            case ConditionOperator.NotIn: return value is not null && !values.Any(v => ValuesEqual(value, v));
            case ConditionOperator.Like: return value is not null && Like(value, First());
            case ConditionOperator.NotLike: return value is not null && !Like(value, First());
            case ConditionOperator.BeginsWith: return value is not null && Like(value, First() + "%");
            case ConditionOperator.DoesNotBeginWith: return value is not null && !Like(value, First() + "%");
            case ConditionOperator.EndsWith: return value is not null && Like(value, "%" + First());
            case ConditionOperator.DoesNotEndWith: return value is not null && !Like(value, "%" + First());
            case ConditionOperator.GreaterThan: return value is not null && Compare(value, First()) > 0;
            case ConditionOperator.GreaterEqual: return value is not null && Compare(value, First()) >= 0;
            case ConditionOperator.LessThan: return value is not null && Compare(value, First()) < 0;
            case ConditionOperator.LessEqual: return value is not null && Compare(value, First()) <= 0;
            case ConditionOperator.Between:
                return value is not null && values.Count == 2 && Compare(value, values[0]) >= 0 && Compare(value, values[1]) <= 0;
            case ConditionOperator.NotBetween:
                return value is not null && values.Count == 2 && !(Compare(value, values[0]) >= 0 && Compare(value, values[1]) <= 0);
            default:
                throw Fault(NotSupported, $"Condition operator {condition.Operator} is not available in this stand-in for Dataverse.");
        }
    }

    // ---- values -----------------------------------------------------------------------------

    private static object? Value(Entity? row, string attribute)
        => row is not null && row.Attributes.TryGetValue(attribute, out var value) ? value : null;

    private static IEnumerable<object?> Flatten(IEnumerable<object> values)
    {
        foreach (var value in values)
        {
            if (value is System.Collections.IEnumerable many and not string and not byte[])
            {
                foreach (var item in many) yield return item;
            }
            else
            {
                yield return value;
            }
        }
    }

    /// <summary>Reduces SDK values to comparable ones: lookups to ids, option sets and numbers to decimal.</summary>
    internal static object? Normalize(object? value) => value switch
    {
        null => null,
        AliasedValue aliased => Normalize(aliased.Value),
        EntityReference reference => reference.Id,
        OptionSetValue option => (decimal)option.Value,
        Money money => money.Value,
        Enum e => Convert.ToDecimal(e, CultureInfo.InvariantCulture),
        int or long or short or byte or double or float or decimal => Convert.ToDecimal(value, CultureInfo.InvariantCulture),
        _ => value,
    };

    /// <summary>Turns a condition value (FetchXML values are strings) into the stored value's type.</summary>
    private static object Coerce(object value, object like)
    {
        if (value is not string text || like is string) return value;
        return like switch
        {
            Guid when Guid.TryParse(text, out var g) => g,
            decimal when decimal.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out var d) => d,
            bool when text is "1" or "0" => text == "1",
            bool when bool.TryParse(text, out var b) => b,
            DateTime when DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var t) => t,
            _ => value,
        };
    }

    internal static bool ValuesEqual(object? a, object? b)
    {
        a = Normalize(a);
        b = Normalize(b);
        if (a is null || b is null) return false;
        b = Coerce(b, a);
        a = Coerce(a, b);
        if (a is string || b is string)
            return string.Equals(Convert.ToString(a, CultureInfo.InvariantCulture), Convert.ToString(b, CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase);
        return a.Equals(b);
    }

    internal static int Compare(object? a, object? b)
    {
        a = Normalize(a);
        b = Normalize(b);
        if (a is null || b is null) return a is null ? (b is null ? 0 : -1) : 1;
        b = Coerce(b, a);
        a = Coerce(a, b);
        if (a.GetType() == b.GetType() && a is IComparable comparable and not string)
            return comparable.CompareTo(b);
        return string.Compare(Convert.ToString(a, CultureInfo.InvariantCulture), Convert.ToString(b, CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase);
    }

    private static bool Like(object value, object? pattern)
    {
        // Only % and _ act as wildcards here. Bracket ranges such as [a-c] are escaped and matched
        // literally, unlike in Dataverse.
        var regex = "^" + Regex.Escape(Convert.ToString(pattern, CultureInfo.InvariantCulture) ?? string.Empty)
            .Replace("%", ".*").Replace("_", ".") + "$";
        return Regex.IsMatch(Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty, regex, RegexOptions.IgnoreCase | RegexOptions.Singleline);
    }

    private sealed class SortComparer : IComparer<object?>
    {
        public static readonly SortComparer Instance = new();
        public int Compare(object? x, object? y) => InMemoryOrganizationService.Compare(x, y);
    }

    // ---- storage helpers --------------------------------------------------------------------

    internal static string PrimaryId(string table) => table + "id";

    private Dictionary<Guid, Entity> Table(string table)
    {
        if (!_tables.TryGetValue(table, out var rows))
            _tables[table] = rows = new Dictionary<Guid, Entity>();
        return rows;
    }

    internal bool TableExists(string table) => _tables.ContainsKey(table);

    private Entity GetRow(string table, Guid id)
    {
        if (_tables.TryGetValue(table, out var rows) && rows.TryGetValue(id, out var row)) return row;
        throw Fault(ObjectDoesNotExist, $"{table} With Id = {id} Does Not Exist");
    }

    /// <summary>Copies a row; with a column set, only those columns (the primary id always).</summary>
    private static Entity Clone(Entity source, ColumnSet? columns)
    {
        var copy = new Entity(source.LogicalName, source.Id);
        foreach (var attribute in source.Attributes)
        {
            if (columns is null || columns.AllColumns
                || columns.Columns.Contains(attribute.Key, StringComparer.OrdinalIgnoreCase)
                || string.Equals(attribute.Key, PrimaryId(source.LogicalName), StringComparison.OrdinalIgnoreCase))
            {
                copy[attribute.Key] = attribute.Value;
            }
        }

        return copy;
    }

    private RowChange Record(string table, Guid id)
    {
        var key = (table.ToLowerInvariant(), id);
        if (!_changes.TryGetValue(key, out var change))
        {
            _changes[key] = change = new RowChange(key.Item1, id);
            _changeOrder.Add(key);
        }

        return change;
    }

    internal static FaultException<OrganizationServiceFault> Fault(int code, string message)
        => new(new OrganizationServiceFault { ErrorCode = code, Message = message }, new FaultReason(message));
}

/// <summary>A row the plug-in created, updated or deleted.</summary>
public sealed class RowChange
{
    public RowChange(string table, Guid id) { Table = table; Id = id; }
    public string Table { get; }
    public Guid Id { get; }
    public bool Created { get; set; }
    public bool Updated { get; set; }
    public bool Deleted { get; set; }
}
