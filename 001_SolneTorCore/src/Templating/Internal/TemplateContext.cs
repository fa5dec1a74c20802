using System.Globalization;
using SolneTor.Core.Envelope;

namespace SolneTor.Core.Templating.Internal;

// Resolution options a rendering pass — the documented main body and
// headers/footers alike — consults for missing values, number formatting,
// and the render-time budget.
internal sealed class TemplateContext
{
    public TemplateContext(TemplateDocxOptions options, RenderBudget? budget = null)
    {
        Options = options;
        Budget = budget;
        // A null or empty culture falls back to the invariant culture, so numbers format as
        // "1,234.5" unless a culture is set.
        Culture = string.IsNullOrEmpty(options.Culture)
            ? CultureInfo.InvariantCulture
            : ResolveCulture(options.Culture);

        string onMissing = options.OnMissing;
        // Any value other than the two policies, including null, throws at construction, so an
        // invalid setting fails before any rendering starts.
        if (onMissing == OnMissingPolicy.Blank)
            OnMissingBlank = true;
        else if (onMissing == OnMissingPolicy.Error)
            OnMissingBlank = false;
        else
            throw new SolneTorException(
                ErrorCodes.InvalidInput,
                "OnMissing must be \"blank\" or \"error\"; got \"" + options.OnMissing + "\".");
    }

    public TemplateDocxOptions Options { get; }

    // Nullable for callers that construct a pass directly without a budget.
    public RenderBudget? Budget { get; }

    // Throws SolneTorException(TEMPLATE_RENDER_ABORTED) when a wired budget has
    // elapsed; a null budget never throws. rowsRendered is reported verbatim
    // in the error message — the caller owns the count semantics.
    public void ThrowIfOutOfTime(int rowsRendered)
    {
        // The check runs once per repeat item, so a single slow item can overrun the limit before
        // the next check fires.
        if (Budget is null || Budget.ElapsedSince() < Budget.Limit) return;
        throw new SolneTorException(
            ErrorCodes.TemplateRenderAborted,
            string.Format("Rendering exceeded the timeout after rendering {0} rows", rowsRendered) + ".");
    }

    public CultureInfo Culture { get; }

    public bool OnMissingBlank { get; }

    private static CultureInfo ResolveCulture(string name)
    {
        try
        {
            // GetCultureInfo returns a cached read-only instance; an unknown name throws
            // CultureNotFoundException, mapped here to INVALID_INPUT.
            return CultureInfo.GetCultureInfo(name);
        }
        catch (CultureNotFoundException ex)
        {
            throw new SolneTorException(
                ErrorCodes.InvalidInput,
                "Culture \"" + name + "\" is not a valid culture identifier.", ex);
        }
    }
}
