/*
 * Turns a batch FetchXml query into the list of row ids to process. The FetchXml is parsed and its
 * entity must match the trigger table. Its paging attributes are replaced by a count of fetchCap,
 * and the single returned page supplies the ids. Every failure surfaces as a SolneTorException
 * with an invalid-FetchXml or table-mismatch code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using SolneTor.Core.Envelope;

namespace SolneTor.Plugins.Dataverse
{
    internal static class FetchXmlBatchRowResolver
    {
        public static IReadOnlyList<Guid> ResolveRowIds(
            IOrganizationService service,
            string? boundTable,
            string? fetchXml,
            int fetchCap)
        {
            // Blank FetchXml is rejected with a message naming the two ways to select rows.
            if (string.IsNullOrWhiteSpace(fetchXml))
                throw new SolneTorException(
                    ErrorCodes.FetchXmlInvalid,
                    "Provide either EntityId or FetchXml for Batch Selection of Rows.");

            XElement root;
            try
            {
                root = XElement.Parse(fetchXml!);
            }
            catch (XmlException ex)
            {
                throw new SolneTorException(
                    ErrorCodes.FetchXmlInvalid,
                    "FetchXml for Batch Selection of Rows is not valid. " + ex.Message,
                    ex);
            }

            var entityElement = root.Element("entity")
                ?? throw new SolneTorException(
                    ErrorCodes.FetchXmlInvalid,
                    "FetchXml for Batch Selection of Rows must include an entity element.");

            var entityName = (string?)entityElement.Attribute("name")
                ?? throw new SolneTorException(
                    ErrorCodes.FetchXmlInvalid,
                    "FetchXml entity element must include a name attribute.");

            // The comparison ignores case, so Account matches account; a null boundTable never
            // matches the parsed name.
            if (!string.Equals(entityName, boundTable, StringComparison.OrdinalIgnoreCase))
                throw new SolneTorException(
                    ErrorCodes.BoundTableMismatch,
                    $"Trigger table '{boundTable}' does not match FetchXml entity '{entityName}'.");

            // Forcing count and dropping top and page limits the batch to one page of at most
            // fetchCap rows; with fetchCap 50 and thousands of matches, only the first 50 ids come
            // back.
            root.SetAttributeValue("count", fetchCap);
            root.Attribute("top")?.Remove();
            root.Attribute("page")?.Remove();

            EntityCollection collection;
            try
            {
                collection = service.RetrieveMultiple(new FetchExpression(root.ToString()));
            }
            catch (Exception ex)
            {
                throw new SolneTorException(
                    ErrorCodes.FetchXmlInvalid,
                    "FetchXml for Batch Selection of Rows could not be executed. " + ex.Message,
                    ex);
            }

            // Only ids are kept; no matches yields an empty list, not an error.
            return collection.Entities.Select(e => e.Id).ToList();
        }
    }
}
