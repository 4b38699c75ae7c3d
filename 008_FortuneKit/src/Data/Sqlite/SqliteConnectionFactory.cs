/*
 * Opens connections to the encrypted database file (SQLite3 Multiple Ciphers). The file's folder
 * is created on first use. The key is applied right after Open, before any statement (sqlite3_key,
 * the call behind PRAGMA key): a new file is created encrypted and an existing one is read with
 * the same key, while a wrong key leaves the file unreadable ("file is not a database"). Pooling
 * is off so that no handle stays open on the file after a connection is disposed (backup and
 * restore copy it).
 */
using System.Text;
using Microsoft.Data.Sqlite;

namespace FortuneKit.Data.Sqlite;

public interface ISqliteConnectionFactory
{
    Task<SqliteConnection> OpenAsync(CancellationToken cancellationToken = default);
}

public sealed class SqliteConnectionFactory : ISqliteConnectionFactory
{
    static SqliteConnectionFactory() => SQLitePCL.Batteries_V2.Init();

    private readonly SqliteDataOptions _options;

    public SqliteConnectionFactory(SqliteDataOptions options) => _options = options;

    public async Task<SqliteConnection> OpenAsync(CancellationToken cancellationToken = default)
    {
        var fullPath = Path.GetFullPath(_options.DatabasePath);
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = fullPath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = false
        };
        var connection = new SqliteConnection(builder.ToString());
        try
        {
            await connection.OpenAsync(cancellationToken);
            // The key goes to sqlite3_key (what PRAGMA key calls) before any statement runs: no
            // statement can be prepared on an encrypted file before it, and no SQL text carries it.
            var key = Encoding.UTF8.GetBytes(_options.EncryptionKey);
            SqliteException.ThrowExceptionForRC(SQLitePCL.raw.sqlite3_key(connection.Handle, key), connection.Handle);
            return connection;
        }
        catch
        {
            await connection.DisposeAsync();
            throw;
        }
    }
}
