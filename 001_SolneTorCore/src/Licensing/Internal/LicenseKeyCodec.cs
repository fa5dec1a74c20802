/*
 * Builds and parses license key strings made of a fixed prefix, a payload segment and a signature
 * segment, joined by dots and written in unpadded base64url. The payload is the JSON form of a
 * LicensePayload, produced by SerializePayload and read back by TryDeserializePayload. Encode and
 * TryDecode only join and split the byte segments; the signature is supplied and consumed by the
 * caller and is not checked here. Parsing methods report bad input by returning false or null
 * instead of throwing.
 */
using System;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SolneTor.Core.Licensing.Internal
{
    internal static class LicenseKeyCodec
    {
        public const string Prefix = "VDLIC1";
        private const string InstantFormat = "yyyy-MM-ddTHH:mm:ss.fffZ";

        /// <summary>
        /// Never means a missing expiry is still written, as "expiryUtc":null; with no naming
        /// policy the JSON keys are the DTO property names exactly.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        };

        public static byte[] SerializePayload(LicensePayload payload)
        {
            if (payload == null)
            {
                throw new ArgumentNullException("payload");
            }

            // Scope and edition are lowercased enum names, which must match the literals in
            // TryParseScope and TryParseEdition, so Edition.TrialPreview becomes "trialpreview".
            var dto = new PayloadDto
            {
                kid = payload.Kid ?? string.Empty,
                scope = payload.Scope.ToString().ToLowerInvariant(),
                scopeId = payload.ScopeId ?? string.Empty,
                edition = payload.Edition.ToString().ToLowerInvariant(),
                issuedUtc = FormatInstant(payload.IssuedUtc),
                expiryUtc = payload.ExpiryUtc.HasValue ? FormatInstant(payload.ExpiryUtc.Value) : null,
            };
            return JsonSerializer.SerializeToUtf8Bytes(dto, JsonOptions);
        }

        public static LicensePayload TryDeserializePayload(byte[] payloadBytes)
        {
            if (payloadBytes == null || payloadBytes.Length == 0)
            {
                return null;
            }

            try
            {
                var dto = JsonSerializer.Deserialize<PayloadDto>(payloadBytes, JsonOptions);
                if (dto == null)
                {
                    return null;
                }

                LicenseScope scope;
                LicenseEdition edition;
                // Matching is exact and case-sensitive, so "Pro" or "ORG" fails the whole payload.
                if (!TryParseScope(dto.scope, out scope) || !TryParseEdition(dto.edition, out edition))
                {
                    return null;
                }

                // Keys absent from the JSON keep the DTO's empty defaults and are rejected here.
                if (string.IsNullOrEmpty(dto.scopeId) || string.IsNullOrEmpty(dto.kid))
                {
                    return null;
                }

                DateTime issued;
                if (!TryParseInstant(dto.issuedUtc, out issued))
                {
                    return null;
                }

                DateTime? expiry = null;
                // A null or empty expiry means the license has no expiry; any other text must
                // parse or the payload is rejected.
                if (!string.IsNullOrEmpty(dto.expiryUtc))
                {
                    DateTime parsed;
                    if (!TryParseInstant(dto.expiryUtc, out parsed))
                    {
                        return null;
                    }

                    expiry = parsed;
                }

                return new LicensePayload(dto.kid, scope, dto.scopeId, edition, issued, expiry);
            }
            catch (JsonException)
            {
                return null;
            }
        }

        public static string Encode(byte[] payloadBytes, byte[] signature)
        {
            if (payloadBytes == null)
            {
                throw new ArgumentNullException("payloadBytes");
            }

            if (signature == null)
            {
                throw new ArgumentNullException("signature");
            }

            // Padding is stripped, so a 3-byte payload becomes exactly 4 characters and a 1-byte
            // signature becomes 2.
            return Prefix + "." + Base64UrlEncode(payloadBytes) + "." + Base64UrlEncode(signature);
        }

        public static bool TryDecode(string key, out byte[] payloadBytes, out byte[] signature)
        {
            // Outputs start empty, but if the payload segment decodes and the signature does not,
            // payloadBytes keeps the decoded payload, so only the return value tells success.
            payloadBytes = Array.Empty<byte>();
            signature = Array.Empty<byte>();

            if (string.IsNullOrEmpty(key))
            {
                return false;
            }

            // Exactly three segments are required, so an extra dot anywhere makes the key invalid;
            // the prefix comparison is ordinal and case-sensitive.
            string[] segments = key.Split('.');
            if (segments.Length != 3 || !string.Equals(segments[0], Prefix, StringComparison.Ordinal))
            {
                return false;
            }

            if (!TryBase64UrlDecode(segments[1], out payloadBytes) ||
                !TryBase64UrlDecode(segments[2], out signature))
            {
                return false;
            }

            // Guards against segments that decode successfully to zero bytes.
            return payloadBytes.Length > 0 && signature.Length > 0;
        }

        private static bool TryParseScope(string value, out LicenseScope scope)
        {
            switch (value)
            {
                case "org":
                    scope = LicenseScope.Org;
                    return true;
                case "tenant":
                    scope = LicenseScope.Tenant;
                    return true;
                default:
                    // The out value must be assigned on every path; it is meaningless when false
                    // is returned.
                    scope = LicenseScope.Org;
                    return false;
            }
        }

        private static bool TryParseEdition(string value, out LicenseEdition edition)
        {
            switch (value)
            {
                case "standard":
                    edition = LicenseEdition.Standard;
                    return true;
                case "pro":
                    edition = LicenseEdition.Pro;
                    return true;
                case "trialpreview":
                    edition = LicenseEdition.TrialPreview;
                    return true;
                default:
                    edition = LicenseEdition.Standard;
                    return false;
            }
        }

        private static string FormatInstant(DateTime value)
        {
            // Converts to UTC before formatting, so a Local or Unspecified value is shifted; only
            // milliseconds are kept, so 12:00:00.1234567 is written as 12:00:00.123 and a round
            // trip truncates.
            return value.ToUniversalTime().ToString(InstantFormat, CultureInfo.InvariantCulture);
        }

        private static bool TryParseInstant(string value, out DateTime result)
        {
            // The text must match the format exactly, and the style flags make the result's Kind
            // Utc.
            return DateTime.TryParseExact(
                value,
                InstantFormat,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out result);
        }

        private static string Base64UrlEncode(byte[] bytes)
        {
            string standard = Convert.ToBase64String(bytes);
            var sb = new StringBuilder(standard.Length);
            foreach (char c in standard)
            {
                // Maps the standard alphabet to the URL-safe one and drops '=' padding, so
                // decoding must restore it.
                switch (c)
                {
                    case '+':
                        sb.Append('-');
                        break;
                    case '/':
                        sb.Append('_');
                        break;
                    case '=':
                        break;
                    default:
                        sb.Append(c);
                        break;
                }
            }

            return sb.ToString();
        }

        private static bool TryBase64UrlDecode(string value, out byte[] bytes)
        {
            bytes = Array.Empty<byte>();
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }

            var sb = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                switch (c)
                {
                    case '-':
                        sb.Append('+');
                        break;
                    case '_':
                        sb.Append('/');
                        break;
                    default:
                        sb.Append(c);
                        break;
                }
            }

            string standard = sb.ToString();
            // Base64 lengths with remainder 1 modulo 4 cannot encode whole bytes, so they are
            // rejected before padding.
            int mod = standard.Length % 4;
            if (mod == 1)
            {
                return false;
            }

            if (mod != 0)
            {
                // Example: a 6-character segment has remainder 2 and gains "==", and a 7-character
                // one gains "=".
                standard += new string('=', 4 - mod);
            }

            try
            {
                // Characters outside the base64 alphabet survive the mapping above and make this
                // throw, which is reported as false.
                bytes = Convert.FromBase64String(standard);
                return true;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        /// <summary>
        /// The lowercase property names are the JSON keys used in keys; renaming one changes the
        /// key format and breaks parsing of existing keys.
        /// </summary>
        private sealed class PayloadDto
        {
            public string kid { get; set; } = string.Empty;

            public string scope { get; set; } = string.Empty;

            public string scopeId { get; set; } = string.Empty;

            public string edition { get; set; } = string.Empty;

            public string issuedUtc { get; set; } = string.Empty;

            /// <summary>
            /// Has no default, so an absent expiry stays null and is read as no expiry.
            /// </summary>
            public string expiryUtc { get; set; }
        }
    }
}
