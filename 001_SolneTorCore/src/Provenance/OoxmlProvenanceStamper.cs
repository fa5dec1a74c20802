/*
 * Writes provenance metadata into a Word, Excel or PowerPoint package and returns the updated
 * bytes. Stamp copies the input into a memory stream and opens it as the package kind chosen by
 * the template type. It then sets the core properties (creator, last modified by, created and
 * modified times) and replaces the custom properties with six string entries. The caller's array
 * is not modified, and an unknown type throws UnsupportedFileType.
 */
using System;
using System.Globalization;
using System.IO;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.CustomProperties;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.VariantTypes;
using SolneTor.Core.Envelope;

namespace SolneTor.Core.Provenance
{
    /// <summary>
    /// OOXML provenance stamper (.docx / .xlsx / .pptx).
    /// Sets core document properties + custom file properties holding the six provenance keys.
    /// </summary>
    public static class OoxmlProvenanceStamper
    {
        /// <summary>
        /// Format id written on every custom property this class adds.
        /// </summary>
        private const string CustomPropertyFormatId = "{" + "D5CDD505-2E9C-101B-9397-08002B2CF9AE" + "}";

        public static byte[] Stamp(byte[] content, string templateType, ProvenanceInfo info)
        {
            if (content == null) throw new SolneTorException(ErrorCodes.InvalidInput, nameof(content) + " must not be null");
            if (info == null) throw new SolneTorException(ErrorCodes.InvalidInput, nameof(info) + " must not be null");

            using var ms = new MemoryStream();
            ms.Write(content, 0, content.Length);
            ms.Position = 0;

            // The type is trimmed and lowercased before it is compared with the case constants;
            // null becomes empty instead of causing a NullReferenceException.
            var t = (templateType ?? string.Empty).Trim().ToLowerInvariant();
            switch (t)
            {
                case SolneTorOoxmlTypes.DocxTemplateType:
                {
                    using var doc = WordprocessingDocument.Open(ms, true);
                    StampCoreProperties(doc, info);
                    // An existing custom properties part is reused when present, otherwise a new
                    // one is added.
                    StampCustomProperties(doc.CustomFilePropertiesPart ?? doc.AddCustomFilePropertiesPart(), info);
                    break;
                }
                case SolneTorOoxmlTypes.XlsxTemplateType:
                {
                    using var doc = SpreadsheetDocument.Open(ms, true);
                    StampCoreProperties(doc, info);
                    StampCustomProperties(doc.CustomFilePropertiesPart ?? doc.AddCustomFilePropertiesPart(), info);
                    break;
                }
                case SolneTorOoxmlTypes.PptxTemplateType:
                {
                    using var doc = PresentationDocument.Open(ms, true);
                    StampCoreProperties(doc, info);
                    StampCustomProperties(doc.CustomFilePropertiesPart ?? doc.AddCustomFilePropertiesPart(), info);
                    break;
                }
                default:
                    throw new SolneTorException(ErrorCodes.UnsupportedFileType, $"Unsupported template type: {templateType}");
            }

            // Each case's using declaration disposes the document at the end of its block, which
            // saves the changes into ms before it is read here.
            return ms.ToArray();
        }

        private static void StampCoreProperties(OpenXmlPackage package, ProvenanceInfo info)
        {
            var props = package.PackageProperties;
            // The display name is preferred; when it is null the user id is recorded as creator
            // and last modifier.
            var creator = info.GeneratedByUserName ?? info.GeneratedByUserId;
            props.Creator = creator;
            props.LastModifiedBy = creator;
            props.Created = info.GeneratedUtc;
            props.Modified = info.GeneratedUtc;
        }

        private static void StampCustomProperties(CustomFilePropertiesPart customPart, ProvenanceInfo info)
        {
            var properties = customPart.Properties ?? (customPart.Properties = new Properties());
            // All existing custom properties are removed, not only earlier provenance keys.
            // Restamping a file therefore yields exactly six entries with ids 2 through 7 and no
            // duplicate ids.
            properties.RemoveAllChildren<CustomDocumentProperty>();

            // PropertyId values 0 and 1 are reserved; custom properties start at 2
            var propertyId = 2;
            // Order sets the ids: TemplateId gets 2, SolneTorVersion gets 7.
            AddStringProperty(customPart.Properties, ref propertyId, SolneTorProvenanceKeys.Ooxml.TemplateId, info.TemplateId);
            AddStringProperty(customPart.Properties, ref propertyId, SolneTorProvenanceKeys.Ooxml.TemplateName, info.TemplateName);
            AddStringProperty(customPart.Properties, ref propertyId, SolneTorProvenanceKeys.Ooxml.TemplateVersion, info.TemplateVersion);
            AddStringProperty(customPart.Properties, ref propertyId, SolneTorProvenanceKeys.Ooxml.GeneratedByUserId, info.GeneratedByUserId);
            AddStringProperty(customPart.Properties, ref propertyId, SolneTorProvenanceKeys.Ooxml.GeneratedUtc,
                info.GeneratedUtc.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture));
            AddStringProperty(customPart.Properties, ref propertyId, SolneTorProvenanceKeys.Ooxml.SolneTorVersion, info.SolneTorVersion);

            // Writes the rebuilt Properties element back into the custom part.
            customPart.Properties.Save();
        }

        private static void AddStringProperty(Properties properties, ref int propertyId, string name, string? value)
        {
            // The post-increment gives this property the current id and advances the shared
            // counter for the next call.
            var prop = new CustomDocumentProperty
            {
                FormatId = CustomPropertyFormatId,
                PropertyId = propertyId++,
                Name = name,
            };
            // Each value is stored as a wide string. A null value is written as an empty string
            // rather than omitted, so all six names are always present.
            prop.AppendChild(new VTLPWSTR { Text = value ?? string.Empty });
            properties.AppendChild(prop);
        }
    }
}
