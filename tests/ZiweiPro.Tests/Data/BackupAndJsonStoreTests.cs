/*
 * The encrypted backup of the database and the JSON stores for the practitioner profile and the
 * window state.
 */
using System.Text;
using FortuneKit.Application.Customers;
using FortuneKit.Application.Operations;
using FortuneKit.Domain;
using FortuneKit.Security;

namespace ZiweiPro.Tests.Data;

public sealed class BackupAndJsonStoreTests : IDisposable
{
    private readonly DataStoreTests _data = new();
    private static readonly BackupFormatOptions Format = new("ZIWEI_BACKUP_V1", "ZiweiProBackup", "ziwei-pro");

    public void Dispose() => _data.Dispose();

    [Fact]
    public async Task Backup_ThenRestore_BringsBackDeletedCustomer()
    {
        var repo = _data.Customers();
        await new InitializeCustomerStoreUseCase(repo).ExecuteAsync();
        var created = await new CreateCustomerUseCase(repo).ExecuteAsync(
            new CreateCustomerRequest("検証 太郎", "", new DateOnly(1985, 6, 15), null, Gender.Male, "", ""));
        var service = new EncryptedBackupService(_data.DatabasePath, Format, null);
        var backupPath = Path.Combine(_data.Folder, "out", "backup.zwbak");

        await new CreateBackupUseCase(service).ExecuteAsync(backupPath, "pass");
        Assert.StartsWith("ZIWEI_BACKUP_V1", Encoding.ASCII.GetString(File.ReadAllBytes(backupPath), 0, 15));
        await new DeleteCustomerUseCase(repo).ExecuteAsync(created.CustomerId);

        var result = await new RestoreBackupUseCase(service).ExecuteAsync(backupPath, "pass");
        Assert.True(result.DatabaseRestored);
        Assert.StartsWith("ZiweiProBackup-", Path.GetFileName(result.CandidateFolder));
        var back = await new SearchCustomersUseCase(_data.Customers()).ExecuteAsync(new CustomerSearchQuery("", 10, 0));
        Assert.Equal(created.CustomerId, Assert.Single(back).CustomerId);
    }

    [Theory]
    [InlineData(false, "pass")]  // a file without the magic header
    [InlineData(true, "wrong")]  // a real backup opened with another password
    public async Task Restore_RefusesForeignFileOrWrongPassword(bool realBackup, string password)
    {
        Directory.CreateDirectory(_data.Folder);
        var databaseBefore = Path.Combine(_data.Folder, "Data", "ziwei-pro.db");
        Directory.CreateDirectory(Path.GetDirectoryName(databaseBefore)!);
        File.WriteAllText(databaseBefore, "current");
        var service = new EncryptedBackupService(databaseBefore, Format, null);
        var path = Path.Combine(_data.Folder, "file.zwbak");
        if (realBackup) await service.CreateBackupAsync(path, "pass");
        else File.WriteAllText(path, "SQLite format 3 and more bytes than the header, salt, nonce and tag together");

        await Assert.ThrowsAsync<InvalidDataException>(() => new RestoreBackupUseCase(service).ExecuteAsync(path, password));
        Assert.Equal("current", File.ReadAllText(databaseBefore));
    }

    [Theory]
    [InlineData(null)]           // no file yet
    [InlineData("{ not json")]   // unreadable file
    public void JsonStores_GiveDefaultsWithoutUsableFile_AndRoundTrip(string? content)
    {
        Directory.CreateDirectory(_data.Folder);
        var profilePath = Path.Combine(_data.Folder, "practitioner-profile.json");
        var statePath = Path.Combine(_data.Folder, "app-state.json");
        if (content is not null) { File.WriteAllText(profilePath, content); File.WriteAllText(statePath, content); }
        var defaults = new PractitionerProfile("紫微斗数プロ鑑定", "", "", "#5A3FA0", "紫", "免責");

        Assert.Equal(defaults, new JsonPractitionerProfileStore(profilePath, defaults).Load());
        Assert.Equal(new AppState(), new JsonAppStateStore(statePath).Load());

        var saved = defaults with { Brand = "星読み堂", PractitionerName = "山田 星子" };
        new JsonPractitionerProfileStore(profilePath, defaults).Save(saved);
        new JsonAppStateStore(statePath).SetLastPdfFolder("/tmp/pdf");
        Assert.Equal(saved, new JsonPractitionerProfileStore(profilePath, defaults).Load());
        Assert.Equal("/tmp/pdf", new JsonAppStateStore(statePath).Load().LastPdfFolder);
    }
}
