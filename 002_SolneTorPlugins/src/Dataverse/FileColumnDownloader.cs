/*
 * Downloads a file column's content in blocks. An initialize call yields a continuation token and
 * the total size, then block requests of up to 4 MB each are appended to an in-memory stream until
 * that size is covered. A failure to start the download, or a download with no bytes, becomes
 * FileDownloadFailed.
 */
using System;
using System.IO;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using SolneTor.Core.Envelope;

namespace SolneTor.Plugins.Dataverse
{
    /// <summary>
    /// Downloads the raw bytes of a <c>File</c>-type column on a Dataverse row
    /// using the standard three-step handshake: Initialize → repeated
    /// DownloadBlock until done → assemble in memory.
    /// </summary>
    internal static class FileColumnDownloader
    {
        private const int BlockSize = 4 * 1024 * 1024;

        public static byte[] Download(
            IOrganizationService service,
            string entityLogicalName,
            Guid entityId,
            string fileColumnLogicalName)
        {
            InitializeFileBlocksDownloadResponse initResponse;
            try
            {
                var initRequest = new InitializeFileBlocksDownloadRequest
                {
                    Target = new EntityReference(entityLogicalName, entityId),
                    FileAttributeName = fileColumnLogicalName
                };
                initResponse = (InitializeFileBlocksDownloadResponse)service.Execute(initRequest);
            }
            catch (Exception ex)
            {
                throw new SolneTorException(
                    ErrorCodes.FileDownloadFailed,
                    $"Could not start download of '{fileColumnLogicalName}'. {ex.Message}",
                    ex);
            }

            var token = initResponse.FileContinuationToken;
            var totalSize = initResponse.FileSizeInBytes;

            using var output = new MemoryStream();
            long offset = 0;
            while (offset < totalSize)
            {
                var remaining = totalSize - offset;
                // Each block is 4 MB except the last, e.g. a 10 MB file is read as 4, 4 and 2 MB;
                // the int cast cannot overflow because Min never exceeds BlockSize.
                var blockLength = (int)Math.Min(BlockSize, remaining);

                var blockRequest = new DownloadBlockRequest
                {
                    FileContinuationToken = token,
                    Offset = offset,
                    BlockLength = blockLength
                };

                // Block request errors are not wrapped here and reach the caller as the service's
                // own exception.
                var blockResponse = (DownloadBlockResponse)service.Execute(blockRequest);
                output.Write(blockResponse.Data, 0, blockResponse.Data.Length);
                // The offset advances by the requested length, not by the number of bytes
                // returned.
                offset += blockLength;
            }

            // A zero-size file never enters the loop, so it ends here as FileDownloadFailed
            // instead of returning an empty array.
            if (output.Length == 0)
                throw new SolneTorException(
                    ErrorCodes.FileDownloadFailed,
                    $"File column '{fileColumnLogicalName}' had no content.");

            return output.ToArray();
        }
    }
}
