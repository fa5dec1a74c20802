/*
 * Immutable records carrying element-name options, defaulting to "root" and "item", and
 * single-string conversion results.
 */
namespace SolneTor.Core.DataShaping;

public sealed record XmlConversionOptions(
    string RootElementName = "root",
    string ArrayItemElementName = "item");

public sealed record JsonToXmlResult(string Xml);

public sealed record XmlToJsonResult(string Json);
