/*
 * Loads one row by id with the columns its FetchXml names, then follows each link-entity with a
 * separate query per parent row, building a tree of DataverseRow values keyed by link alias.
 * Resolve validates the FetchXml and trigger table, retrieves the root row and hands its links to
 * ResolveLinks. ResolveLinks recurses through QueryRelated level by level and converts each entity
 * with ToDataverseRow. An attribute metadata cache, shared by the whole recursion and optionally
 * by the caller, means each table's column list is fetched at most once per cache. Invalid
 * FetchXml and failed retrieves, metadata loads or queries all end as SolneTorException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using SolneTor.Core.Envelope;
using SolneTor.Core.TemplateFromRow;

namespace SolneTor.Plugins.Dataverse
{
    /// <summary>
    /// Resolves a Dataverse row plus its configured FetchXml expansion into the
    /// nested shape the template renderer expects. The FetchXml lists the
    /// attributes the template uses; <see cref="ResolveLinks"/> walks each
    /// <c>&lt;link-entity&gt;</c> recursively, building a parent→children tree.
    ///
    /// Convention: link rows are keyed by the link entity's <c>alias</c>
    /// attribute when present, otherwise by the underlying entity <c>name</c>.
    /// </summary>
    internal static class FetchXmlRowResolver
    {
        /// <summary>
        /// Caps both the rows a single link query returns and how many of them are expanded into
        /// the tree, per parent row.
        /// </summary>
        private const int MaxRelatedRowsPerLink = 500;
        /// <summary>
        /// Root links resolve at depth 1, so links nested up to five levels deep are followed;
        /// deeper ones produce an empty link map.
        /// </summary>
        private const int MaxDepth = 5;

        public static DataverseRow Resolve(
            IOrganizationService service,
            string? boundTable,
            Guid rowId,
            string? fetchXml,
            Dictionary<string, IReadOnlyCollection<string>>? attributeMetadataCache = null)
        {
            // A caller-supplied cache lets several Resolve calls share metadata lookups; a fresh
            // one ignores case, so Account and account share an entry.
            var cache = attributeMetadataCache
                ?? new Dictionary<string, IReadOnlyCollection<string>>(StringComparer.OrdinalIgnoreCase);
            var root = ParseFetchXml(fetchXml);
            var entityElement = root.Element("entity")
                ?? throw new SolneTorException(
                    ErrorCodes.FetchXmlInvalid,
                    "FetchXml must include an entity element.");

            var entityName = (string?)entityElement.Attribute("name")
                ?? throw new SolneTorException(
                    ErrorCodes.FetchXmlInvalid,
                    "FetchXml entity element must include a name attribute.");

            if (!string.Equals(entityName, boundTable, StringComparison.OrdinalIgnoreCase))
                throw new SolneTorException(
                    ErrorCodes.BoundTableMismatch,
                    $"Trigger table '{boundTable}' does not match FetchXml entity '{entityName}'.");

            var columnSet = BuildColumnSet(entityElement);

            Entity entity;
            // Any retrieve failure, including a missing permission, is reported as RowNotFound.
            try
            {
                entity = service.Retrieve(entityName, rowId, columnSet);
            }
            catch (Exception ex)
            {
                throw new SolneTorException(
                    ErrorCodes.RowNotFound,
                    string.Format("Could not retrieve row {0} from table '{1}'.", rowId, entityName),
                    ex);
            }

            // Loaded before link resolution, so a metadata failure throws MetadataUnavailable
            // before any related rows are queried.
            var knownAttributeNames = GetKnownAttributeNames(service, entityName, cache);
            // The root's key is taken as table name plus id, e.g. account gives accountid; links
            // whose to attribute equals it are matched on the row id.
            var primaryKey = entityName + "id";
            var related = ResolveLinks(
                service,
                entityElement.Elements("link-entity"),
                entity,
                primaryKey,
                depth: 1,
                attributeMetadataCache: cache);

            return ToDataverseRow(entity, related, knownAttributeNames);
        }

        private static XElement ParseFetchXml(string? fetchXml)
        {
            if (string.IsNullOrWhiteSpace(fetchXml))
                throw new SolneTorException(
                    ErrorCodes.FetchXmlInvalid,
                    "Configure FetchXml or turn off Use FetchXml to use the legacy direct row lookup.");

            try
            {
                return XElement.Parse(fetchXml!);
            }
            catch (XmlException ex)
            {
                throw new SolneTorException(
                    ErrorCodes.FetchXmlInvalid,
                    "Configured FetchXml is not valid. " + ex.Message,
                    ex);
            }
        }

        /// <summary>
        /// Returns one entry per link element, keyed by alias, each holding the converted child
        /// rows with their own nested links already resolved.
        /// </summary>
        private static IReadOnlyDictionary<string, IReadOnlyList<DataverseRow>> ResolveLinks(
            IOrganizationService service,
            IEnumerable<XElement> linkElements,
            Entity parent,
            string parentPrimaryKey,
            int depth,
            Dictionary<string, IReadOnlyCollection<string>> attributeMetadataCache)
        {
            var result = new Dictionary<string, IReadOnlyList<DataverseRow>>();
            // Beyond MaxDepth the map is empty, so deeper aliases are absent instead of being
            // empty lists.
            if (depth > MaxDepth)
                return result;

            foreach (var link in linkElements)
            {
                var linkedEntity = (string?)link.Attribute("name")
                    ?? throw new SolneTorException(
                        ErrorCodes.FetchXmlInvalid,
                        "FetchXml link-entity must include a name attribute.");
                var childKey = (string?)link.Attribute("from")
                    ?? throw new SolneTorException(
                        ErrorCodes.FetchXmlInvalid,
                        $"FetchXml link-entity '{linkedEntity}' must include a from attribute.");
                var parentKey = (string?)link.Attribute("to")
                    ?? throw new SolneTorException(
                        ErrorCodes.FetchXmlInvalid,
                        $"FetchXml link-entity '{linkedEntity}' must include a to attribute.");
                // Two links with the same alias, or the same table and no alias, share a key, and
                // the later one replaces the earlier one's rows.
                var aliasKey = (string?)link.Attribute("alias") ?? linkedEntity;

                List<Entity> children;
                // Here the link joins on the parent's own key, so children are rows whose from
                // column equals the parent id; e.g. from=parentcustomerid to=accountid finds the
                // account's contacts.
                if (string.Equals(parentKey, parentPrimaryKey, StringComparison.OrdinalIgnoreCase))
                {
                    children = QueryRelated(service, linkedEntity, childKey, parent.Id, link);
                }
                else if (parent.Attributes.TryGetValue(parentKey, out var raw)
                    && raw is EntityReference or Guid)
                {
                    // A Guid is a key column by another name than entity name plus "id".
                    children = QueryRelated(service, linkedEntity, childKey, raw is EntityReference er ? er.Id : (Guid)raw, link);
                }
                else
                {
                    // The join column is missing, null or not an id value on the parent, so the
                    // link yields an empty list instead of an error.
                    children = new List<Entity>();
                }

                var rows = new List<DataverseRow>();
                if (children.Count > 0)
                {
                    // Column names are fetched only when there are children, so a link with no
                    // matches costs no metadata call.
                    var linkedAttributeNames = GetKnownAttributeNames(service, linkedEntity, attributeMetadataCache);
                    foreach (var child in children.Take(MaxRelatedRowsPerLink))
                    {
                        // Each child becomes the parent for the link's nested link-entity
                        // elements, with its key taken as its table name plus id.
                        var grandChildren = ResolveLinks(
                            service,
                            link.Elements("link-entity"),
                            child,
                            linkedEntity + "id",
                            depth + 1,
                            attributeMetadataCache);

                        rows.Add(ToDataverseRow(child, grandChildren, linkedAttributeNames));
                    }
                }

                // The key is written even when nothing matched, so the template sees an empty list
                // for that link.
                result[aliasKey] = rows;
            }

            return result;
        }

        private static IReadOnlyCollection<string> GetKnownAttributeNames(
            IOrganizationService service,
            string entityLogicalName,
            Dictionary<string, IReadOnlyCollection<string>> cache)
        {
            // A cache hit skips the metadata request; the cache is filled only when the request
            // succeeds.
            if (cache.TryGetValue(entityLogicalName, out var cached))
                return cached;

            try
            {
                var request = new RetrieveEntityRequest
                {
                    LogicalName = entityLogicalName,
                    EntityFilters = Microsoft.Xrm.Sdk.Metadata.EntityFilters.Attributes
                };

                var response = (RetrieveEntityResponse)service.Execute(request);
                // Attributes without a logical name are dropped; a null attribute array gives an
                // empty list.
                var names = (response.EntityMetadata.Attributes ?? Array.Empty<Microsoft.Xrm.Sdk.Metadata.AttributeMetadata>())
                    .Select(a => a.LogicalName)
                    .Where(n => !string.IsNullOrWhiteSpace(n))
                    .Select(n => n!)
                    .ToArray();

                cache[entityLogicalName] = names;
                return names;
            }
            catch (Exception ex)
            {
                throw new SolneTorException(
                    ErrorCodes.MetadataUnavailable,
                    "Could not load entity metadata for '" + entityLogicalName + "'.",
                    ex);
            }
        }

        private static List<Entity> QueryRelated(
            IOrganizationService service,
            string entityName,
            string matchAttribute,
            Guid matchValue,
            XElement linkElement)
        {
            // Builds a fresh single-entity FetchXml for the link's table; nested link-entity
            // elements are not copied, because ResolveLinks queries them separately per child.
            var entityElement = new XElement("entity", new XAttribute("name", entityName));

            var hasAttributeChildren = false;
            foreach (var attr in linkElement.Elements("attribute"))
            {
                entityElement.Add(new XElement(attr));
                hasAttributeChildren = true;
            }

            // Listed columns also take the ones nested links join through.
            if (hasAttributeChildren)
            {
                var listed = linkElement.Elements("attribute").Select(a => (string?)a.Attribute("name"));
                // Except also removes duplicates, and a join column already listed is not added
                // again; names are compared case-sensitively.
                foreach (var joinColumn in LinkJoinColumns(linkElement).Except(listed))
                    entityElement.Add(new XElement("attribute", new XAttribute("name", joinColumn)));
            }

            if (linkElement.Element("all-attributes") != null)
            {
                entityElement.Add(new XElement("all-attributes"));
                hasAttributeChildren = true;
            }

            if (!hasAttributeChildren)
            {
                // Link-entity with no columns declared — pull all so the
                // template can reference what it needs without over-specifying.
                entityElement.Add(new XElement("all-attributes"));
            }

            // The link's filters and orders are copied unchanged, so they apply within each
            // parent's children.
            foreach (var filter in linkElement.Elements("filter"))
                entityElement.Add(new XElement(filter));

            foreach (var order in linkElement.Elements("order"))
                entityElement.Add(new XElement(order));

            // Filter scopes the link to the parent row's value.
            entityElement.Add(new XElement("filter",
                new XAttribute("type", "and"),
                new XElement("condition",
                    new XAttribute("attribute", matchAttribute),
                    new XAttribute("operator", "eq"),
                    new XAttribute("value", matchValue.ToString()))));

            // count limits each parent's children to MaxRelatedRowsPerLink, and no further pages
            // are requested, so extra matches are dropped.
            var fetch = new XElement("fetch",
                new XAttribute("count", MaxRelatedRowsPerLink),
                entityElement);

            try
            {
                var results = service.RetrieveMultiple(new FetchExpression(fetch.ToString()));
                return results.Entities.ToList();
            }
            catch (Exception ex)
            {
                throw new SolneTorException(
                    ErrorCodes.FetchXmlInvalid,
                    $"Could not query related rows on '{entityName}'. " + ex.Message,
                    ex);
            }
        }

        /// <summary>
        /// Example: attributes name and ownerid plus a link with to=parentaccountid request name,
        /// ownerid and parentaccountid.
        /// </summary>
        private static ColumnSet BuildColumnSet(XElement entityElement)
        {
            // all-attributes takes precedence over any listed attribute elements.
            if (entityElement.Element("all-attributes") != null)
                return new ColumnSet(allColumns: true);

            var names = entityElement.Elements("attribute")
                .Select(a => (string?)a.Attribute("name"))
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Select(n => n!)
                .ToArray();

            // Neither all-attributes nor any named column means all columns. Listed columns also
            // take the ones links join through, so those links can follow them.
            return names.Length == 0 ? new ColumnSet(allColumns: true) : new ColumnSet(names.Concat(LinkJoinColumns(entityElement)).Distinct().ToArray());
        }

        /// <summary>The parent columns (<c>to</c>) that an element's links join through.</summary>
        private static IEnumerable<string> LinkJoinColumns(XElement element) =>
            element.Elements("link-entity")
                .Select(l => (string?)l.Attribute("to"))
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Select(n => n!);

        /// <summary>
        /// Materialises the typed attribute collection as JSON-friendly primitives
        /// before handing it to the renderer. Every known attribute of the entity
        /// starts out empty, so the template can reference columns the row lacks.
        /// </summary>
        private static DataverseRow ToDataverseRow(
            Entity entity,
            IReadOnlyDictionary<string, IReadOnlyList<DataverseRow>> related,
            IReadOnlyCollection<string> knownAttributeNames)
        {
            // The dictionary is case-sensitive, so keys follow the logical names exactly as the
            // metadata and service return them.
            var attributes = new Dictionary<string, DataverseAttributeValue>();
            foreach (var name in knownAttributeNames)
                attributes[name] = EmptyAttributeValue;

            // Returned values overwrite the empty placeholders, and attributes missing from the
            // metadata list are still added.
            foreach (var attr in entity.Attributes)
            {
                var raw = NormalizeRaw(attr.Value);

                string? formatted = null;
                // Formatted text, such as an option label or currency string, is kept beside the
                // raw value when the service supplies it.
                if (entity.FormattedValues.TryGetValue(attr.Key, out var f))
                    formatted = f;

                attributes[attr.Key] = new DataverseAttributeValue(raw, formatted);
            }

            return new DataverseRow(
                entity.LogicalName,
                entity.Id.ToString(),
                attributes,
                related);
        }

        /// <summary>
        /// Flattens SDK types to primitives: an AliasedValue is unwrapped and normalised again,
        /// lookups and Guids become id strings, OptionSetValue(3) gives 3, a multi-select becomes a
        /// list of ints, Money becomes its decimal; anything else, including null, passes through.
        /// </summary>
        internal static object? NormalizeRaw(object? value) => value switch
        {
            AliasedValue av => NormalizeRaw(av.Value),
            EntityReference er => er.Id.ToString(),
            OptionSetValue osv => osv.Value,
            OptionSetValueCollection osvc => osvc.Select(v => (object)v.Value).ToList(),
            Money m => m.Value,
            Guid g => g.ToString(),
            _ => value
        };

        /// <summary>
        /// One shared null raw and null formatted value stands for every known column the row does
        /// not return.
        /// </summary>
        private static readonly DataverseAttributeValue EmptyAttributeValue = new(null, null);
    }
}
