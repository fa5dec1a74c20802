/*
 * Delegate signature: content bytes and an Open XML part type in, a string out.
 */
namespace SolneTor.Core.Templating.Internal
{
    internal delegate string AddImagePart(byte[] content, DocumentFormat.OpenXml.Packaging.PartTypeInfo partType);
}
