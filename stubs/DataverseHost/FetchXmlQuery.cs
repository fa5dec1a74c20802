// Stand-in for Dataverse: FetchXML for the in-memory organization service. The FetchXML is read
// with System.Xml.Linq into a QueryExpression (entity, attribute/all-attributes, filter and
// condition, order, fetch count/top, link-entity with from/to/alias/link-type) and run by the
// service; aggregate="true" answers count and countcolumn as an int AliasedValue under the
// attribute's alias.
using System.Xml;
using System.Xml.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace SolneTor.DataverseHost;

internal static class FetchXmlQuery
{
    private sealed record Aggregate(string Alias, string Attribute, string Function, bool Distinct);

    public static EntityCollection Run(InMemoryOrganizationService service, string fetchXml)
    {
        var (query, aggregates) = Parse(fetchXml);
        if (aggregates is null) return service.RunQuery(query);

        var matched = service.Match(query);
        var row = new Entity(query.EntityName);
        foreach (var aggregate in aggregates)
        {
            int count;
            if (aggregate.Function == "count")
            {
                count = matched.Count;
            }
            else
            {
                var values = matched.Select(j => InMemoryOrganizationService.Normalize(
                        j.Root.Attributes.TryGetValue(aggregate.Attribute, out var v) ? v : null))
                    .Where(v => v is not null);
                count = aggregate.Distinct ? values.Distinct().Count() : values.Count();
            }

            row[aggregate.Alias] = new AliasedValue(query.EntityName, aggregate.Attribute, count);
        }

        var result = new EntityCollection { EntityName = query.EntityName };
        result.Entities.Add(row);
        return result;
    }

    private static (QueryExpression Query, List<Aggregate>? Aggregates) Parse(string fetchXml)
    {
        XElement fetch;
        try
        {
            fetch = XElement.Parse(fetchXml);
        }
        catch (XmlException ex)
        {
            throw Invalid("The FetchXML is not well formed: " + ex.Message);
        }

        if (fetch.Name.LocalName != "fetch") throw Invalid("The FetchXML root element must be <fetch>.");
        var entity = fetch.Element("entity") ?? throw Invalid("The FetchXML has no <entity> element.");
        var name = (string?)entity.Attribute("name") ?? throw Invalid("<entity> has no name attribute.");

        var query = new QueryExpression(name) { ColumnSet = new ColumnSet(false) };
        // This stub never reads the page and paging-cookie attributes, so it always returns the
        // first rows. Dataverse returns the page asked for.
        var top = new[] { Int(fetch, "top"), Int(fetch, "count") }.Where(n => n is > 0).Min();
        if (top is not null) query.TopCount = top;

        List<Aggregate>? aggregates = null;
        if (string.Equals((string?)fetch.Attribute("aggregate"), "true", StringComparison.OrdinalIgnoreCase))
        {
            aggregates = new List<Aggregate>();
            foreach (var attribute in entity.Elements("attribute"))
            {
                // This stub refuses groupby and the sum, avg, min and max aggregates, all of which
                // Dataverse supports.
                if (string.Equals((string?)attribute.Attribute("groupby"), "true", StringComparison.OrdinalIgnoreCase))
                    throw Invalid("groupby is not available in this stand-in for Dataverse.");
                var function = ((string?)attribute.Attribute("aggregate"))?.ToLowerInvariant();
                if (function is not ("count" or "countcolumn"))
                    throw Invalid($"Aggregate '{function}' is not available in this stand-in for Dataverse (count and countcolumn are).");
                var attributeName = (string?)attribute.Attribute("name") ?? throw Invalid("<attribute> has no name.");
                aggregates.Add(new Aggregate(
                    (string?)attribute.Attribute("alias") ?? attributeName,
                    attributeName,
                    function,
                    string.Equals((string?)attribute.Attribute("distinct"), "true", StringComparison.OrdinalIgnoreCase)));
            }
        }

        ReadEntity(entity, name, query.ColumnSet, query.Criteria, query.LinkEntities, isRoot: true);
        foreach (var order in entity.Elements("order"))
        {
            var attribute = (string?)order.Attribute("attribute");
            if (attribute is null) continue;
            var descending = string.Equals((string?)order.Attribute("descending"), "true", StringComparison.OrdinalIgnoreCase);
            query.AddOrder(attribute, descending ? OrderType.Descending : OrderType.Ascending);
        }

        return (query, aggregates);
    }

    private static void ReadEntity(XElement element, string entityName, ColumnSet columns, FilterExpression criteria,
        DataCollection<LinkEntity> links, bool isRoot)
    {
        var attributes = element.Elements("attribute").Where(a => a.Attribute("aggregate") is null).ToList();
        foreach (var attribute in attributes)
        {
            var name = (string?)attribute.Attribute("name") ?? throw Invalid("<attribute> has no name.");
            columns.AddColumn(name);
        }

        // No column named at all: the root returns every column, a link-entity none.
        if (element.Element("all-attributes") is not null
            || (isRoot && attributes.Count == 0 && !element.Elements("attribute").Any()))
        {
            columns.AllColumns = true;
        }

        foreach (var filter in element.Elements("filter"))
            criteria.AddFilter(ReadFilter(filter));

        foreach (var link in element.Elements("link-entity"))
        {
            var name = (string?)link.Attribute("name") ?? throw Invalid("<link-entity> has no name.");
            var from = (string?)link.Attribute("from") ?? throw Invalid($"<link-entity name='{name}'> has no from.");
            var to = (string?)link.Attribute("to") ?? throw Invalid($"<link-entity name='{name}'> has no to.");
            // Dataverse also accepts link types such as any, exists and in, but this stub refuses
            // them.
            var joinOperator = ((string?)link.Attribute("link-type"))?.ToLowerInvariant() switch
            {
                null or "inner" => JoinOperator.Inner,
                "outer" => JoinOperator.LeftOuter,
                var other => throw Invalid($"link-type '{other}' is not available in this stand-in for Dataverse."),
            };

            // FetchXML "to" is the parent's column and "from" the linked table's column.
            var linkEntity = new LinkEntity(entityName, name, to, from, joinOperator)
            {
                EntityAlias = (string?)link.Attribute("alias"),
                Columns = new ColumnSet(false),
            };
            ReadEntity(link, name, linkEntity.Columns, linkEntity.LinkCriteria, linkEntity.LinkEntities, isRoot: false);
            links.Add(linkEntity);
        }
    }

    private static FilterExpression ReadFilter(XElement element)
    {
        var filter = new FilterExpression(
            string.Equals((string?)element.Attribute("type"), "or", StringComparison.OrdinalIgnoreCase) ? LogicalOperator.Or : LogicalOperator.And);

        foreach (var child in element.Elements())
        {
            if (child.Name.LocalName == "filter")
            {
                filter.AddFilter(ReadFilter(child));
                continue;
            }

            if (child.Name.LocalName != "condition") continue;
            var attribute = (string?)child.Attribute("attribute") ?? throw Invalid("<condition> has no attribute.");
            var op = ((string?)child.Attribute("operator") ?? "eq").ToLowerInvariant();
            var values = child.Elements("value").Select(v => (object)v.Value).ToList();
            if (child.Attribute("value") is { } single) values.Insert(0, single.Value);

            var condition = new ConditionExpression(attribute, Operator(op), values.ToArray());
            if ((string?)child.Attribute("entityname") is { Length: > 0 } entityName) condition.EntityName = entityName;
            filter.AddCondition(condition);
        }

        return filter;
    }

    /// <summary>
    /// Dataverse supports many more operators, such as the date and current-user ones. Any other
    /// name throws here.
    /// </summary>
    private static ConditionOperator Operator(string op) => op switch
    {
        "eq" => ConditionOperator.Equal,
        "ne" or "neq" => ConditionOperator.NotEqual,
        "null" => ConditionOperator.Null,
        "not-null" => ConditionOperator.NotNull,
        "in" => ConditionOperator.In,
        "not-in" => ConditionOperator.NotIn,
        "like" => ConditionOperator.Like,
        "not-like" => ConditionOperator.NotLike,
        "begins-with" => ConditionOperator.BeginsWith,
        "not-begin-with" => ConditionOperator.DoesNotBeginWith,
        "ends-with" => ConditionOperator.EndsWith,
        "not-end-with" => ConditionOperator.DoesNotEndWith,
        "gt" => ConditionOperator.GreaterThan,
        "ge" => ConditionOperator.GreaterEqual,
        "lt" => ConditionOperator.LessThan,
        "le" => ConditionOperator.LessEqual,
        "between" => ConditionOperator.Between,
        "not-between" => ConditionOperator.NotBetween,
        _ => throw Invalid($"Condition operator '{op}' is not available in this stand-in for Dataverse."),
    };

    private static int? Int(XElement element, string attribute)
        => int.TryParse((string?)element.Attribute(attribute), out var n) ? n : null;

    private static Exception Invalid(string message)
        => InMemoryOrganizationService.Fault(unchecked((int)0x80041103), message);
}
