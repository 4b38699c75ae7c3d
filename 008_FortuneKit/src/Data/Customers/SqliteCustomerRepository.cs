/*
 * The customers and reading_sessions tables in the encrypted database. Dates are stored as
 * yyyy-MM-dd, times as HH:mm:ss (NULL when unknown), the gender as its enum name and moments as
 * UTC ticks so that they sort. Search returns the newest customers first, each with the theme of
 * their latest session; deleting a customer deletes their sessions in the same transaction.
 */
using System.Globalization;
using FortuneKit.Application.Customers;
using FortuneKit.Data.Sqlite;
using FortuneKit.Domain;
using Microsoft.Data.Sqlite;

namespace FortuneKit.Data.Customers;

public sealed class SqliteCustomerRepository(ISqliteConnectionFactory connections) : ICustomerRepository
{
    private const string CustomerColumns =
        "c.customer_id, c.display_name, c.kana, c.birth_date, c.birth_time, c.gender, c.contact, c.memo, " +
        "(SELECT s.theme FROM reading_sessions s WHERE s.customer_id = c.customer_id ORDER BY s.created_at DESC, s.rowid DESC LIMIT 1), " +
        "c.created_at";

    private const string SessionColumns =
        "session_id, customer_id, rule_set_id, theme, question, reading_text, advice, output_path, memo, created_at";

    public async Task EnsureSchemaAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = await connections.OpenAsync(cancellationToken);
        await SqliteCommands.ExecuteAsync(connection, """
            CREATE TABLE IF NOT EXISTS customers (
                customer_id  TEXT PRIMARY KEY,
                display_name TEXT NOT NULL,
                kana         TEXT NOT NULL DEFAULT '',
                birth_date   TEXT NOT NULL,
                birth_time   TEXT NULL,
                gender       TEXT NOT NULL,
                contact      TEXT NOT NULL DEFAULT '',
                memo         TEXT NOT NULL DEFAULT '',
                created_at   INTEGER NOT NULL,
                updated_at   INTEGER NOT NULL);
            CREATE TABLE IF NOT EXISTS reading_sessions (
                session_id   TEXT PRIMARY KEY,
                customer_id  TEXT NOT NULL,
                rule_set_id  TEXT NOT NULL DEFAULT '',
                theme        TEXT NOT NULL DEFAULT '',
                question     TEXT NOT NULL DEFAULT '',
                reading_text TEXT NOT NULL DEFAULT '',
                advice       TEXT NOT NULL DEFAULT '',
                output_path  TEXT NOT NULL DEFAULT '',
                memo         TEXT NOT NULL DEFAULT '',
                created_at   INTEGER NOT NULL);
            CREATE INDEX IF NOT EXISTS ix_reading_sessions_customer ON reading_sessions (customer_id, created_at);
            """, cancellationToken);
    }

    public async Task<IReadOnlyList<CustomerDto>> SearchAsync(CustomerSearchQuery query, CancellationToken cancellationToken = default)
    {
        await using var connection = await connections.OpenAsync(cancellationToken);
        using var command = connection.CreateCommand();
        command.CommandText = $"""
            SELECT {CustomerColumns} FROM customers c
            WHERE $keyword = '' OR c.display_name LIKE $pattern ESCAPE '\' OR c.kana LIKE $pattern ESCAPE '\'
               OR c.contact LIKE $pattern ESCAPE '\' OR c.memo LIKE $pattern ESCAPE '\'
            ORDER BY c.created_at DESC, c.rowid DESC
            LIMIT $limit OFFSET $offset
            """;
        var keyword = query.Keyword?.Trim() ?? "";
        command.Parameters.AddWithValue("$keyword", keyword);
        command.Parameters.AddWithValue("$pattern", "%" + keyword.Replace(@"\", @"\\").Replace("%", @"\%").Replace("_", @"\_") + "%");
        command.Parameters.AddWithValue("$limit", Math.Max(query.Limit, 0));
        command.Parameters.AddWithValue("$offset", Math.Max(query.Offset, 0));
        return await SqliteCommands.ReadAllAsync(command, ReadCustomer, cancellationToken);
    }

    public async Task<CustomerDto?> GetAsync(string customerId, CancellationToken cancellationToken = default)
    {
        await using var connection = await connections.OpenAsync(cancellationToken);
        using var command = connection.CreateCommand();
        command.CommandText = $"SELECT {CustomerColumns} FROM customers c WHERE c.customer_id = $id";
        command.Parameters.AddWithValue("$id", customerId);
        return (await SqliteCommands.ReadAllAsync(command, ReadCustomer, cancellationToken)).FirstOrDefault();
    }

    public async Task InsertAsync(CustomerDto customer, CancellationToken cancellationToken = default)
    {
        await using var connection = await connections.OpenAsync(cancellationToken);
        using var command = connection.CreateCommand();
        command.CommandText = """
            INSERT INTO customers (customer_id, display_name, kana, birth_date, birth_time, gender, contact, memo, created_at, updated_at)
            VALUES ($id, $name, $kana, $birthDate, $birthTime, $gender, $contact, $memo, $at, $at)
            """;
        command.Parameters.AddWithValue("$id", customer.CustomerId);
        AddFields(command, customer.DisplayName, customer.Kana, customer.BirthDate, customer.BirthTime, customer.Gender, customer.Contact, customer.Memo);
        command.Parameters.AddWithValue("$at", customer.CreatedAt.UtcTicks);
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    public async Task<bool> UpdateAsync(UpdateCustomerRequest request, DateTimeOffset updatedAt, CancellationToken cancellationToken = default)
    {
        await using var connection = await connections.OpenAsync(cancellationToken);
        using var command = connection.CreateCommand();
        command.CommandText = """
            UPDATE customers SET display_name = $name, kana = $kana, birth_date = $birthDate, birth_time = $birthTime,
                gender = $gender, contact = $contact, memo = $memo, updated_at = $at
            WHERE customer_id = $id
            """;
        command.Parameters.AddWithValue("$id", request.CustomerId);
        AddFields(command, request.DisplayName, request.Kana, request.BirthDate, request.BirthTime, request.Gender, request.Contact, request.Memo);
        command.Parameters.AddWithValue("$at", updatedAt.UtcTicks);
        return await command.ExecuteNonQueryAsync(cancellationToken) > 0;
    }

    public async Task<bool> DeleteAsync(string customerId, CancellationToken cancellationToken = default)
    {
        await using var connection = await connections.OpenAsync(cancellationToken);
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken);
        using var sessions = connection.CreateCommand();
        sessions.CommandText = "DELETE FROM reading_sessions WHERE customer_id = $id";
        sessions.Parameters.AddWithValue("$id", customerId);
        await sessions.ExecuteNonQueryAsync(cancellationToken);
        using var customer = connection.CreateCommand();
        customer.CommandText = "DELETE FROM customers WHERE customer_id = $id";
        customer.Parameters.AddWithValue("$id", customerId);
        var deleted = await customer.ExecuteNonQueryAsync(cancellationToken) > 0;
        await transaction.CommitAsync(cancellationToken);
        return deleted;
    }

    public async Task InsertSessionAsync(ReadingSessionDto session, CancellationToken cancellationToken = default)
    {
        await using var connection = await connections.OpenAsync(cancellationToken);
        using var command = connection.CreateCommand();
        command.CommandText = $"""
            INSERT INTO reading_sessions ({SessionColumns})
            VALUES ($id, $customerId, $ruleSetId, $theme, $question, $readingText, $advice, $outputPath, $memo, $at)
            """;
        command.Parameters.AddWithValue("$id", session.SessionId);
        command.Parameters.AddWithValue("$customerId", session.CustomerId);
        command.Parameters.AddWithValue("$ruleSetId", session.RuleSetId);
        command.Parameters.AddWithValue("$theme", session.Theme);
        command.Parameters.AddWithValue("$question", session.Question);
        command.Parameters.AddWithValue("$readingText", session.ReadingText);
        command.Parameters.AddWithValue("$advice", session.Advice);
        command.Parameters.AddWithValue("$outputPath", session.OutputPath);
        command.Parameters.AddWithValue("$memo", session.Memo);
        command.Parameters.AddWithValue("$at", session.CreatedAt.UtcTicks);
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    public async Task<IReadOnlyList<ReadingSessionDto>> ListSessionsAsync(string customerId, int limit, CancellationToken cancellationToken = default)
    {
        await using var connection = await connections.OpenAsync(cancellationToken);
        using var command = connection.CreateCommand();
        command.CommandText = $"""
            SELECT {SessionColumns} FROM reading_sessions WHERE customer_id = $customerId
            ORDER BY created_at DESC, rowid DESC LIMIT $limit
            """;
        command.Parameters.AddWithValue("$customerId", customerId);
        command.Parameters.AddWithValue("$limit", Math.Max(limit, 0));
        return await SqliteCommands.ReadAllAsync(command, r => new ReadingSessionDto(
            r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3), r.GetString(4), r.GetString(5),
            r.GetString(6), r.GetString(7), r.GetString(8), FromTicks(r.GetInt64(9))), cancellationToken);
    }

    private static void AddFields(SqliteCommand command, string name, string kana, DateOnly birthDate, TimeOnly? birthTime,
        Gender gender, string contact, string memo)
    {
        command.Parameters.AddWithValue("$name", name);
        command.Parameters.AddWithValue("$kana", kana);
        command.Parameters.AddWithValue("$birthDate", birthDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        command.Parameters.AddWithValue("$birthTime", birthTime is { } t ? t.ToString("HH:mm:ss", CultureInfo.InvariantCulture) : DBNull.Value);
        command.Parameters.AddWithValue("$gender", gender.ToString());
        command.Parameters.AddWithValue("$contact", contact);
        command.Parameters.AddWithValue("$memo", memo);
    }

    private static CustomerDto ReadCustomer(SqliteDataReader r) => new(
        r.GetString(0),
        r.GetString(1),
        r.GetString(2),
        DateOnly.ParseExact(r.GetString(3), "yyyy-MM-dd", CultureInfo.InvariantCulture),
        r.IsDBNull(4) ? null : TimeOnly.ParseExact(r.GetString(4), "HH:mm:ss", CultureInfo.InvariantCulture),
        Enum.TryParse<Gender>(r.GetString(5), out var gender) ? gender : Gender.Unknown,
        r.GetString(6),
        r.GetString(7),
        r.IsDBNull(8) ? null : r.GetString(8),
        FromTicks(r.GetInt64(9)));

    private static DateTimeOffset FromTicks(long utcTicks) => new DateTimeOffset(utcTicks, TimeSpan.Zero).ToLocalTime();
}
