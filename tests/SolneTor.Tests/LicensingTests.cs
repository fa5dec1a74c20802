using System.Security.Cryptography;
using System.Text;
using ClosedXML.Excel;
using DocumentFormat.OpenXml.Packaging;
using SolneTor.Core.Envelope;
using SolneTor.Core.Licensing;
using SolneTor.Core.Licensing.Internal;
using P = DocumentFormat.OpenXml.Presentation;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace SolneTor.Tests;

public class LicensingTests
{
    /// <summary>
    /// A fixed UTC clock keeps the issue and expiry checks repeatable; every key below is issued
    /// one day before it.
    /// </summary>
    private static readonly DateTime Now = new(2026, 6, 1, 12, 0, 0, DateTimeKind.Utc);
    private static readonly LicenseContext Context = new("org-1", "tenant-1", Now);
    /// <summary>
    /// One issuer key pair signs every test key, and Validate only accepts signatures that verify
    /// against the key passed in.
    /// </summary>
    private static readonly RSA Issuer = RSA.Create(2048);

    /// <summary>
    /// Builds a signed key string. The default scope id "ORG-1" differs from the context's "org-1"
    /// only in case, so the valid-key cases rely on org ids matching without regard to case. A null
    /// expiry gives a key with no end date.
    /// </summary>
    private static string Key(LicenseEdition edition, LicenseScope scope = LicenseScope.Org, string scopeId = "ORG-1",
        DateTime? expiry = null, RSA? signer = null)
    {
        var payload = LicenseKeyCodec.SerializePayload(new LicensePayload("k1", scope, scopeId, edition, Now.AddDays(-1), expiry));
        // PKCS#1 v1.5 over SHA-256 of the serialized payload bytes; verifying with any other hash
        // or padding turns every key into SignatureInvalid.
        var signature = (signer ?? Issuer).SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return LicenseKeyCodec.Encode(payload, signature);
    }

    [Fact]
    public void Validate_reports_each_reason_in_order()
    {
        // Validation stops at the first failing check, so each key here fails only the step under
        // test. A whitespace key counts as NoKey, not Malformed.
        Assert.Equal(LicenseValidationReason.NoKey, LicenseValidator.Validate(" ", Context, Issuer).Reason);
        Assert.Equal(LicenseValidationReason.Malformed, LicenseValidator.Validate("VDLIC1.abc", Context, Issuer).Reason);
        // With no issuer key the signature cannot be checked, and the result is SignatureInvalid
        // rather than a pass.
        Assert.Equal(LicenseValidationReason.SignatureInvalid, LicenseValidator.Validate(Key(LicenseEdition.Pro), Context).Reason);
        Assert.Equal(LicenseValidationReason.SignatureInvalid,
            LicenseValidator.Validate(Key(LicenseEdition.Pro, signer: RSA.Create(2048)), Context, Issuer).Reason);
        // Correctly signed, but the org id differs in more than case.
        Assert.Equal(LicenseValidationReason.ScopeMismatch, LicenseValidator.Validate(Key(LicenseEdition.Pro, scopeId: "org-2"), Context, Issuer).Reason);
        // Tenant scope with the matching tenant passes the scope check, so expiring one second
        // before the clock isolates Expired.
        Assert.Equal(LicenseValidationReason.Expired,
            LicenseValidator.Validate(Key(LicenseEdition.Pro, LicenseScope.Tenant, "tenant-1", Now.AddSeconds(-1)), Context, Issuer).Reason);

        var valid = LicenseValidator.Validate(Key(LicenseEdition.Pro, expiry: Now.AddDays(1)), Context, Issuer);
        Assert.True(valid.IsLicensed);
        Assert.False(valid.Entitlements.WatermarkRequired);
        Assert.Equal(LicenseEdition.Pro, valid.Entitlements.Edition);
        Assert.True(LicenseValidator.Validate(Key(LicenseEdition.TrialPreview), Context, Issuer).Entitlements.WatermarkRequired);
        // A null key still yields entitlements, with the watermark required.
        Assert.True(LicenseValidator.Validate(null, Context).Entitlements.WatermarkRequired);
    }

    [Fact]
    public void UtilityGate_admits_pro_and_trial_preview_only()
    {
        UtilityGate.RequireUtilityLicense(Key(LicenseEdition.Pro), Context, Issuer);
        UtilityGate.RequireUtilityLicense(Key(LicenseEdition.TrialPreview), Context, Issuer);

        // Standard validates as a licence but is not a utility edition; it and the empty key both
        // fail with the same error code.
        foreach (var key in new[] { Key(LicenseEdition.Standard), "" })
        {
            var ex = Assert.Throws<SolneTorException>(() => UtilityGate.RequireUtilityLicense(key, Context, Issuer));
            Assert.Equal(ErrorCodes.UtilityLicenseRequired, ex.Code);
        }
    }

    [Fact]
    public void Watermark_policies_mark_unlicensed_output_and_leave_licensed_output_alone()
    {
        var docx = Docx();
        // A Pro key returns the very same array; the trial edition gets a new, marked copy.
        Assert.Same(docx, LicenseGate.ApplyDocxWatermarkPolicy(docx, Key(LicenseEdition.Pro), Context, Issuer));
        Assert.NotSame(docx, LicenseGate.ApplyDocxWatermarkPolicy(docx, Key(LicenseEdition.TrialPreview), Context, Issuer));
        var marked = LicenseGate.ApplyDocxWatermarkPolicy(docx, null, Context);
        using (var doc = WordprocessingDocument.Open(new MemoryStream(marked), false))
        {
            Assert.Contains(doc.MainDocumentPart!.HeaderParts, h => h.Header!.InnerText.Contains("SOLNETOR TRIAL"));
        }

        var xlsx = Xlsx();
        // An empty key is treated like a null one and gets the trial mark.
        using (var book = new XLWorkbook(new MemoryStream(LicenseGate.ApplyXlsxWatermarkPolicy(xlsx, "", Context))))
        {
            Assert.Contains("SOLNETOR TRIAL", book.Worksheet(1).Cell(1, 1).GetString());
        }

        using (var deck = PresentationDocument.Open(new MemoryStream(LicenseGate.ApplyPptxWatermarkPolicy(Pptx(), null, Context)), false))
        {
            Assert.Contains("SOLNETOR TRIAL", deck.PresentationPart!.SlideParts.Single().Slide!.InnerText);
        }

        var pdf = PdfTests.Pdf(1);
        var markedPdf = LicenseGate.ApplyPdfWatermarkPolicy(pdf, null, Context);
        Assert.NotEqual(pdf, markedPdf);
        using var read = UglyToad.PdfPig.PdfDocument.Open(markedPdf);
        Assert.Contains("TRIAL", read.GetPage(1).Text, StringComparison.OrdinalIgnoreCase);
    }

    internal static byte[] Docx()
    {
        // The package writes its content when disposed, so ToArray must run after the using block
        // closes.
        var ms = new MemoryStream();
        using (var doc = WordprocessingDocument.Create(ms, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
        {
            doc.AddMainDocumentPart().Document = new W.Document(new W.Body(new W.Paragraph(new W.Run(new W.Text("Hello")))));
        }

        return ms.ToArray();
    }

    internal static byte[] Xlsx()
    {
        using var book = new XLWorkbook();
        book.AddWorksheet("Data").Cell(1, 1).Value = "Hello";
        var ms = new MemoryStream();
        book.SaveAs(ms);
        return ms.ToArray();
    }

    internal static byte[] Pptx()
    {
        var ms = new MemoryStream();
        using (var deck = PresentationDocument.Create(ms, DocumentFormat.OpenXml.PresentationDocumentType.Presentation))
        {
            var part = deck.AddPresentationPart();
            part.Presentation = new P.Presentation();
            var slide = part.AddNewPart<SlidePart>();
            slide.Slide = new P.Slide(new P.CommonSlideData(new P.ShapeTree()));
            // Slide ids start at 256, the lowest value PresentationML allows.
            part.Presentation.SlideIdList = new P.SlideIdList(new P.SlideId { Id = 256U, RelationshipId = part.GetIdOfPart(slide) });
        }

        return ms.ToArray();
    }
}
