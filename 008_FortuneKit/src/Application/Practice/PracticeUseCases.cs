/*
 * The practice screen's appointment book and revenue figures. "This month" and the monthly rows
 * follow the local calendar of the clock (the system clock unless one is given); upcoming means
 * scheduled after now.
 */
namespace FortuneKit.Application.Practice;

public sealed class InitializePracticeStoreUseCase(IPracticeRepository repository)
{
    /// <summary>Creates the appointments table when it is missing.</summary>
    public Task ExecuteAsync(CancellationToken cancellationToken = default) =>
        repository.EnsureSchemaAsync(cancellationToken);
}

public sealed class CreateAppointmentUseCase(IPracticeRepository repository)
{
    public async Task<AppointmentDto> ExecuteAsync(CreateAppointmentRequest request, CancellationToken cancellationToken = default)
    {
        var appointment = new AppointmentDto(
            Guid.NewGuid().ToString("N"), request.CustomerName?.Trim() ?? "", request.ScheduledAt, request.Fee,
            request.Theme ?? "", request.Status ?? "", request.Notes ?? "");
        await repository.InsertAppointmentAsync(appointment, cancellationToken);
        return appointment;
    }
}

public sealed class ListAppointmentsUseCase(IPracticeRepository repository)
{
    public Task<IReadOnlyList<AppointmentDto>> ExecuteAsync(int limit, CancellationToken cancellationToken = default) =>
        repository.ListAppointmentsAsync(limit, cancellationToken);
}

public sealed class GetRevenueSummaryUseCase(IPracticeRepository repository, TimeProvider? clock = null)
{
    public async Task<RevenueSummaryDto> ExecuteAsync(CancellationToken cancellationToken = default)
    {
        var time = clock ?? TimeProvider.System;
        var now = time.GetUtcNow();
        var monthStart = PracticeCalendar.MonthStart(time, 0);
        var sums = await repository.SumAsync(
            [new RevenueRange(monthStart, PracticeCalendar.MonthStart(time, 1)), new RevenueRange(null, null), new RevenueRange(now.AddTicks(1), null)],
            cancellationToken);
        return new RevenueSummaryDto(sums[0].Count, sums[0].Revenue, sums[1].Count, sums[1].Revenue, sums[2].Count);
    }
}

public sealed class GetMonthlyRevenueUseCase(IPracticeRepository repository, TimeProvider? clock = null)
{
    /// <summary>One row per month for the last <paramref name="months"/> months, oldest first, ending with this month.</summary>
    public async Task<IReadOnlyList<MonthlyRevenueDto>> ExecuteAsync(int months, CancellationToken cancellationToken = default)
    {
        var time = clock ?? TimeProvider.System;
        var offsets = Enumerable.Range(0, Math.Max(months, 0)).Select(i => i - months + 1).ToList();
        var sums = await repository.SumAsync(
            offsets.Select(o => new RevenueRange(PracticeCalendar.MonthStart(time, o), PracticeCalendar.MonthStart(time, o + 1))).ToList(),
            cancellationToken);
        return offsets.Select((o, i) => new MonthlyRevenueDto(
            PracticeCalendar.MonthStart(time, o).ToString("yyyy/MM", System.Globalization.CultureInfo.InvariantCulture),
            sums[i].Count, sums[i].Revenue)).ToList();
    }
}

internal static class PracticeCalendar
{
    /// <summary>The first moment of the local month <paramref name="monthOffset"/> months from the clock's current one.</summary>
    public static DateTimeOffset MonthStart(TimeProvider time, int monthOffset)
    {
        var zone = time.LocalTimeZone;
        var local = TimeZoneInfo.ConvertTime(time.GetUtcNow(), zone);
        var start = new DateTime(local.Year, local.Month, 1).AddMonths(monthOffset);
        return new DateTimeOffset(start, zone.GetUtcOffset(start));
    }
}
