/*
 * Merges two or more Word documents into one byte array. The first document is copied into a
 * memory stream and opened for editing, then each later document is opened read-only and its
 * numbering definitions, styles and images are imported into that base. Its body elements are then
 * cloned and inserted before the base's last body-level section properties. Numbering ids and
 * image relationship ids get fresh values in the base, and the returned old-to-new maps rewrite
 * references inside the cloned content. The bytes are read only after the base document is
 * disposed, which writes the package back into the stream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using SolneTor.Core.Envelope;
using DocRun = DocumentFormat.OpenXml.Wordprocessing.Run;

namespace SolneTor.Core.DocxUtils
{
    /// <summary>
    /// Merge multiple .docx files into one via body-element insertion.
    /// </summary>
    /// <remarks>
    /// Each subsequent document's body elements (except its own body-level
    /// SectionProperties) are inserted into the first document before its
    /// final SectionProperties (so the base document's page setup is preserved).
    ///
    /// Optional page break between merged docs via options.PageBreakBetween,
    /// which inserts a page break paragraph before each subsequent document.
    /// </remarks>
    public static class DocxMergeOperation
    {
        /// <summary>
        /// Merges the documents in order into a copy of the first one.
        /// </summary>
        public static DocxMergeResult Execute(
            IReadOnlyList<FileInput> documents, DocxMergeOptions? options = null)
        {
            // A null list or one with fewer than two documents is rejected with a typed error.
            if (documents == null || documents.Count < 2)
            {
                throw new SolneTorException(ErrorCodes.DocxMergeTooFewDocuments,
                    "merge requires at least 2 documents.");
            }
            // With no options given, page breaks between documents are on by default.
            options ??= new DocxMergeOptions(PageBreakBetween: true);

            // An empty MemoryStream can grow as the edited package is rewritten, which a stream
            // built directly over the byte array cannot.
            using var ms = new MemoryStream();

            ms.Write(documents[0].Content, 0, documents[0].Content.Length);
            // Rewind so the package is read from the start of the copied bytes.
            ms.Position = 0;

            using (var baseDoc = OpenOrThrow(ms, documents[0].FileName, editable: true))
            {
                var baseMainPart = baseDoc.MainDocumentPart!;
                var baseBody = baseMainPart.Document!.Body!;

                for (int i = 1; i < documents.Count; i++)
                {
                    using var srcStream = new MemoryStream(documents[i].Content);
                    using var srcDoc = OpenOrThrow(srcStream, documents[i].FileName, editable: false);
                    var srcMainPart = srcDoc.MainDocumentPart!;
                    var srcBody = srcMainPart.Document!.Body!;

                    // Numbering must be merged before styles, because MergeStyles uses the numId
                    // map to rewrite list references inside copied styles.
                    var numIdMap = MergeNumbering(baseMainPart, srcMainPart);
                    MergeStyles(baseMainPart, srcMainPart, numIdMap);
                    var relIdMap = MergeImages(baseMainPart, srcMainPart);

                    // Looked up again for each source document. It stays the same element because
                    // content is inserted before it, and it is null when the base has none, in
                    // which case elements are appended.
                    var anchorSectPr = baseBody.Elements<SectionProperties>().LastOrDefault();

                    // The break is added only when the base body already holds a paragraph or
                    // table, so an empty base does not start with a blank page.
                    if (options.PageBreakBetween &&
                        baseBody.ChildElements.Any(c => c is Paragraph or Table))
                    {
                        InsertBodyElement(baseBody, anchorSectPr, BuildPageBreakParagraph());
                    }

                    // The list is a snapshot, and the source's own section properties are skipped
                    // so the base document's page setup governs the result.
                    foreach (var child in srcBody.ChildElements.ToList())
                    {
                        if (child is SectionProperties)
                        {
                            continue;
                        }

                        // A deep clone is needed because the original still belongs to the source
                        // tree and cannot be attached to a second parent.
                        var clone = child.CloneNode(true);
                        RemapNumbering(clone, numIdMap);
                        RemapImageRelIds(clone, relIdMap);
                        InsertBodyElement(baseBody, anchorSectPr, clone);
                    }
                }

                // Writes the edited main document DOM into the package before disposal flushes the
                // package to the stream.
                baseMainPart.Document!.Save();
            }
            // Runs after the using block so the stream holds the fully saved package.
            return new DocxMergeResult(ms.ToArray());
        }

        private static void InsertBodyElement(
            Body baseBody, SectionProperties? anchor, OpenXmlElement element)
        {
            // Inserting before the anchor keeps the section properties as the body's last child.
            if (anchor != null)
            {
                baseBody.InsertBefore(element, anchor);
            }
            else
            {
                baseBody.Append(element);
            }
        }

        private static WordprocessingDocument OpenOrThrow(
            Stream stream, string fileName, bool editable)
        {
            WordprocessingDocument doc;
            try
            {
                // Any failure to open the package is rethrown as an invalid-document error naming
                // the file, with the original exception kept as the inner one.
                doc = WordprocessingDocument.Open(stream, editable);
            }
            catch (Exception ex)
            {
                throw new SolneTorException(
                    ErrorCodes.DocxInvalidDocument,
                    $"failed to open '{fileName}': {ex.Message}",
                    ex);
            }

            // Callers rely on this check when they use the null-forgiving operator on
            // MainDocumentPart, Document and Body.
            if (doc.MainDocumentPart?.Document?.Body == null)
            {
                throw new SolneTorException(
                    ErrorCodes.DocxInvalidDocument,
                    $"'{fileName}' has no body element.");
            }
            return doc;
        }

        private static Paragraph BuildPageBreakParagraph()
        {
            return new Paragraph(
                new DocRun(
                    new Break { Type = BreakValues.Page }));
        }

        // -------------------------------------------------------------
        // Numbering merge
        // -------------------------------------------------------------
        private static Dictionary<int, int> MergeNumbering(
            MainDocumentPart basePart, MainDocumentPart srcPart)
        {
            // Maps each source numId to its new base numId, and stays empty when the source has no
            // numbering.
            var numIdMap = new Dictionary<int, int>();
            var srcNumberingPart = srcPart.NumberingDefinitionsPart;
            if (srcNumberingPart?.Numbering == null)
            {
                return numIdMap;
            }

            var baseNumberingPart = basePart.NumberingDefinitionsPart
                ?? basePart.AddNewPart<NumberingDefinitionsPart>();
            // A numbering part can exist without a root element, so one is created.
            if (baseNumberingPart.Numbering == null)
            {
                baseNumberingPart.Numbering = new Numbering();
            }
            var baseNumbering = baseNumberingPart.Numbering;

            // The next abstract id is the base maximum plus one, or 0 when there are none. For
            // example, base ids 0 and 3 give 4, and a missing id counts as 0.
            int nextAbstract = baseNumbering.Elements<AbstractNum>()
                .Select(a => a.AbstractNumberId?.Value ?? 0)
                .DefaultIfEmpty(-1).Max() + 1;
            // The next numId is the base maximum plus one, or 1 when the base has no instances.
            // For example, numIds 1 and 2 give 3.
            int nextNumId = baseNumbering.Elements<NumberingInstance>()
                .Select(n => n.NumberID?.Value ?? 0)
                .DefaultIfEmpty(0).Max() + 1;

            var abstractMap = new Dictionary<int, int>();
            // Every source abstract definition is copied under a fresh id, even when an identical
            // one already exists in the base.
            foreach (var srcAbs in srcNumberingPart.Numbering.Elements<AbstractNum>())
            {
                int oldAbsId = srcAbs.AbstractNumberId?.Value ?? 0;
                int newAbsId = nextAbstract++;
                abstractMap[oldAbsId] = newAbsId;

                var clone = (AbstractNum)srcAbs.CloneNode(true);
                clone.AbstractNumberId = newAbsId;
                // The schema puts every abstract definition before the first numbering instance.
                var firstInstance = baseNumbering.GetFirstChild<NumberingInstance>();
                if (firstInstance != null)
                {
                    baseNumbering.InsertBefore(clone, firstInstance);
                }
                else
                {
                    baseNumbering.Append(clone);
                }
            }

            // Instances are appended after the abstract definitions, each with a fresh numId
            // pointing at its remapped abstract definition.
            foreach (var srcNum in srcNumberingPart.Numbering.Elements<NumberingInstance>())
            {
                int oldNumId = srcNum.NumberID?.Value ?? 0;
                int refAbs = srcNum.Elements<AbstractNumId>().FirstOrDefault()?.Val?.Value ?? 0;
                // An instance whose abstract reference is not in the map is neither copied nor
                // added to numIdMap, so paragraphs using it keep their old id.
                if (!abstractMap.TryGetValue(refAbs, out int newAbsRef))
                {
                    continue;
                }

                int newNumId = nextNumId++;
                numIdMap[oldNumId] = newNumId;

                var clone = (NumberingInstance)srcNum.CloneNode(true);
                clone.NumberID = newNumId;
                clone.Elements<AbstractNumId>().First().Val = (Int32Value)newAbsRef;
                baseNumbering.Append(clone);
            }

            baseNumbering.Save();
            return numIdMap;
        }

        private static void RemapNumbering(
            OpenXmlElement root, Dictionary<int, int> numIdMap)
        {
            // Nothing to rewrite when the source brought no numbering instances.
            if (numIdMap.Count == 0)
            {
                return;
            }
            foreach (var np in root.Descendants<NumberingProperties>().ToList())
            {
                // Only the first NumberingId of each numbering-properties element is checked. A
                // value with no map entry is left as it is.
                var nid = np.Elements<NumberingId>().FirstOrDefault();
                if (nid?.Val?.Value == null)
                {
                    continue;
                }
                if (numIdMap.TryGetValue(nid.Val.Value, out int newId))
                {
                    nid.Val = newId;
                }
            }
        }

        // -------------------------------------------------------------
        // Styles merge — append unknown styles
        // -------------------------------------------------------------
        private static void MergeStyles(
            MainDocumentPart basePart, MainDocumentPart srcPart, Dictionary<int, int> numIdMap)
        {
            var srcStylesPart = srcPart.StyleDefinitionsPart;
            if (srcStylesPart?.Styles == null)
            {
                return;
            }

            var baseStylesPart = basePart.StyleDefinitionsPart;
            if (baseStylesPart == null)
            {
                baseStylesPart = basePart.AddNewPart<StyleDefinitionsPart>();
                baseStylesPart.Styles = new Styles();
            }
            var baseStyles = baseStylesPart.Styles!;

            // Style ids already in the base. HashSet.Add returns false for a known id, so the base
            // definition wins and later duplicates from the same source are dropped too.
            var existingIds = new HashSet<string>(
                baseStyles.Elements<Style>()
                    .Select(s => s.StyleId?.Value)
                    .Where(id => id != null)!);

            foreach (var srcStyle in srcStylesPart.Styles.Elements<Style>())
            {
                string? id = srcStyle.StyleId?.Value;
                // Styles without an id are skipped. Content using a duplicate id takes on the base
                // document's formatting for that style.
                if (id == null || !existingIds.Add(id))
                {
                    continue;
                }
                // A style's own list reference follows its list to the new id.
                var clone = (Style)srcStyle.CloneNode(true);
                RemapNumbering(clone, numIdMap);
                baseStyles.Append(clone);
            }
            baseStyles.Save();
        }

        // -------------------------------------------------------------
        // Images — copy and return rel-id mapping
        // -------------------------------------------------------------
        private static Dictionary<string, string> MergeImages(
            MainDocumentPart basePart, MainDocumentPart srcPart)
        {
            var relIdMap = new Dictionary<string, string>();
            // Each image part related to the source main part is copied into a new base image part
            // with the same content type, and the new part gets its own relationship id.
            foreach (var imagePart in srcPart.ImageParts)
            {
                string oldId = srcPart.GetIdOfPart(imagePart);
                var newImagePart = basePart.AddImagePart(imagePart.ContentType);
                // FeedData copies the source image bytes into the new part.
                using (var st = imagePart.GetStream(FileMode.Open, FileAccess.Read))
                {
                    newImagePart.FeedData(st);
                }
                string newId = basePart.GetIdOfPart(newImagePart);
                relIdMap[oldId] = newId;
            }
            return relIdMap;
        }

        private static void RemapImageRelIds(
            OpenXmlElement root, Dictionary<string, string> relIdMap)
        {
            if (relIdMap.Count == 0)
            {
                return;
            }
            // Only the Embed reference of each drawing blip is rewritten, and ids missing from the
            // map stay unchanged.
            foreach (var blip in root.Descendants<DocumentFormat.OpenXml.Drawing.Blip>())
            {
                string? oldId = blip.Embed?.Value;
                if (oldId != null && relIdMap.TryGetValue(oldId, out string? newId))
                {
                    blip.Embed = newId;
                }
            }
        }
    }
}
