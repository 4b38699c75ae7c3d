/*
 * Planning for the premium batch export (一括量産): which documents to make (PremiumBatchKinds.Parse
 * reads the --kinds list) and for which customers (PremiumBatchPlanner.SelectTargets). A customer
 * without a birth date cannot be charted and is listed by name as skipped; a missing birth time is
 * charted at 12:00, as in the other customer-wide exports.
 */
using FortuneKit.Domain;

namespace ZiweiPro.Application.Operations;

public enum PremiumBatchKind
{
    Techo,
    Diff,
    Monthly
}

public static class PremiumBatchKinds
{
    public static readonly IReadOnlyList<PremiumBatchKind> All = [PremiumBatchKind.Techo, PremiumBatchKind.Diff, PremiumBatchKind.Monthly];

    /// <summary>
    /// Reads a comma list such as "techo,diff,monthly" (case and spaces ignored, 手帳/差分/月運 also
    /// accepted) in the order given, each kind once. Unknown words are ignored; null or blank text
    /// means every kind.
    /// </summary>
    public static IReadOnlyList<PremiumBatchKind> Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return All;
        var kinds = new List<PremiumBatchKind>();
        foreach (var word in text.Split([',', '、'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            PremiumBatchKind? kind = word.ToLowerInvariant() switch
            {
                "techo" or "手帳" => PremiumBatchKind.Techo,
                "diff" or "差分" => PremiumBatchKind.Diff,
                "monthly" or "月運" => PremiumBatchKind.Monthly,
                _ => null
            };
            if (kind is { } k && !kinds.Contains(k)) kinds.Add(k);
        }
        return kinds;
    }
}

public sealed record PremiumBatchTarget(string CustomerId, string DisplayName, DateOnly BirthDate, TimeOnly BirthTime, Gender Gender);

public sealed record PremiumBatchPlan(IReadOnlyList<PremiumBatchTarget> Targets, IReadOnlyList<string> SkippedNames);

public static class PremiumBatchPlanner
{
    /// <summary>
    /// Keeps the customers' order. With explicit ids only those customers are considered; among
    /// them, one without a birth date (default DateOnly) is skipped by name.
    /// </summary>
    public static PremiumBatchPlan SelectTargets(
        IEnumerable<(string CustomerId, string DisplayName, DateOnly BirthDate, TimeOnly? BirthTime, Gender Gender)> customers,
        IReadOnlyCollection<string>? explicitIds)
    {
        var ids = explicitIds is { Count: > 0 } ? explicitIds.ToHashSet(StringComparer.Ordinal) : null;
        var targets = new List<PremiumBatchTarget>();
        var skipped = new List<string>();
        foreach (var c in customers)
        {
            if (ids is not null && !ids.Contains(c.CustomerId)) continue;
            if (c.BirthDate == default) { skipped.Add(c.DisplayName); continue; }
            targets.Add(new PremiumBatchTarget(c.CustomerId, c.DisplayName, c.BirthDate, c.BirthTime ?? new TimeOnly(12, 0), c.Gender));
        }
        return new PremiumBatchPlan(targets, skipped);
    }
}
