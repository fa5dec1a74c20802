/*
 * Converts JSON text to an XML document and XML back to JSON using System.Text.Json and LINQ to
 * XML. Both directions share a convention: a "@name" key maps to an attribute, "#text" to element
 * text, and an array property to repeated sibling elements of that name. JsonToXml walks the
 * parsed tree through BuildElement and ScalarToString. XmlToJson walks the root through
 * ElementToJson, which yields only strings, objects and arrays. Parse failures and invalid XML
 * names are rethrown as SolneTorException with a data error code.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml;
using System.Xml.Linq;
using SolneTor.Core.Envelope;

namespace SolneTor.Core.DataShaping
{
    public static class JsonXmlOperation
    {
        /// <summary>
        /// Missing options, or empty names within them, fall back to root and item.
        /// </summary>
        public static JsonToXmlResult JsonToXml(string json, XmlConversionOptions options)
        {
            if (options == null)
                options = new XmlConversionOptions("root", "item");

            JsonDocument document;
            try
            {
                document = JsonDocument.Parse(json, default(JsonDocumentOptions));
            }
            catch (JsonException ex)
            {
                throw new SolneTorException(ErrorCodes.DataJsonInvalid, "The JSON payload could not be parsed. " + ex.Message, ex);
            }

            using (document)
            {
                var rootName = string.IsNullOrEmpty(options.RootElementName) ? "root" : options.RootElementName;
                var arrayItemName = string.IsNullOrEmpty(options.ArrayItemElementName) ? "item" : options.ArrayItemElementName;

                XElement root;
                // A key that is no XML name, such as one with a space or a leading digit, fails the
                // conversion as invalid input.
                try
                {
                    // A top-level array has no name of its own, so it is wrapped in the root
                    // element with one arrayItemName child per entry; for example, [1,2] gives
                    // <root><item>1</item><item>2</item></root>. Any other value becomes the root
                    // element itself, so a bare 5 gives <root>5</root>.
                    if (document.RootElement.ValueKind == JsonValueKind.Array)
                    {
                        root = new XElement(rootName);
                        foreach (var item in document.RootElement.EnumerateArray())
                            root.Add(BuildElement(arrayItemName, item, arrayItemName));
                    }
                    else
                    {
                        root = BuildElement(rootName, document.RootElement, arrayItemName);
                    }
                }
                catch (XmlException ex)
                {
                    throw new SolneTorException(ErrorCodes.DataJsonInvalid, "The JSON payload cannot be written as XML. " + ex.Message, ex);
                }

                var xmlDocument = new XDocument(
                    new XDeclaration("1.0", "utf-8", null),
                    root);

                using (var writer = new Utf8StringWriter())
                {
                    xmlDocument.Save(writer);
                    return new JsonToXmlResult(writer.ToString());
                }
            }
        }

        /// <summary>
        /// The root element's own name is not kept, so
        /// &lt;root&gt;&lt;a&gt;1&lt;/a&gt;&lt;/root&gt; gives {"a":"1"}. Every value is a string,
        /// so numbers and booleans do not come back typed.
        /// </summary>
        public static XmlToJsonResult XmlToJson(string xml)
        {
            XDocument document;
            try
            {
                // Whitespace is kept so that a leaf's text survives exactly; ElementToJson then
                // drops whitespace-only text that sits beside child elements.
                document = XDocument.Parse(xml, LoadOptions.PreserveWhitespace);
            }
            catch (XmlException ex)
            {
                throw new SolneTorException(ErrorCodes.DataXmlInvalid, "The XML payload could not be parsed. " + ex.Message, ex);
            }

            if (document.Root == null)
                throw new SolneTorException(ErrorCodes.DataXmlInvalid, "The XML payload has no root element.");

            var json = ElementToJson(document.Root);
            return new XmlToJsonResult(json.ToJsonString());
        }

        private static XElement BuildElement(string name, JsonElement value, string arrayItemName)
        {
            switch (value.ValueKind)
            {
                case JsonValueKind.Object:
                    {
                        var element = new XElement(name);
                        foreach (var property in value.EnumerateObject())
                        {
                            if (property.Name.StartsWith("@", System.StringComparison.Ordinal) && property.Name.Length > 1)
                            {
                                element.Add(new XAttribute(property.Name.Substring(1), ScalarToString(property.Value)));
                            }
                            else if (property.Name == "#text")
                            {
                                element.Add(new XText(ScalarToString(property.Value)));
                            }
                            else if (property.Value.ValueKind == JsonValueKind.Array)
                            {
                                foreach (var item in property.Value.EnumerateArray())
                                    element.Add(BuildElement(property.Name, item, arrayItemName));
                            }
                            else
                            {
                                element.Add(BuildElement(property.Name, property.Value, arrayItemName));
                            }
                        }

                        return element;
                    }
                // An array nested directly in an array has no key to repeat, so it becomes an
                // element of the outer name holding arrayItemName children. For example, [[1,2]]
                // at the top yields <root><item><item>1</item><item>2</item></item></root>.
                case JsonValueKind.Array:
                    {
                        var element = new XElement(name);
                        foreach (var item in value.EnumerateArray())
                            element.Add(BuildElement(arrayItemName, item, arrayItemName));
                        return element;
                    }
                default:
                    // Null gives an element with empty content; strings, numbers and booleans
                    // become its text.
                    return new XElement(name, ScalarToString(value));
            }
        }

        /// <summary>
        /// A StringWriter reports UTF-16, which Save would write into the declaration; this one
        /// keeps the declared utf-8.
        /// </summary>
        private sealed class Utf8StringWriter : StringWriter
        {
            public override System.Text.Encoding Encoding => new System.Text.UTF8Encoding(false);
        }

        /// <summary>
        /// Numbers keep their raw JSON text, so 1.50 and 1e3 stay as written rather than being
        /// reformatted. Objects or arrays used as attribute or #text values also come out as raw
        /// JSON.
        /// </summary>
        private static string ScalarToString(JsonElement element)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.String:
                    return element.GetString() ?? string.Empty;
                case JsonValueKind.Null:
                case JsonValueKind.Undefined:
                    return string.Empty;
                case JsonValueKind.True:
                    return "true";
                case JsonValueKind.False:
                    return "false";
                case JsonValueKind.Number:
                    return element.GetRawText();
                default:
                    return element.GetRawText();
            }
        }

        /// <summary>
        /// An element without attributes or child elements becomes a plain JSON string of its
        /// direct text, which may be empty. Otherwise it becomes an object with attributes keyed as
        /// "@" plus their local name. Namespace declarations are skipped and prefixes dropped, so a
        /// later attribute with the same local name replaces an earlier one.
        /// </summary>
        private static JsonNode ElementToJson(XElement element)
        {
            var attributes = element.Attributes().Where(a => !a.IsNamespaceDeclaration).ToList();
            var children = element.Elements().ToList();
            // Only direct text nodes count, CDATA included since it derives from XText; text
            // inside child elements belongs to those children.
            var text = string.Concat(element.Nodes().OfType<XText>().Select(t => t.Value));

            if (attributes.Count == 0 && children.Count == 0)
            {
                return JsonValue.Create(text);
            }

            var jsonObject = new JsonObject();
            foreach (var attribute in attributes)
                jsonObject["@" + attribute.Name.LocalName] = JsonValue.Create(attribute.Value);

            // Children are grouped by local name in first-seen order. The lookup returns a default
            // tuple whose list is null when the name is new.
            var childGroups = new System.Collections.Generic.List<System.ValueTuple<string, System.Collections.Generic.List<XElement>>>();
            foreach (var child in children)
            {
                var existing = childGroups.FirstOrDefault(g => g.Item1 == child.Name.LocalName);
                if (existing.Item2 == null)
                    childGroups.Add((child.Name.LocalName, new System.Collections.Generic.List<XElement> { child }));
                else
                    existing.Item2.Add(child);
            }

            foreach (var group in childGroups)
            {
                var name = group.Item1;
                var grouped = group.Item2;
                // A name seen once becomes a single value and a name seen more than once becomes
                // an array. So <r><a>1</a><b/><a>2</a></r> gives {"a":["1","2"],"b":""}, and a
                // lone child never becomes a one-item array.
                if (grouped.Count == 1)
                {
                    jsonObject[name] = ElementToJson(grouped[0]);
                }
                else
                {
                    var array = new JsonArray();
                    foreach (var child in grouped)
                        array.Add(ElementToJson(child));
                    jsonObject[name] = array;
                }
            }

            // Text beside attributes or children is kept under "#text" only when it is not
            // whitespace, which drops the indentation that PreserveWhitespace kept.
            if (!string.IsNullOrWhiteSpace(text))
                jsonObject["#text"] = JsonValue.Create(text);

            return jsonObject;
        }
    }
}
