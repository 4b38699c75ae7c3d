/*
 * Saves layout settings as indented JSON at one path fixed at construction. The web defaults write
 * camelCase names and read them case-insensitively. Load turns a missing file or any read or parse
 * exception into null. Save overwrites the whole file.
 */
using System.Text.Json;

namespace ZiweiPro.Application.Operations;

/// <summary>
/// 以本機 JSON 檔持久化 ReportLayoutSettings 的實作。
/// Load 在檔案不存在或反序列化失敗時返回 null。
/// </summary>
public sealed class JsonReportLayoutStore : IReportLayoutStore
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
    };

    private readonly string _path;

    public JsonReportLayoutStore(string path)
    {
        _path = path;
    }

    public ReportLayoutSettings? Load()
    {
        try
        {
            if (!File.Exists(_path))
            {
                return null;
            }

            var json = File.ReadAllText(_path);
            return JsonSerializer.Deserialize<ReportLayoutSettings>(json, Options);
        }
        catch
        {
            return null;
        }
    }

    public void Save(ReportLayoutSettings settings)
    {
        // The parent directory is created first so that the first Save to a new location succeeds.
        // An existing directory is left as it is.
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, JsonSerializer.Serialize(settings, Options));
    }
}
