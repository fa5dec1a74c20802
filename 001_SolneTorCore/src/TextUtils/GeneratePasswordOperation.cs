using System.Security.Cryptography;
using SolneTor.Core.Envelope;

namespace SolneTor.Core.TextUtils;

/// <summary>Password generation from a cryptographic random source.</summary>
public static class GeneratePasswordOperation
{
    private const string Upper = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
    private const string Lower = "abcdefghijklmnopqrstuvwxyz";
    private const string Digits = "0123456789";
    private const string Symbols = "!@#$%^&*()-_=+[]{};:,.<>?";

    /// <summary>
    /// Generates Count passwords of Length characters, each drawn uniformly from CustomCharset when
    /// it is given, else from the character classes switched on.
    /// </summary>
    public static GeneratePasswordResult Execute(GeneratePasswordOptions? options)
    {
        options ??= new GeneratePasswordOptions();
        // A custom charset replaces the Include* flags entirely.
        var charset = !string.IsNullOrEmpty(options.CustomCharset)
            ? options.CustomCharset
            : (options.IncludeUpper ? Upper : string.Empty)
              + (options.IncludeLower ? Lower : string.Empty)
              + (options.IncludeDigits ? Digits : string.Empty)
              + (options.IncludeSymbols ? Symbols : string.Empty);

        if (options.Length <= 0 || charset.Length == 0)
            throw new SolneTorException(ErrorCodes.TextInvalidPasswordSpec,
                "Password spec cannot be met: length must be positive and at least one character class or a custom charset must be given.");

        // As with GUIDs, a zero or negative count yields exactly one password.
        var count = options.Count > 0 ? options.Count : 1;
        var passwords = new List<string>(count);
        for (var i = 0; i < count; i++)
            passwords.Add(RandomNumberGenerator.GetString(charset, options.Length));

        return new GeneratePasswordResult(passwords);
    }
}
