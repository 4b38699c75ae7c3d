/*
 * Writes the appointments whose local date falls within [FromDate, FromDate + Days) as an
 * iCalendar file (RFC 5545) that calendar applications import: one VEVENT per appointment, times
 * in UTC, text values escaped, lines ended by CRLF and folded at 75 octets without splitting a
 * UTF-8 character. A calendar must hold at least one component, so an empty window writes no file
 * and returns an empty OutputPath with the reason in Message.
 */
using System.Text;
using FortuneKit.Application.Practice;

namespace ZiweiPro.Application.Operations;

public interface IIcsExporter
{
    IcsExportResult Export(IcsExportRequest request);
}

public sealed record IcsExportRequest(IReadOnlyList<AppointmentDto> Appointments, DateOnly FromDate, int Days, string OutputDirectory);

public sealed record IcsExportResult(string OutputPath, int EventCount, string Message);

public sealed class IcsExporter : IIcsExporter
{
    public IcsExportResult Export(IcsExportRequest request)
    {
        var toDate = request.FromDate.AddDays(Math.Max(request.Days, 1));
        var selected = request.Appointments
            .Where(a => DateOnly.FromDateTime(a.ScheduledAt.LocalDateTime) is var d && d >= request.FromDate && d < toDate)
            .OrderBy(a => a.ScheduledAt)
            .ToList();
        string period = $"{request.FromDate:yyyy/M/d}〜{toDate.AddDays(-1):yyyy/M/d}";
        if (selected.Count == 0)
        {
            return new IcsExportResult("", 0, $"{period} の予約はありません（.ics は作成していません）。");
        }
        if (string.IsNullOrWhiteSpace(request.OutputDirectory))
        {
            return new IcsExportResult("", 0, "出力先フォルダが指定されていません。");
        }

        string stamp = DateTime.UtcNow.ToString("yyyyMMdd'T'HHmmss'Z'");
        var sb = new StringBuilder();
        void Line(string text) => sb.Append(Fold(text)).Append("\r\n");
        Line("BEGIN:VCALENDAR");
        Line("VERSION:2.0");
        Line("PRODID:-//ZiweiPro//Appointments//JA");
        Line("CALSCALE:GREGORIAN");
        Line("METHOD:PUBLISH");
        foreach (var a in selected)
        {
            Line("BEGIN:VEVENT");
            Line($"UID:{Escape(a.AppointmentId)}@ziwei-pro");
            Line($"DTSTAMP:{stamp}");
            Line($"DTSTART:{a.ScheduledAt.UtcDateTime:yyyyMMdd'T'HHmmss'Z'}");
            Line("SUMMARY:" + Escape($"{a.CustomerName} 様　{a.Theme}".Trim()));
            if (!string.IsNullOrWhiteSpace(a.Notes)) Line("DESCRIPTION:" + Escape(a.Notes));
            Line("END:VEVENT");
        }
        Line("END:VCALENDAR");

        string path = Path.Combine(request.OutputDirectory, $"予約カレンダー_{request.FromDate:yyyyMMdd}_{request.Days}日.ics");
        try
        {
            Directory.CreateDirectory(request.OutputDirectory);
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new IcsExportResult("", 0, $".ics を書き出せませんでした：{ex.Message}");
        }
        return new IcsExportResult(path, selected.Count, $"{period} の予約 {selected.Count} 件を .ics に書き出しました。");
    }

    /// <summary>RFC 5545 §3.3.11: backslash, semicolon and comma are escaped, newlines become \n.</summary>
    private static string Escape(string? text) => (text ?? "")
        .Replace("\\", "\\\\").Replace(";", "\\;").Replace(",", "\\,").Replace("\r\n", "\\n").Replace("\n", "\\n");

    /// <summary>
    /// RFC 5545 §3.1: a content line longer than 75 octets continues on the next line after CRLF and
    /// one space; the cut is made between characters, so a 3-byte kana is never split.
    /// </summary>
    private static string Fold(string line)
    {
        var sb = new StringBuilder();
        int octets = 0;
        for (int i = 0; i < line.Length; i++)
        {
            int len = char.IsHighSurrogate(line[i]) && i + 1 < line.Length ? 2 : 1;
            int size = Encoding.UTF8.GetByteCount(line.AsSpan(i, len));
            if (octets + size > 75)
            {
                sb.Append("\r\n ");
                octets = 1;
            }
            sb.Append(line, i, len);
            octets += size;
            i += len - 1;
        }
        return sb.ToString();
    }
}
