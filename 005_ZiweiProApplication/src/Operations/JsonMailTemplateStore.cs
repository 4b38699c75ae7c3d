/*
 * Reads the mail-reading templates (greeting, closing, disclaimer) from one JSON file fixed at
 * construction. {customerName} and {category} are left in place for the caller to fill. A missing
 * file, a parse error or a missing or null field gives the built-in wording for that field, so
 * every field of the result is a string.
 */
using System.Text.Json;

namespace ZiweiPro.Application.Operations;

public sealed record MailTemplates(string Greeting, string Closing, string Disclaimer)
{
    public static readonly MailTemplates Default = new(
        "{customerName}様\n\nいつも誠にありがとうございます。\nお生まれの命盤をもとにお読みした「{category}」の内容をお届けいたします。",
        "最後までお読みいただき、ありがとうございました。\nご不明な点やご相談がございましたら、どうぞお気軽にご返信ください。\n{customerName}様のこれからが実り多きものとなりますよう、心よりお祈り申し上げます。",
        "本鑑定は紫微斗数に基づく傾向の読み解きであり、未来を断定するものではありません。医療・法律・投資などのご判断は、専門家にご相談ください。");
}

public interface IMailTemplateStore
{
    MailTemplates Load();
}

public sealed class JsonMailTemplateStore : IMailTemplateStore
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    private readonly string _path;

    public JsonMailTemplateStore(string path)
    {
        _path = path;
    }

    public MailTemplates Load()
    {
        var d = MailTemplates.Default;
        try
        {
            if (!File.Exists(_path)) return d;
            var stored = JsonSerializer.Deserialize<StoredTemplates>(File.ReadAllText(_path), Options);
            if (stored is null) return d;
            return new MailTemplates(stored.Greeting ?? d.Greeting, stored.Closing ?? d.Closing, stored.Disclaimer ?? d.Disclaimer);
        }
        catch
        {
            return d;
        }
    }

    private sealed record StoredTemplates(string? Greeting, string? Closing, string? Disclaimer);
}
