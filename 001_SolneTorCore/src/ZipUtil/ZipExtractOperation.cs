using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using SolneTor.Core.Envelope;

namespace SolneTor.Core.ZipUtil
{
    /// <summary>
    /// Extracts every file entry of a ZIP archive into the flat <c>outputs</c> array of a response,
    /// using the <c>zip.extract</c> contract. Directory entries are skipped.
    /// </summary>
    public static class ZipExtractOperation
    {
        /// <summary>
        /// Per-extension <c>contentType</c> hints for extracted entries. Matching is case-insensitive.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, string> ContentTypesByExtension =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                [SolneTorFormats.PdfExtension] = SolneTorFormats.PdfMediaType,
                [SolneTorFormats.DocxExtension] = SolneTorFormats.DocxMediaType,
                [SolneTorFormats.XlsxExtension] = SolneTorFormats.XlsxMediaType,
                [SolneTorFormats.XlsmExtension] = SolneTorFormats.XlsmMediaType,
                [SolneTorFormats.CsvExtension] = SolneTorFormats.CsvMediaType,
                [SolneTorFormats.TxtExtension] = SolneTorFormats.TextMediaType,
                [SolneTorFormats.JsonExtension] = SolneTorFormats.JsonMediaType,
                [SolneTorFormats.XmlExtension] = SolneTorFormats.XmlMediaType,
                [SolneTorFormats.HtmlExtension] = SolneTorFormats.HtmlMediaType,
                [SolneTorFormats.HtmExtension] = SolneTorFormats.HtmlMediaType
            };

        /// <summary>
        /// Reads <paramref name="input" /> as a ZIP archive and returns one <see cref="FileOutput" /> per
        /// file entry, in the archive's central-directory order. Directory entries are skipped.
        /// </summary>
        /// <param name="input">The archive bytes. <c>FileName</c> is ignored entirely.</param>
        /// <exception cref="SolneTorException">
        /// Thrown when <paramref name="input" /> is null, is not a readable ZIP archive, or yields zero
        /// file entries.
        /// </exception>
        public static IReadOnlyList<FileOutput> Execute(FileInput input)
        {
            if (input == null)
            {
                throw new SolneTorException(ErrorCodes.InvalidInput, SolneTorMessages.ZipExtractInputRequired);
            }

            // The stream wraps the input bytes without copying, and it is disposed after the
            // archive.
            using (MemoryStream stream = new MemoryStream(input.Content))
            {
                ZipArchive archive;
                try
                {
                    // The constructor reads the central directory, so truncated or non-ZIP bytes
                    // fail here. Any exception is reported as an invalid archive.
                    archive = new ZipArchive(stream, ZipArchiveMode.Read);
                }
                catch (Exception ex)
                {
                    throw new SolneTorException(ErrorCodes.ZipInvalidArchive, SolneTorMessages.ZipInvalid, ex);
                }

                List<FileOutput> outputs = new List<FileOutput>();
                // The archive is created outside a using block so its constructor can sit inside
                // the try. Ownership passes to this using once construction succeeds.
                using (archive)
                {
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        // Directory entries are skipped: no dedicated flag, just an empty file name.
                        if (string.IsNullOrEmpty(entry.Name))
                        {
                            // An entry whose full name ends in `/` has an empty Name.
                            continue;
                        }

                        // Entry data that is corrupt or packed with an unsupported method is an
                        // invalid archive too.
                        try
                        {
                            // Decompression happens while copying, so corrupt data surfaces inside
                            // this try. Exceptions other than the two listed propagate unchanged.
                            using (Stream entryStream = entry.Open())
                            using (MemoryStream bytes = new MemoryStream())
                            {
                                entryStream.CopyTo(bytes);
                                // FullName keeps the folder part, so `docs/a.pdf` stays distinct
                                // from `a.pdf` in the flat output list.
                                outputs.Add(new FileOutput(entry.FullName, bytes.ToArray(), ContentTypeFor(entry.FullName)));
                            }
                        }
                        catch (Exception ex) when (ex is InvalidDataException or NotSupportedException)
                        {
                            throw new SolneTorException(ErrorCodes.ZipInvalidArchive, SolneTorMessages.ZipInvalid, ex);
                        }
                    }
                }

                // An archive holding only directory entries, or no entries at all, is rejected
                // here.
                if (outputs.Count == 0)
                {
                    throw new SolneTorException(ErrorCodes.ZipInvalidArchive, SolneTorMessages.ZipNoFiles);
                }

                return outputs;
            }
        }

        /// <summary>
        /// Resolves the <c>contentType</c> hint for an extracted entry from its extension, falling back
        /// to <see cref="SolneTorFormats.OctetStreamMediaType" /> for anything unrecognized.
        /// </summary>
        private static string ContentTypeFor(string fileName)
        {
            // The extension includes its leading dot and only the last one counts. `report.tar.gz`
            // looks up `.gz`, and an unlisted extension gets octet-stream.
            string extension = Path.GetExtension(fileName);
            return extension != null && ContentTypesByExtension.TryGetValue(extension, out string contentType)
                ? contentType
                : SolneTorFormats.OctetStreamMediaType;
        }
    }
}
