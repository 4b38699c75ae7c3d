/*
 * A product's backup file format: the text its backup files begin with, the name prefix of the
 * folder a restore unpacks into, and the folder name its settings files carry inside the backup.
 */
namespace FortuneKit.Security;

public sealed record BackupFormatOptions(string MagicHeader, string RestoreCandidateFolderPrefix, string SettingsFolderName);
