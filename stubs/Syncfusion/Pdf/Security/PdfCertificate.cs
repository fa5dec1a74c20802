// Stand-in for Syncfusion.Pdf.Security's PdfCertificate: reads a PKCS#12 (PFX) stream with
// X509CertificateLoader.LoadPkcs12; a bad file or password throws CryptographicException. The
// certificate must carry its private key for signing.
using System.Security.Cryptography.X509Certificates;

namespace Syncfusion.Pdf.Security;

public sealed class PdfCertificate
{
    public PdfCertificate(Stream stream, string password)
    {
        ArgumentNullException.ThrowIfNull(stream);
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        Certificate = X509CertificateLoader.LoadPkcs12(buffer.ToArray(), password, X509KeyStorageFlags.Exportable);
    }

    internal X509Certificate2 Certificate { get; }
}
