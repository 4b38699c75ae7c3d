/*
 * Seller-side license command-line tool: it creates a P-256 ECDSA key pair, signs one
 * machine-bound token from a customer's request code, or signs a batch of tokens that name no
 * machine. IssueToken and GenerateBatch both load the private key PEM and pass it to a
 * LicenseService built with null, which is used here only for signing. IssueToken first decodes
 * the request through DecodeRequest, FromBase64Url and GetProp. Every message goes through Log,
 * which appends it to a log file in the temp folder and echoes it to the console.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using FortuneKit.Licensing;

namespace ZiweiPro.Desktop;

internal static class LicenseCli
{
    /// <summary>
    /// Writes a fresh key pair into dir as license-private-key.pem and license-public-key.pem, then
    /// prints the public PEM so it can be pasted into the app.
    /// </summary>
    public static void GenerateKeys(string dir)
    {
        Directory.CreateDirectory(Path.GetFullPath(dir));
        using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var privatePem = ecdsa.ExportPkcs8PrivateKeyPem();
        var publicPem = ecdsa.ExportSubjectPublicKeyInfoPem();
        var privatePath = Path.Combine(dir, "license-private-key.pem");
        var publicPath = Path.Combine(dir, "license-public-key.pem");
        // WriteAllText overwrites existing files, so running this again on the same folder
        // replaces a pair whose public half may already be in the app.
        File.WriteAllText(privatePath, privatePem);
        File.WriteAllText(publicPath, publicPem);
        Log($"秘密鍵を書き出しました（販売者のみ保管・配布禁止）: {privatePath}");
        Log($"公開鍵を書き出しました（アプリへ埋め込む）: {publicPath}");
        Log(string.Empty);
        Log("=== 公開鍵PEM（ZiweiAppPlatform.LicensePublicKeyPem へ貼り付け）===");
        Log(publicPem);
    }

    public static void IssueToken(string privateKeyPath, string requestCode, string reason, string? outPath)
    {
        if (string.IsNullOrWhiteSpace(privateKeyPath) || !File.Exists(privateKeyPath))
        {
            Log("エラー: --key に秘密鍵PEMのパスを指定してください。"); return;
        }
        if (string.IsNullOrWhiteSpace(requestCode))
        {
            Log("エラー: --request に顧客の申請コードを指定してください。"); return;
        }
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportFromPem(File.ReadAllText(privateKeyPath));
        // Trim drops whitespace around a pasted code. Malformed Base64 or JSON throws from
        // DecodeRequest, while a missing field becomes an empty string and is still signed.
        var (licenseKey, machineHash) = DecodeRequest(requestCode.Trim());
        var signer = new LicenseService(null); // 検証はせず署名のみ
        // The token is bound to exactly the one machine hash taken from the request.
        var token = signer.IssueToken(licenseKey, new[] { machineHash }, ecdsa, reason);
        var compact = token.Compact;
        if (!string.IsNullOrWhiteSpace(outPath))
        {
            File.WriteAllText(outPath, compact);
            Log($"認証キーを書き出しました: {outPath}");
        }
        Log("=== 認証キー（顧客へ返送）===");
        Log(compact);
        Log(string.Empty);
        Log($"対象マシンハッシュ: {machineHash} / ライセンスキー: {licenseKey} / 事由: {reason}");
    }

    public static void GenerateBatch(string privateKeyPath, int count, string? outPath, string prefix)
    {
        if (string.IsNullOrWhiteSpace(privateKeyPath) || !File.Exists(privateKeyPath))
        {
            Log("エラー: --key に秘密鍵PEMのパスを指定してください。");
            return;
        }
        if (count <= 0 || count > 100000)
        {
            Log("エラー: --count は1〜100000で指定してください。");
            return;
        }
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportFromPem(File.ReadAllText(privateKeyPath));
        var signer = new LicenseService(null); // 検証はせず署名のみ

        // 汎用（PC非固定）キー: machineHashesを空のまま署名する。
        var tsv = new List<string> { "serial\tlicense_key" }; // 管理用シリアル と お客様へ渡すキー
        for (var i = 1; i <= count; i++)
        {
            // D5 pads the number to five digits: prefix "ZP" with i = 7 gives "ZP-00007", and i =
            // 100000 gives "ZP-100000".
            var serial = $"{prefix}-{i:D5}";      // 管理用シリアル
            var licenseKey = serial;              // 署名対象の識別子（シリアルと同一）
            var token = signer.IssueToken(licenseKey, Array.Empty<string>(), ecdsa, "batch");
            tsv.Add(serial + "\t" + token.Compact);
        }

        // Without outPath the file goes to the temp folder and is named by local time to the
        // second.
        var output = string.IsNullOrWhiteSpace(outPath)
            ? Path.Combine(Path.GetTempPath(), $"license-keys-{DateTime.Now:yyyyMMdd_HHmmss}.tsv")
            : outPath;
        File.WriteAllText(output, string.Join(Environment.NewLine, tsv) + Environment.NewLine);
        Log($"汎用ライセンスキーを {count} 個生成しました（PC非固定・完全オフラインで認証可）。");
        Log($"書き出し先（TSV: 1列目=管理用シリアル, 2列目=お客様へ渡すキー）: {output}");
        Log("購入ごとに 2列目のキーを1個ずつコピーしてお渡しください。");
    }

    /// <summary>申請コード（Base64UrlのJSON: ライセンスキー＋マシンハッシュ）を復号する。</summary>
    private static (string LicenseKey, string MachineHash) DecodeRequest(string requestCode)
    {
        var bytes = FromBase64Url(requestCode);
        var json = Encoding.UTF8.GetString(bytes);
        using var doc = System.Text.Json.JsonDocument.Parse(json);
        var root = doc.RootElement;
        // 申請コードのキー名は camelCase（licenseKey/machineHash）。PascalCaseも許容する。
        var licenseKey = GetProp(root, "licenseKey", "LicenseKey");
        var machineHash = GetProp(root, "machineHash", "MachineHash");
        return (licenseKey, machineHash);
    }

    /// <summary>
    /// Returns the first listed property whose value is a JSON string. A number or null under that
    /// name is skipped, and no match gives an empty string.
    /// </summary>
    private static string GetProp(System.Text.Json.JsonElement root, params string[] names)
    {
        foreach (var name in names)
        {
            if (root.TryGetProperty(name, out var prop) && prop.ValueKind == System.Text.Json.JsonValueKind.String)
            {
                return prop.GetString() ?? string.Empty;
            }
        }
        return string.Empty;
    }

    private static byte[] FromBase64Url(string value)
    {
        var s = value.Replace('-', '+').Replace('_', '/');
        // Restores the '=' padding that Base64Url drops: a length of 22 gives (4 - 2) % 4 = 2 pad
        // characters, and a length of 24 gives (4 - 0) % 4 = 0.
        s = s.PadRight(s.Length + ((4 - (s.Length % 4)) % 4), '=');
        return Convert.FromBase64String(s);
    }

    private static void Log(string message)
    {
        // Every message, errors included, is appended to one fixed log file in the temp folder
        // before it is shown on the console.
        File.AppendAllText(Path.Combine(Path.GetTempPath(), "ziwei-license-cli.log"), message + Environment.NewLine);
        Console.WriteLine(message);
    }
}
