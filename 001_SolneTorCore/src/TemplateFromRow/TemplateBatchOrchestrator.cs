using System;
using System.Collections.Generic;
using System.Linq;
using SolneTor.Core.Envelope;
using SolneTor.Core.Pdf;
using SolneTor.Core.ZipUtil;

namespace SolneTor.Core.TemplateFromRow;

/// <summary>Result of a batch render.</summary>
public sealed record TemplateBatchResult(
    byte[] Content,
    string ContentType,
    string OutFileName,
    int DocumentCount,
    IReadOnlyList<string> FileNames,
    int? PageCount);

/// <summary>
/// The batch fan-out loop. Renders the same template for an explicit list of rows and enforces the batch-size guard, the
/// wall-clock time budget and the row→document file-name dedup. It then builds the merged-PDF or ZIP package. The per-row render
/// and the elapsed-time source are passed in as delegates, so the orchestration can be unit-tested on its own.
/// </summary>
public static class TemplateBatchOrchestrator
{
    /// <summary>The "no silent truncation" guard — batch size must be 1..maxBatchSize.</summary>
    public static void ValidateBatchSize(int rowCount, int maxBatchSize)
    {
        if (rowCount == 0)
            throw new SolneTorException("VALIDATION_ERROR", "Batch rowIds is empty.");
        // Exactly maxBatchSize rows is allowed; above it the whole request fails instead of
        // rendering a prefix.
        if (rowCount > maxBatchSize)
            throw new SolneTorException(
                "BATCH_TOO_LARGE",
                $"Batch size {rowCount} exceeds the {maxBatchSize}-row maximum. No silent truncation; split the request.");
    }

    public static TemplateBatchResult Execute(
        IReadOnlyList<Guid> rowIds,
        Func<Guid, int, TemplateBatchDocument> renderRow,
        Func<TimeSpan> elapsedSince,
        TimeSpan timeBudget,
        int maxBatchSize,
        string? batchOutput,
        string templateName,
        Func<byte[], byte[]>? stampMergedPdf = null)
    {
        if (rowIds is null) throw new ArgumentNullException(nameof(rowIds));
        // Size is checked before any render, so an oversized batch costs no rendering.
        ValidateBatchSize(rowIds.Count, maxBatchSize);

        // Fan out one render per row, stopping once the time budget is used up. The per-row callback returns the rendered
        // document and its file name.
        var documents = new List<TemplateBatchDocument>(rowIds.Count);
        for (var index = 0; index < rowIds.Count; index++)
        {
            // Checked before each row, so a render already started is never cut short and the last
            // row may finish past the budget. A budget already spent stops the batch before row 0,
            // with nothing rendered.
            if (elapsedSince() >= timeBudget)
                throw new SolneTorException(
                    "BATCH_TIME_BUDGET_EXCEEDED",
                    $"Batch rendering was stopped after {documents.Count}/{rowIds.Count} rows ({timeBudget.TotalSeconds:0}s); " +
                    "reduce the batch size or split the request.");

            documents.Add(renderRow(rowIds[index], index));
        }

        // Dedup row→document file collisions before the strategy assembles the package.
        var deduped = TemplateBatchFileNaming.Deduplicate(documents.Select(d => d.FileName).ToList());
        // Zip pairs by position and stops at the shorter list, so the deduplicated names must come
        // back one per document, in input order.
        var named = documents.Zip(deduped, (doc, name) => doc with { FileName = name }).ToList();

        // A null or blank choice means ZIP; other values are trimmed and lower-cased before
        // matching.
        var requested = NormalizeBatchOutput(batchOutput);
        return requested switch
        {
            BatchOutputModes.MergedPdf => BuildPdf(named, templateName, stampMergedPdf),
            BatchOutputModes.Zip => BuildZip(named, templateName),
            _ => throw new SolneTorException("VALIDATION_ERROR", "Unsupported batch output '" + requested + "'; valid values are: zip, pdf."),
        };
    }

    private static string NormalizeBatchOutput(string? batchOutput) =>
        string.IsNullOrWhiteSpace(batchOutput) ? BatchOutputModes.Zip : batchOutput.Trim().ToLowerInvariant();

    private static TemplateBatchResult BuildZip(IReadOnlyList<TemplateBatchDocument> documents, string templateName)
    {
        var zip = ZipCreateOperation.Execute(documents.Select(d => new FileInput(d.FileName, d.Content)).ToList());
        // A ZIP has no page count, so it is null here.
        return new TemplateBatchResult(
            zip.Content,
            SolneTorFormats.ZipMediaType,
            TemplateBatchFileNaming.Sanitize(templateName) + ".zip",
            documents.Count,
            documents.Select(d => d.FileName).ToList(),
            null);
    }

    private static TemplateBatchResult BuildPdf(
        IReadOnlyList<TemplateBatchDocument> documents,
        string templateName,
        Func<byte[], byte[]>? stampMergedPdf)
    {
        // Merge the rendered per-row documents.
        var merge = PdfMergeOperation.Execute(documents.Select(d => new FileInput(d.FileName, d.Content)).ToList());

        // Optional PDF-conformance stamping; the merged bytes are used when it yields nothing.
        var content = stampMergedPdf is not null ? stampMergedPdf(merge.Content) : merge.Content;
        // A stamper that returns null falls back to the unstamped merged bytes; the page count
        // always comes from the merge.
        content ??= merge.Content;
        return new TemplateBatchResult(
            content,
            SolneTorFormats.PdfMediaType,
            TemplateBatchFileNaming.Sanitize(templateName) + ".pdf",
            documents.Count,
            documents.Select(d => d.FileName).ToList(),
            merge.PageCount);
    }
}
