/*
 * Issues and verifies licence tokens. A token is the compact text "payload.signature": the payload
 * is camelCase JSON (licenseKey, machineHashes, reason, issuedAt) and the signature is ES256
 * (ECDsa P-256 over SHA-256, IEEE P1363 form), both Base64Url without padding. An empty machine
 * hash list makes a generic key that any PC may activate. The vendor signs with the private key
 * (LicenseCli); the application verifies with the public key PEM it carries.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text.Json;

namespace FortuneKit.Licensing;

/// <summary>認証キー（署名済みトークン）。Compact が顧客へ渡す文字列。</summary>
public sealed record LicenseToken(string LicenseKey, IReadOnlyList<string> MachineHashes, string Compact);

/// <summary>検証結果。Token が null のとき Detail が理由を示す。</summary>
public sealed record LicenseVerificationResult(LicenseToken? Token, string Detail);

public interface ILicenseService
{
    LicenseVerificationResult Verify(string compact, string publicKeyPem);
}

public sealed class LicenseService : ILicenseService
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly TimeProvider _clock;

    /// <param name="clock">発行時刻の時計。null はシステム時計。</param>
    public LicenseService(TimeProvider? clock = null) => _clock = clock ?? TimeProvider.System;

    public LicenseToken IssueToken(string licenseKey, IEnumerable<string> machineHashes, ECDsa signingKey, string reason)
    {
        var payload = new TokenPayload(licenseKey, machineHashes.ToArray(), reason, _clock.GetUtcNow());
        var payloadBytes = JsonSerializer.SerializeToUtf8Bytes(payload, Json);
        var signature = signingKey.SignData(payloadBytes, HashAlgorithmName.SHA256);
        var compact = Base64Url.EncodeToString(payloadBytes) + "." + Base64Url.EncodeToString(signature);
        return new LicenseToken(payload.LicenseKey, payload.MachineHashes, compact);
    }

    public LicenseVerificationResult Verify(string compact, string publicKeyPem)
    {
        var parts = (compact ?? string.Empty).Trim().Split('.');
        byte[] payloadBytes, signature;
        try
        {
            if (parts.Length != 2) { return Fail(MalformedDetail); }
            payloadBytes = Base64Url.DecodeFromChars(parts[0]);
            signature = Base64Url.DecodeFromChars(parts[1]);
        }
        catch (FormatException)
        {
            return Fail(MalformedDetail);
        }

        using var ecdsa = ECDsa.Create();
        try
        {
            ecdsa.ImportFromPem(publicKeyPem);
        }
        catch (Exception ex) when (ex is ArgumentException or CryptographicException)
        {
            return Fail("公開鍵を読み込めないため認証キーを確認できません。");
        }
        if (!ecdsa.VerifyData(payloadBytes, signature, HashAlgorithmName.SHA256))
        {
            return Fail("認証キーの署名を確認できません（改ざんされたか、この製品向けのキーではありません）。");
        }

        TokenPayload? payload;
        try
        {
            payload = JsonSerializer.Deserialize<TokenPayload>(payloadBytes, Json);
        }
        catch (JsonException)
        {
            payload = null;
        }
        if (payload is null || string.IsNullOrWhiteSpace(payload.LicenseKey) || payload.MachineHashes is null)
        {
            return Fail(MalformedDetail);
        }
        var token = new LicenseToken(payload.LicenseKey, payload.MachineHashes, parts[0] + "." + parts[1]);
        return new LicenseVerificationResult(token, "署名を確認しました。");
    }

    private const string MalformedDetail = "認証キーの形式が正しくありません。";

    private static LicenseVerificationResult Fail(string detail) => new(null, detail);

    private sealed record TokenPayload(string LicenseKey, string[] MachineHashes, string Reason, DateTimeOffset IssuedAt);
}
