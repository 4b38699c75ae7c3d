/*
 * The customer, session and appointment stores in the encrypted SQLite file, run through the use
 * cases the way App's command-line jobs and the shell call them, on a database in a temp folder.
 */
using System.Text;
using FortuneKit.Application.Customers;
using FortuneKit.Application.Practice;
using FortuneKit.Data.Customers;
using FortuneKit.Data.Practice;
using FortuneKit.Data.Sqlite;
using FortuneKit.Domain;
using Microsoft.Data.Sqlite;

namespace ZiweiPro.Tests.Data;

/// <summary>
/// xUnit builds a new instance for each test, so every test gets its own temp folder and database
/// file, and Dispose removes them afterwards.
/// </summary>
public sealed class DataStoreTests : IDisposable
{
    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens, so parallel test instances never share a
    /// folder.
    /// </summary>
    internal readonly string Folder = Path.Combine(Path.GetTempPath(), "ziwei-data-" + Guid.NewGuid().ToString("N"));
    internal string DatabasePath => Path.Combine(Folder, "Data", "ziwei-pro.db");
    /// <summary>
    /// Each call builds a new connection factory over the same file. The key parameter lets the
    /// encryption test reopen the seeded file with a different key.
    /// </summary>
    internal SqliteCustomerRepository Customers(string key = "test-key") =>
        new(new SqliteConnectionFactory(new SqliteDataOptions(DatabasePath, key)));
    /// <summary>
    /// The practice store uses the same path and key as Customers(), so both stores live in one
    /// encrypted file.
    /// </summary>
    internal SqlitePracticeRepository Practice() => new(new SqliteConnectionFactory(new SqliteDataOptions(DatabasePath, "test-key")));

    public void Dispose()
    {
        // The recursive delete also removes the Data subfolder and the database file under it. The
        // Exists check skips tests that never created the folder.
        if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
    }

    /// <summary>
    /// The order matters: Search_NewestFirstAndPaged expects search results in the reverse of this
    /// order. The kana and names also feed the keyword theory cases.
    /// </summary>
    internal static readonly (string Name, string Kana, DateOnly Date, TimeOnly Time, Gender Gender)[] Seeds =
    [
        ("検証 太郎", "けんしょう たろう", new(1985, 6, 15), new(10, 30), Gender.Male),
        ("検証 花子", "けんしょう はなこ", new(1988, 3, 3), new(14, 0), Gender.Female),
        ("検証 次郎", "けんしょう じろう", new(2010, 11, 20), new(6, 15), Gender.Male),
        ("検証 三郎", "けんしょう さぶろう", new(1959, 1, 8), new(22, 45), Gender.Male),
        ("検証 梅子", "けんしょう うめこ", new(1962, 9, 30), new(3, 0), Gender.Female),
        ("検証 六郎", "けんしょう ろくろう", new(1996, 7, 7), new(18, 20), Gender.Male)
    ];

    /// <summary>Six customers with kana, birth time and a memo, created in this order.</summary>
    private async Task<List<string>> SeedAsync()
    {
        var customers = Customers();
        // The initialize use case runs once, before the first insert, on the same repository
        // instance that the inserts use.
        await new InitializeCustomerStoreUseCase(customers).ExecuteAsync(CancellationToken.None);
        var ids = new List<string>();
        // Each seed carries the same memo, so the keyword "QA検証" matches all six customers. The
        // returned ids stay in creation order.
        foreach (var s in Seeds)
            ids.Add((await new CreateCustomerUseCase(customers).ExecuteAsync(
                new CreateCustomerRequest(s.Name, s.Kana, s.Date, s.Time, s.Gender, "", "QA検証用サンプル"), CancellationToken.None)).CustomerId);
        return ids;
    }

    [Fact]
    public async Task Search_NewestFirstAndPaged()
    {
        var ids = await SeedAsync();
        var search = new SearchCustomersUseCase(Customers());

        // An empty keyword with limit 100 and offset 0 returns all six. Newest first means the
        // reverse of the seeding order.
        var all = await search.ExecuteAsync(new CustomerSearchQuery("", 100, 0), CancellationToken.None);
        Assert.Equal(ids.AsEnumerable().Reverse(), all.Select(c => c.CustomerId));
        var hanako = all.Single(c => c.DisplayName == "検証 花子");
        // LastReadingTheme is expected to be null because no reading session exists for any seeded
        // customer.
        Assert.Equal((new DateOnly(1988, 3, 3), (TimeOnly?)new TimeOnly(14, 0), Gender.Female, "けんしょう はなこ", (string?)null),
            (hanako.BirthDate, hanako.BirthTime, hanako.Gender, hanako.Kana, hanako.LastReadingTheme));

        // With limit 2 and offset 4, the newest-first list 六郎, 梅子, 三郎, 次郎, 花子, 太郎 skips four names
        // and leaves 花子 then 太郎.
        var page = await search.ExecuteAsync(new CustomerSearchQuery("", 2, 4));
        Assert.Equal(["検証 花子", "検証 太郎"], page.Select(c => c.DisplayName));
    }

    /// <summary>
    /// The percent case gives zero because no seed contains "%", so the store cannot treat it as a
    /// wildcard that matches every row.
    /// </summary>
    [Theory]
    [InlineData("花子", 1)]       // display name
    [InlineData("ろくろう", 1)]   // kana
    [InlineData("QA検証", 6)]     // memo
    [InlineData("%", 0)]          // LIKE wildcards are matched literally
    public async Task Search_FiltersByKeyword(string keyword, int expected)
    {
        await SeedAsync();
        Assert.Equal(expected, (await new SearchCustomersUseCase(Customers()).ExecuteAsync(new CustomerSearchQuery(keyword, 100, 0))).Count);
    }

    [Fact]
    public async Task CustomersScreen_UpdateAndReadingHistory_DeleteTakesSessions()
    {
        var repo = Customers();
        await new InitializeCustomerStoreUseCase(repo).ExecuteAsync();
        // This customer has no kana and no birth time, unlike the seeded ones.
        var created = await new CreateCustomerUseCase(repo).ExecuteAsync(
            new CreateCustomerRequest("佐藤 太郎", "", new DateOnly(1985, 6, 15), null, Gender.Male, "", ""));
        var createSession = new CreateReadingSessionUseCase(repo);
        // Two sessions are created in order, so 仕事鑑定 is the most recent.
        foreach (var theme in new[] { "総合鑑定", "仕事鑑定" })
            await createSession.ExecuteAsync(new CreateReadingSessionRequest(created.CustomerId, "ZIWEI_STANDARD", theme, "", "", "", "", ""));

        var updated = await new UpdateCustomerUseCase(repo).ExecuteAsync(new UpdateCustomerRequest(
            created.CustomerId, "佐藤 健", "サトウ ケン", new DateOnly(1985, 6, 16), new TimeOnly(8, 0), Gender.Male, "090", "メモ"));
        // After the update, LastReadingTheme still reports the latest session, so editing the
        // customer keeps the session history.
        Assert.Equal(("佐藤 健", new DateOnly(1985, 6, 16), (TimeOnly?)new TimeOnly(8, 0), "仕事鑑定"),
            (updated!.DisplayName, updated.BirthDate, updated.BirthTime, updated.LastReadingTheme));

        var list = new ListReadingSessionsUseCase(repo);
        // Sessions are listed newest first, and a limit of 1 keeps only the newest.
        Assert.Equal(["仕事鑑定", "総合鑑定"], (await list.ExecuteAsync(created.CustomerId, 50)).Select(s => s.Theme));
        Assert.Equal("仕事鑑定", Assert.Single(await list.ExecuteAsync(created.CustomerId, 1)).Theme);

        // Deleting the customer also removes its sessions, as the empty list for the same id
        // shows.
        await new DeleteCustomerUseCase(repo).ExecuteAsync(created.CustomerId);
        Assert.Empty(await new SearchCustomersUseCase(repo).ExecuteAsync(new CustomerSearchQuery("", 100, 0)));
        Assert.Empty(await list.ExecuteAsync(created.CustomerId, 50));
    }

    [Fact]
    public async Task Revenue_MonthTotalUpcomingAndTwelveMonths()
    {
        var practice = Practice();
        await new InitializePracticeStoreUseCase(practice).ExecuteAsync();
        var create = new CreateAppointmentUseCase(practice);
        // The use cases read the local clock: the appointments lie around this local month.
        var now = DateTimeOffset.Now;
        // Month(offset) is local midnight on the first day of the month offset months from now. It
        // uses the UTC offset in force on that date, so a daylight-saving change between months
        // stays correct.
        DateTimeOffset Month(int offset) { var d = new DateTime(now.Year, now.Month, 1).AddMonths(offset); return new(d, TimeZoneInfo.Local.GetUtcOffset(d)); }
        // The invariant culture keeps "/" literal; otherwise it would be replaced by the current
        // culture's date separator.
        string Label(int offset) => Month(offset).ToString("yyyy/MM", System.Globalization.CultureInfo.InvariantCulture);
        // The five fees fall as follows: 5000 at the start of this month, 8000 at the last tick of
        // this month, 3000 two months back, 1000 one hour before the twelve-month window opens,
        // and 2000 two months ahead.
        foreach (var (at, fee) in new[] { (Month(0), 5000), (Month(1).AddTicks(-1), 8000), (Month(-2).AddDays(9), 3000),
                     (Month(-11).AddHours(-1), 1000), (Month(2), 2000) })
            await create.ExecuteAsync(new CreateAppointmentRequest("客", at, fee, "総合鑑定", "予約", ""));

        // This month holds 2 appointments worth 5000+8000=13000. All five sum to 19000. The final
        // 2 matches the two appointments scheduled after now: the last tick of this month and
        // Month(2).
        Assert.Equal(new RevenueSummaryDto(2, 13000, 5, 19000, 2), await new GetRevenueSummaryUseCase(practice).ExecuteAsync());
        var months = await new GetMonthlyRevenueUseCase(practice).ExecuteAsync(12);
        Assert.Equal(12, months.Count);
        // Index i corresponds to month offset i-11. The oldest month shows zero because its 1000
        // appointment lies one hour before it begins.
        Assert.Equal(new MonthlyRevenueDto(Label(-11), 0, 0), months[0]);
        Assert.Equal(new MonthlyRevenueDto(Label(-2), 1, 3000), months[9]);
        Assert.Equal(new MonthlyRevenueDto(Label(0), 2, 13000), months[11]);
        // With a limit of 1, the single result is the Month(2) appointment, the latest scheduled
        // of the five.
        Assert.Equal(Month(2), (await new ListAppointmentsUseCase(practice).ExecuteAsync(1))[0].ScheduledAt);
    }

    [Fact]
    public async Task DatabaseFile_IsEncrypted_WrongKeyCannotRead()
    {
        await SeedAsync();
        // A plain SQLite file starts with the 16-byte ASCII header "SQLite format 3" followed by a
        // NUL byte. An encrypted file must not.
        var head = new byte[16];
        using (var file = File.OpenRead(DatabasePath)) file.ReadExactly(head);
        Assert.NotEqual("SQLite format 3\0", Encoding.ASCII.GetString(head));
        // No seeded name may appear anywhere in the file as plain UTF-8.
        Assert.DoesNotContain("検証", Encoding.UTF8.GetString(File.ReadAllBytes(DatabasePath)));

        // Opening the same file with another key fails on the first query with a SqliteException.
        await Assert.ThrowsAsync<SqliteException>(() =>
            new SearchCustomersUseCase(Customers("wrong-key")).ExecuteAsync(new CustomerSearchQuery("", 100, 0)));
    }
}
