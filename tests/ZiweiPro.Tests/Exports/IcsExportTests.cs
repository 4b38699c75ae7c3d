using System.Text;
using FortuneKit.Application.Practice;
using ZiweiPro.Application.Operations;

namespace ZiweiPro.Tests.Exports;

public class IcsExportTests
{
    // --export-ics: only the appointment inside [from, from+days) becomes a VEVENT; lines are CRLF,
    // folded at 75 octets, and unfold back to the escaped text.
    [Fact]
    public void ExportIcs_WritesOnlyAppointmentsInRange()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var from = new DateOnly(2026, 4, 1);
        var inside = new DateTimeOffset(2026, 4, 30, 15, 0, 0, TimeZoneInfo.Local.GetUtcOffset(new DateTime(2026, 4, 30)));
        var appointments = new List<AppointmentDto>
        {
            Appointment("a1", "サンプル 花子", inside, "総合鑑定,相性鑑定;そして長い相談内容のための予約メモ付き"),
            Appointment("a2", "外 太郎", inside.AddDays(1), "総合鑑定"),
        };
        var exporter = new IcsExporter();

        var result = exporter.Export(new IcsExportRequest(appointments, from, 30, dir));

        Assert.Equal(1, result.EventCount);
        var raw = File.ReadAllText(result.OutputPath, Encoding.UTF8);
        var lines = raw.Split("\r\n");
        Assert.All(lines, l => Assert.True(Encoding.UTF8.GetByteCount(l) <= 75, l));
        var unfolded = raw.Replace("\r\n ", "");
        Assert.StartsWith("BEGIN:VCALENDAR\r\nVERSION:2.0\r\n", unfolded);
        Assert.Single(unfolded.Split("BEGIN:VEVENT")[1..]);
        Assert.Contains($"DTSTART:{inside.UtcDateTime:yyyyMMdd'T'HHmmss'Z'}\r\n", unfolded);
        Assert.Contains("SUMMARY:サンプル 花子 様　総合鑑定\\,相性鑑定\\;そして長い相談内容のための予約メモ付き\r\n", unfolded);
        Assert.DoesNotContain("外 太郎", unfolded);
        Assert.EndsWith("END:VCALENDAR\r\n", unfolded);

        var empty = exporter.Export(new IcsExportRequest(appointments, from.AddYears(1), 30, dir));
        Assert.Equal("", empty.OutputPath);
        Assert.Equal(0, empty.EventCount);
    }

    private static AppointmentDto Appointment(string id, string name, DateTimeOffset when, string theme)
        => new(id, name, when, 8000, theme, "予約", "");
}
