/*
 * Where the product's one database file lives and the key it is encrypted with. The product
 * resolves both at start-up (data folder override, key override or a machine-derived key) and
 * registers one instance that the connection factory and the backup service share.
 */
namespace FortuneKit.Data.Sqlite;

public sealed record SqliteDataOptions(string DatabasePath, string EncryptionKey);
