using System.Security.Cryptography;
using System.Text;
using SolneTor.Core.Envelope;

namespace SolneTor.Core.TextUtils;

/// <summary>Hashes the UTF-8 bytes of a text, or signs them with an HMAC when a key is given.</summary>
public static class HashTextOperation
{
    /// <summary>
    /// Returns the digest as lower-case hex. Algorithm is md5, sha1, sha256, sha384 or sha512
    /// (case and hyphens ignored; sha256 when absent); an "hmac" prefix, or an HmacKey, selects the
    /// HMAC of that algorithm, which needs a non-empty key.
    /// </summary>
    public static HashTextResult Execute(string input, HashTextOptions? options)
    {
        var name = string.IsNullOrWhiteSpace(options?.Algorithm)
            ? "sha256"
            : options!.Algorithm.Trim().ToLowerInvariant().Replace("-", string.Empty);
        var hmac = name.StartsWith("hmac", StringComparison.Ordinal) || options?.HmacKey != null;
        if (name.StartsWith("hmac", StringComparison.Ordinal))
            name = name.Substring(4);

        var data = Encoding.UTF8.GetBytes(input ?? string.Empty);
        // The algorithm is checked before the key, so an unknown name is reported as such even
        // when no key was sent.
        if (name is not ("md5" or "sha1" or "sha256" or "sha384" or "sha512"))
            throw new SolneTorException(ErrorCodes.TextUnsupportedHashAlgorithm,
                $"Hash algorithm '{options?.Algorithm}' not supported (valid: md5, sha1, sha256, sha384, sha512, optionally prefixed with hmac-).");

        if (!hmac)
        {
            return new HashTextResult(Convert.ToHexStringLower(name switch
            {
                "md5" => MD5.HashData(data),
                "sha1" => SHA1.HashData(data),
                "sha256" => SHA256.HashData(data),
                "sha384" => SHA384.HashData(data),
                _ => SHA512.HashData(data),
            }));
        }

        if (string.IsNullOrEmpty(options?.HmacKey))
            throw new SolneTorException(ErrorCodes.TextHmacKeyMissing, "An HMAC needs a non-empty 'hmacKey'.");

        var key = Encoding.UTF8.GetBytes(options.HmacKey);
        return new HashTextResult(Convert.ToHexStringLower(name switch
        {
            "md5" => HMACMD5.HashData(key, data),
            "sha1" => HMACSHA1.HashData(key, data),
            "sha256" => HMACSHA256.HashData(key, data),
            "sha384" => HMACSHA384.HashData(key, data),
            _ => HMACSHA512.HashData(key, data),
        }));
    }
}
