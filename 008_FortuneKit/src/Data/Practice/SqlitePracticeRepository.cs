/*
 * The appointments table in the encrypted database. The scheduled moment is stored as UTC ticks
 * (for ordering and range sums) plus the offset it was booked with, so it reads back as given.
 * Revenue sums run on one connection for all the ranges asked.
 */
using FortuneKit.Application.Practice;
using FortuneKit.Data.Sqlite;

namespace FortuneKit.Data.Practice;

public sealed class SqlitePracticeRepository(ISqliteConnectionFactory connections) : IPracticeRepository
{
    public async Task EnsureSchemaAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = await connections.OpenAsync(cancellationToken);
        await SqliteCommands.ExecuteAsync(connection, """
            CREATE TABLE IF NOT EXISTS appointments (
                appointment_id  TEXT PRIMARY KEY,
                customer_name   TEXT NOT NULL,
                scheduled_utc   INTEGER NOT NULL,
                offset_minutes  INTEGER NOT NULL,
                fee             INTEGER NOT NULL DEFAULT 0,
                theme           TEXT NOT NULL DEFAULT '',
                status          TEXT NOT NULL DEFAULT '',
                notes           TEXT NOT NULL DEFAULT '');
            CREATE INDEX IF NOT EXISTS ix_appointments_scheduled ON appointments (scheduled_utc);
            """, cancellationToken);
    }

    public async Task InsertAppointmentAsync(AppointmentDto appointment, CancellationToken cancellationToken = default)
    {
        await using var connection = await connections.OpenAsync(cancellationToken);
        using var command = connection.CreateCommand();
        command.CommandText = """
            INSERT INTO appointments (appointment_id, customer_name, scheduled_utc, offset_minutes, fee, theme, status, notes)
            VALUES ($id, $name, $utc, $offset, $fee, $theme, $status, $notes)
            """;
        command.Parameters.AddWithValue("$id", appointment.AppointmentId);
        command.Parameters.AddWithValue("$name", appointment.CustomerName);
        command.Parameters.AddWithValue("$utc", appointment.ScheduledAt.UtcTicks);
        command.Parameters.AddWithValue("$offset", (int)appointment.ScheduledAt.Offset.TotalMinutes);
        command.Parameters.AddWithValue("$fee", appointment.Fee);
        command.Parameters.AddWithValue("$theme", appointment.Theme);
        command.Parameters.AddWithValue("$status", appointment.Status);
        command.Parameters.AddWithValue("$notes", appointment.Notes);
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    public async Task<IReadOnlyList<AppointmentDto>> ListAppointmentsAsync(int limit, CancellationToken cancellationToken = default)
    {
        await using var connection = await connections.OpenAsync(cancellationToken);
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT appointment_id, customer_name, scheduled_utc, offset_minutes, fee, theme, status, notes
            FROM appointments ORDER BY scheduled_utc DESC, rowid DESC LIMIT $limit
            """;
        command.Parameters.AddWithValue("$limit", Math.Max(limit, 0));
        return await SqliteCommands.ReadAllAsync(command, r => new AppointmentDto(
            r.GetString(0), r.GetString(1),
            new DateTimeOffset(r.GetInt64(2), TimeSpan.Zero).ToOffset(TimeSpan.FromMinutes(r.GetInt32(3))),
            r.GetInt32(4), r.GetString(5), r.GetString(6), r.GetString(7)), cancellationToken);
    }

    public async Task<IReadOnlyList<(int Count, long Revenue)>> SumAsync(IReadOnlyList<RevenueRange> ranges, CancellationToken cancellationToken = default)
    {
        await using var connection = await connections.OpenAsync(cancellationToken);
        var sums = new List<(int, long)>(ranges.Count);
        foreach (var range in ranges)
        {
            using var command = connection.CreateCommand();
            command.CommandText = """
                SELECT COUNT(*), COALESCE(SUM(fee), 0) FROM appointments
                WHERE scheduled_utc >= $from AND scheduled_utc < $to
                """;
            command.Parameters.AddWithValue("$from", range.From?.UtcTicks ?? long.MinValue);
            command.Parameters.AddWithValue("$to", range.To?.UtcTicks ?? long.MaxValue);
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            await reader.ReadAsync(cancellationToken);
            sums.Add((reader.GetInt32(0), reader.GetInt64(1)));
        }
        return sums;
    }
}
