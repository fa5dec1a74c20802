using System.Collections.Generic;
using System.Text;
using Microsoft.Xrm.Sdk;
using SolneTor.Core.Conversion;

namespace SolneTor.Plugins.Conversion
{
    // Runs the standard PDF conversion ladder for any byte source.
    //   1. Syncfusion DOCX → PDF.
    //   2. SolneTor.Render — in-house DOCX → PDF renderer.
    //   3. ExportPdfDocument.
    // The HTML path (ConvertHtmlToPdf) keeps its existing Syncfusion wrap.
    internal static class PdfConversionHelper
    {
        /// <summary>
        /// Same as passing PdfConformance.None: the full three-rung ladder.
        /// </summary>
        public static ConvertToPdfLadderResult ConvertToPdf(
            System.IServiceProvider serviceProvider,
            IOrganizationService service,
            byte[] sourceBytes)
        {
            return ConvertToPdf(serviceProvider, service, sourceBytes, PdfConformance.None);
        }

        // When conformance is not None, run a single-rung Syncfusion-only
        // ladder. The in-house renderer + ExportPdfDocument fall-through are
        // skipped because they cannot honor the requested conformance
        // level; falling through would produce a non-conformant PDF
        // claiming PDF/A or PDF/X.
        //
        // Conformance == None keeps existing behavior: same 3-rung
        // ladder, Syncfusion -> InHouseRender -> ExportPdfDocument.
        public static ConvertToPdfLadderResult ConvertToPdf(
            System.IServiceProvider serviceProvider,
            IOrganizationService service,
            byte[] sourceBytes,
            PdfConformance conformance)
        {
            List<ConversionRung> rungs;
            // Any requested conformance runs Syncfusion alone, so a failure there is final rather
            // than falling back to a non-conformant renderer.
            if (conformance != PdfConformance.None)
            {
                rungs = new List<ConversionRung> { SyncfusionRung.Build(service, conformance) };
            }
            else
            {
                // Order matters: rungs are tried first to last and the first success wins.
                rungs = new List<ConversionRung>
                {
                    SyncfusionRung.Build(service),
                    InHouseRenderRung.Build(),
                    ExportPdfDocumentRung.Build(service)
                };
            }
            return ConvertToPdfLadder.Execute(sourceBytes, rungs);
        }

        public static ConvertToPdfLadderResult ConvertHtmlToPdf(
            System.IServiceProvider serviceProvider,
            IOrganizationService service,
            string html)
        {
            // A null html becomes an empty byte array; the rung then reports a failure instead of
            // this method throwing.
            byte[] htmlBytes = Encoding.UTF8.GetBytes(html ?? string.Empty);
            // A single rung only, so there is no fallback for HTML sources.
            var rungs = new List<ConversionRung>
            {
                SyncfusionHtmlRung.Build(service)
            };
            return ConvertToPdfLadder.Execute(htmlBytes, rungs);
        }
    }
}
