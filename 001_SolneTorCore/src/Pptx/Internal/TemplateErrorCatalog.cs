using SolneTor.Core.Envelope;

namespace SolneTor.Core.Pptx.Internal;

/// <summary>
/// Codes and messages of the PPTX scope and region errors. An entry converts to its code, so it
/// can be passed where a code is expected; EachTargetNotArray's MessageTemplate takes the block
/// path, the path again and the resolved value kind, as the DOCX message reads.
/// </summary>
internal static class TemplateErrorCatalog
{
    public const string UnreachableState = ErrorCodes.InternalError;
    public const string ScopeNotResolvedPrefix = "The block scope could not be resolved from sibling elements: ";
    public static readonly Entry EachTargetNotArray = new Entry(
        ErrorCodes.TemplateEachTargetNotArray,
        "{{#each {0}}} expects an array, but '{1}' resolved to a {2}.");

    internal sealed class Entry
    {
        public Entry(string code, string messageTemplate)
        {
            Code = code;
            MessageTemplate = messageTemplate;
        }

        public string Code { get; }

        public string MessageTemplate { get; }

        public static implicit operator string(Entry entry) => entry.Code;
    }
}
