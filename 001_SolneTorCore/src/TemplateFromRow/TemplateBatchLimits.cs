using System;

namespace SolneTor.Core.TemplateFromRow
{
    /// <summary>
    /// Callers enforce these; a batch larger than MaxBatchSize rows or exceeding the 90 s budget is
    /// over limit.
    /// </summary>
    public static class TemplateBatchLimits
    {
        /// <summary>Max rows accepted for one batch request.</summary>
        public const int MaxBatchSize = 25;

        /// <summary>Wall-clock budget for rendering one batch request.</summary>
        public static readonly TimeSpan TimeBudget = TimeSpan.FromSeconds(90);
    }
}
