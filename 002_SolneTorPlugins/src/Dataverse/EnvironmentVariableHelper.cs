/*
 * Reads and writes Dataverse environment variables by schema name. GetValue joins the definition
 * to its optional value row and prefers a non-empty current value over the definition's default.
 * SetValue finds the definition, then updates its first value row or creates one linked to it.
 * Both return quietly on a null service, a blank schema name, a missing definition or any service
 * error, so callers see null or no change instead of an exception.
 */
using System;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace SolneTor.Plugins.Dataverse
{
    internal static class EnvironmentVariableHelper
    {
        public static string? GetValue(IOrganizationService service, string schemaName)
        {
            if (service is null || string.IsNullOrWhiteSpace(schemaName))
                return null;

            try
            {
                var query = new QueryExpression("environmentvariabledefinition")
                {
                    ColumnSet = new ColumnSet("defaultvalue"),
                    TopCount = 1
                };
                query.Criteria.AddCondition("schemaname", ConditionOperator.Equal, schemaName);
                
                // The left outer join keeps the definition row even when no value row exists, so
                // the default can still be read; the alias makes the value arrive as attribute
                // evv.value wrapped in an AliasedValue.
                var link = query.AddLink("environmentvariablevalue", "environmentvariabledefinitionid", "environmentvariabledefinitionid", JoinOperator.LeftOuter);
                link.EntityAlias = "evv";
                link.Columns = new ColumnSet("value");

                var results = service.RetrieveMultiple(query);
                if (results.Entities.Count == 0)
                    return null;

                var entity = results.Entities[0];
                
                if (entity.Contains("evv.value"))
                {
                    var val = entity["evv.value"] as AliasedValue;
                    if (val != null)
                    {
                        var strVal = val.Value as string;
                        // An empty current value falls through to the default instead of being
                        // returned.
                        if (strVal != null && !string.IsNullOrEmpty(strVal))
                            return strVal;
                    }
                }

                var defaultValue = entity.GetAttributeValue<string>("defaultvalue");
                // An empty default also maps to null, so callers get either a non-empty string or
                // null.
                return string.IsNullOrEmpty(defaultValue) ? null : defaultValue;
            }
            catch (Exception)
            {
                // Any query failure, such as missing read permission, reads as an unset variable.
                return null;
            }
        }

        /// <summary>
        /// A null value is written as given; if no definition matches the schema name, nothing is
        /// written.
        /// </summary>
        public static void SetValue(IOrganizationService service, string schemaName, string? value)
        {
            if (service is null || string.IsNullOrWhiteSpace(schemaName))
                return;

            try
            {
                var query = new QueryExpression("environmentvariabledefinition")
                {
                    ColumnSet = new ColumnSet(false),
                    TopCount = 1
                };
                query.Criteria.AddCondition("schemaname", ConditionOperator.Equal, schemaName);
                
                var results = service.RetrieveMultiple(query);
                if (results.Entities.Count == 0)
                    return;

                var definitionId = results.Entities[0].Id;

                var valQuery = new QueryExpression("environmentvariablevalue")
                {
                    ColumnSet = new ColumnSet(false),
                    TopCount = 1
                };
                valQuery.Criteria.AddCondition("environmentvariabledefinitionid", ConditionOperator.Equal, definitionId);
                
                var valResults = service.RetrieveMultiple(valQuery);
                // Only the first value row found is updated.
                if (valResults.Entities.Count > 0)
                {
                    var valEntity = new Entity("environmentvariablevalue", valResults.Entities[0].Id);
                    valEntity["value"] = value;
                    service.Update(valEntity);
                }
                else
                {
                    var valEntity = new Entity("environmentvariablevalue");
                    // A new value row's schema name is derived from the definition's, e.g. new_Foo
                    // gives new_Foo_Value.
                    valEntity["schemaname"] = schemaName + "_Value";
                    valEntity["value"] = value;
                    valEntity["environmentvariabledefinitionid"] = new EntityReference("environmentvariabledefinition", definitionId);
                    service.Create(valEntity);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
