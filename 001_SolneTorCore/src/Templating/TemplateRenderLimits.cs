using System;

namespace SolneTor.Core.Templating
{
    /// <summary>
    /// 100-second time cap for rendering.
    /// </summary>
    public static class TemplateRenderLimits
    {
        /// <summary>
        /// Total wall-clock allowance for one render.
        /// </summary>
        public static readonly TimeSpan TimeBudget = TimeSpan.FromSeconds(100);
    }
}
