/*
 * The settings screen's backup and restore commands over the product's backup service.
 */
namespace FortuneKit.Security;

public sealed class CreateBackupUseCase(IApplicationBackupService backupService)
{
    public Task<BackupResult> ExecuteAsync(string backupPath, string password, CancellationToken cancellationToken = default) =>
        backupService.CreateBackupAsync(backupPath, password, cancellationToken);
}

public sealed class RestoreBackupUseCase(IApplicationBackupService backupService)
{
    /// <summary>Restores the backup over the current data; throws InvalidDataException for a foreign file or a wrong password.</summary>
    public Task<RestoreResult> ExecuteAsync(string backupPath, string password, CancellationToken cancellationToken = default) =>
        backupService.RestoreBackupAsync(backupPath, password, cancellationToken);
}
