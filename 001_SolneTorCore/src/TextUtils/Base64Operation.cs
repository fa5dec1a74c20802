using System.Text;
using SolneTor.Core.Envelope;

namespace SolneTor.Core.TextUtils;

/// <summary>Base64 encode/decode (UTF-8 bytes).</summary>
public static class Base64Operation
{
    /// <summary>Encodes the input string as Base64.</summary>
    public static Base64EncodeResult Encode(string input) =>
        new(Convert.ToBase64String(Encoding.UTF8.GetBytes(input ?? string.Empty)));

    /// <summary>Decodes a Base64 string; bad Base64 or non-UTF8 bytes are rejected as invalid input.</summary>
    public static Base64DecodeResult Decode(string input)
    {
        // Null is rejected here rather than decoded as empty; Encode, by contrast, treats null as
        // an empty string.
        if (input is null)
            throw new SolneTorException(ErrorCodes.InvalidInput, "'input' (base64) is required to decode.");

        byte[] bytes;
        try
        {
            // This throws FormatException on bad length, padding or characters, and that is
            // reported below as invalid input.
            bytes = Convert.FromBase64String(input);
        }
        catch (FormatException ex)
        {
            throw new SolneTorException(ErrorCodes.TextInvalidBase64, "Input is not valid base64: " + ex.Message, ex);
        }

        try
        {
            // Throws on invalid UTF-8 (treated as bad input, not silently substituted).
            return new Base64DecodeResult(new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(bytes));
        }
        catch (DecoderFallbackException ex)
        {
            throw new SolneTorException(ErrorCodes.TextInvalidBase64, "Decoded bytes are not valid UTF-8: " + ex.Message, ex);
        }
    }
}
