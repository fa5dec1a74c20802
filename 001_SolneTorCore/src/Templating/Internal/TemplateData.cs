namespace SolneTor.Core.Templating.Internal;

/// <summary>
/// Aggregate token prefixes, written before the colon (<c>sum:path</c>), and the built-in field
/// names the token validator accepts without a corpus entry.
/// </summary>
internal static class TemplateData
{
    public const string AggregateSumPrefix = "sum";
    public const string AggregateCountPrefix = "count";
    public const string AggregateAveragePrefix = "average";
    public const string AggregateAvgPrefix = "avg";
    public const string AggregateMinPrefix = "min";
    public const string AggregateMaxPrefix = "max";

    public const string TotalKey = "_total";
    public const string PositionKey = "_position";
    public const string CurrentPageKey = "_currentPage";
    public const string PageCountKey = "_pageCount";
    public const string AggregatePrefix = "_aggregate";
}
