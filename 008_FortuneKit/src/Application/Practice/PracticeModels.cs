/*
 * Appointments of the practice and the revenue figures drawn from their fees. The status is free
 * text (the window books "予約", the QA seed "confirmed"); every appointment counts towards
 * revenue by its scheduled date.
 */
namespace FortuneKit.Application.Practice;

public sealed record AppointmentDto(
    string AppointmentId,
    string CustomerName,
    DateTimeOffset ScheduledAt,
    int Fee,
    string Theme,
    string Status,
    string Notes);

public sealed record CreateAppointmentRequest(
    string CustomerName,
    DateTimeOffset ScheduledAt,
    int Fee,
    string Theme,
    string Status,
    string Notes);

public sealed record RevenueSummaryDto(int MonthCount, long MonthRevenue, int TotalCount, long TotalRevenue, int UpcomingCount);

/// <summary>One calendar month (Month as yyyy/MM, local time): appointments and the sum of their fees.</summary>
public sealed record MonthlyRevenueDto(string Month, int Count, long Revenue);

/// <summary>Count and fee sum of the appointments scheduled in [From, To); a null bound is open.</summary>
public sealed record RevenueRange(DateTimeOffset? From, DateTimeOffset? To);

/// <summary>The appointment store; the product registers the SQLite implementation.</summary>
public interface IPracticeRepository
{
    Task EnsureSchemaAsync(CancellationToken cancellationToken = default);
    Task InsertAppointmentAsync(AppointmentDto appointment, CancellationToken cancellationToken = default);
    /// <summary>At most <paramref name="limit"/> appointments, latest scheduled first.</summary>
    Task<IReadOnlyList<AppointmentDto>> ListAppointmentsAsync(int limit, CancellationToken cancellationToken = default);
    /// <summary>(count, fee sum) for each range, in the order given.</summary>
    Task<IReadOnlyList<(int Count, long Revenue)>> SumAsync(IReadOnlyList<RevenueRange> ranges, CancellationToken cancellationToken = default);
}
