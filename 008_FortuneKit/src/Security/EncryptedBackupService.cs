/*
 * Backs the database file (and, when a settings folder is given, its top-level files) up into one
 * password-protected file, and restores it. The file is the format's magic header (ASCII) followed
 * by salt (16 bytes), nonce (12), tag (16) and the AES-256-GCM ciphertext of a zip archive holding
 * "database/<file name>" and "<SettingsFolderName>/<file name>". The key is PBKDF2-SHA256 of the
 * password. A file without the header, or one the password does not open, is refused before
 * anything is written. A restore unpacks into a new "<prefix>-yyyyMMdd-HHmmss" folder beside the
 * database, then copies the database and settings files into place; the folder is left as a copy.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace FortuneKit.Security;

public sealed record BackupResult(string BackupPath, long SizeBytes, int FileCount, DateTimeOffset CreatedAt);

public sealed record RestoreResult(string CandidateFolder, bool DatabaseRestored, int SettingsFileCount);

public interface IApplicationBackupService
{
    Task<BackupResult> CreateBackupAsync(string backupPath, string password, CancellationToken cancellationToken = default);
    Task<RestoreResult> RestoreBackupAsync(string backupPath, string password, CancellationToken cancellationToken = default);
}

public sealed class EncryptedBackupService(string databasePath, BackupFormatOptions format, string? settingsDirectory) : IApplicationBackupService
{
    private const string DatabaseFolder = "database";
    private const int SaltSize = 16, NonceSize = 12, TagSize = 16, KeySize = 32, Iterations = 200_000;

    public async Task<BackupResult> CreateBackupAsync(string backupPath, string password, CancellationToken cancellationToken = default)
    {
        var files = new List<(string Entry, string Source)>();
        if (File.Exists(databasePath))
            files.Add(($"{DatabaseFolder}/{Path.GetFileName(databasePath)}", databasePath));
        if (!string.IsNullOrEmpty(settingsDirectory) && Directory.Exists(settingsDirectory))
            files.AddRange(Directory.GetFiles(settingsDirectory).Select(f => ($"{format.SettingsFolderName}/{Path.GetFileName(f)}", f)));

        using var archive = new MemoryStream();
        using (var zip = new ZipArchive(archive, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var (entry, source) in files)
            {
                await using var target = zip.CreateEntry(entry, CompressionLevel.Optimal).Open();
                await using var input = File.OpenRead(source);
                await input.CopyToAsync(target, cancellationToken);
            }
        }

        var plain = archive.ToArray();
        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var tag = new byte[TagSize];
        var cipher = new byte[plain.Length];
        using (var aes = new AesGcm(DeriveKey(password, salt), TagSize))
            aes.Encrypt(nonce, plain, cipher, tag);

        var fullPath = Path.GetFullPath(backupPath);
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
        await using (var output = File.Create(fullPath))
        {
            foreach (var part in new[] { Encoding.ASCII.GetBytes(format.MagicHeader), salt, nonce, tag, cipher })
                await output.WriteAsync(part, cancellationToken);
        }
        return new BackupResult(fullPath, new FileInfo(fullPath).Length, files.Count, DateTimeOffset.Now);
    }

    public async Task<RestoreResult> RestoreBackupAsync(string backupPath, string password, CancellationToken cancellationToken = default)
    {
        var data = await File.ReadAllBytesAsync(backupPath, cancellationToken);
        var header = Encoding.ASCII.GetBytes(format.MagicHeader);
        if (data.Length < header.Length + SaltSize + NonceSize + TagSize || !data.AsSpan(0, header.Length).SequenceEqual(header))
            throw new InvalidDataException("このファイルは本アプリのバックアップではありません。");

        var body = data.AsSpan(header.Length);
        var salt = body[..SaltSize].ToArray();
        var nonce = body.Slice(SaltSize, NonceSize);
        var tag = body.Slice(SaltSize + NonceSize, TagSize);
        var cipher = body[(SaltSize + NonceSize + TagSize)..];
        var plain = new byte[cipher.Length];
        try
        {
            using var aes = new AesGcm(DeriveKey(password, salt), TagSize);
            aes.Decrypt(nonce, cipher, tag, plain);
        }
        catch (AuthenticationTagMismatchException)
        {
            throw new InvalidDataException("パスワードが違うか、バックアップファイルが壊れています。");
        }

        var databaseFullPath = Path.GetFullPath(databasePath);
        var candidate = Path.Combine(Path.GetDirectoryName(databaseFullPath)!,
            $"{format.RestoreCandidateFolderPrefix}-{DateTime.Now:yyyyMMdd-HHmmss}");
        Directory.CreateDirectory(candidate);
        bool databaseRestored = false;
        int settingsCount = 0;
        using var zip = new ZipArchive(new MemoryStream(plain), ZipArchiveMode.Read);
        foreach (var entry in zip.Entries)
        {
            var folder = Path.GetDirectoryName(entry.FullName)?.Replace('\\', '/');
            var name = Path.GetFileName(entry.FullName);
            bool isDatabase = folder == DatabaseFolder;
            if (name.Length == 0 || !(isDatabase || folder == format.SettingsFolderName))
                continue;
            var unpacked = Path.Combine(candidate, isDatabase ? DatabaseFolder : format.SettingsFolderName, name);
            Directory.CreateDirectory(Path.GetDirectoryName(unpacked)!);
            entry.ExtractToFile(unpacked, overwrite: true);
            if (isDatabase)
            {
                File.Copy(unpacked, databaseFullPath, overwrite: true);
                databaseRestored = true;
            }
            else if (!string.IsNullOrEmpty(settingsDirectory))
            {
                Directory.CreateDirectory(settingsDirectory);
                File.Copy(unpacked, Path.Combine(settingsDirectory, name), overwrite: true);
                settingsCount++;
            }
        }
        return new RestoreResult(candidate, databaseRestored, settingsCount);
    }

    private static byte[] DeriveKey(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(password ?? "", salt, Iterations, HashAlgorithmName.SHA256, KeySize);
}
