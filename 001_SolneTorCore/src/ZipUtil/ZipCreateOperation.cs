using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using SolneTor.Core.Envelope;

namespace SolneTor.Core.ZipUtil
{
    /// <summary>
    /// Creates an in-memory ZIP archive from a list of <see cref="FileInput" /> entries, using the
    /// <c>zip.create</c> contract. Every entry is Deflate-compressed.
    /// </summary>
    public static class ZipCreateOperation
    {
        /// <summary>
        /// Builds a ZIP archive containing one entry per <paramref name="files" /> item, in the order
        /// given and using each item's <see cref="FileInput.FileName" /> as the entry path verbatim.
        /// </summary>
        /// <param name="files">The files to pack. Must contain at least one item.</param>
        /// <returns>The archive bytes and the number of entries written.</returns>
        /// <exception cref="SolneTorException">
        /// Thrown when <paramref name="files" /> is null or empty, or when any item is null or has a
        /// null/whitespace <see cref="FileInput.FileName" />.
        /// </exception>
        public static ZipCreateResult Execute(IReadOnlyList<FileInput> files)
        {
            // An empty list throws rather than producing an archive with no entries.
            if (files == null || files.Count == 0)
            {
                throw new SolneTorException(ErrorCodes.InvalidInput, SolneTorMessages.ZipCreateFilesRequired);
            }

            using (MemoryStream buffer = new MemoryStream())
            {
                // leaveOpen keeps the buffer usable after the archive is disposed. The buffer must
                // be read only after this block closes, once the central directory has been
                // written.
                using (ZipArchive archive = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
                {
                    foreach (FileInput file in files)
                    {
                        // Checked per item inside the loop, so a bad item after good ones still
                        // throws and no partial archive is returned.
                        if (file == null || string.IsNullOrWhiteSpace(file.FileName))
                        {
                            throw new SolneTorException(ErrorCodes.InvalidInput, SolneTorMessages.ZipCreateFileNameRequired);
                        }

                        // Entry paths are written verbatim. `a/b.txt` creates a folder path inside
                        // the archive.
                        ZipArchiveEntry entry = archive.CreateEntry(file.FileName, CompressionLevel.Optimal);
                        using (Stream entryStream = entry.Open())
                        {
                            entryStream.Write(file.Content, 0, file.Content.Length);
                        }
                    }
                }
                // Disposing the archive flushes the central directory into the MemoryStream even though
                // we pass leaveOpen, so the buffer is complete by the time we read it back out.

                return new ZipCreateResult(buffer.ToArray(), files.Count);
            }
        }
    }
}
